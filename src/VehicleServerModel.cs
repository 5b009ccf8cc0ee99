/*
 * Builds and runs the server-side physical model of a vehicle. While transforms are cloned, their
 * names sort them into wheels, towing parts, weapon parts, crew, ramp and module points.
 * InitModelVehicleSpecific then splits the wheels into a normal set and a towed set, each sorted
 * around the body. Each tick, ServerUpdate poses turrets and barrels and, while the suspension is
 * awake, ServerUpdatePositionAndTilt samples ground or water under each wheel, derives height,
 * tilt and sinking, and steps a damped spring that sways the body. Impacts, shots and surface
 * changes add velocity to that spring, and Clone remaps every transform onto a cloned skeleton.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class VehicleServerModel : ServerModel
{
    /// <summary>
    /// One ground contact: a wheel or suspension point, the towing hook, or a support spade.
    /// wheelId is the contact's index in serverWheelSources and also indexes serverWheelStates, so
    /// both lists must stay aligned. The default local positions are the rest pose that each tick's
    /// ground sampling starts from, while groundPosition is rewritten on every update.
    /// </summary>
    protected class ServerWheel
    {
        internal enum WheelType
        {
            Wheel,
            FrontWheel,
            TowingHook,
            Support
        }
        internal ServerTransform transform;
        internal WheelType type;
        internal int wheelId;
        internal bool isParentedToTowingRod;
        internal bool isUnderWater;
        internal float radius;
        internal Vector3 defaultLocalPosition;
        internal Vector3 parentDefaultLocalPosition;
        internal Vector3 groundPosition;

        /// <summary>
        /// Copies the data and clones the transform. FillClone then swaps that transform for the
        /// one from the cloned skeleton, so the copy moves with the new model. groundPosition keeps
        /// its default because each update recomputes it before use.
        /// </summary>
        internal ServerWheel Clone()
        {
            return new ServerWheel
            {
                transform = transform.Clone(),
                type = type,
                wheelId = wheelId,
                isParentedToTowingRod = isParentedToTowingRod,
                isUnderWater = isUnderWater,
                radius = radius,
                defaultLocalPosition = defaultLocalPosition,
                parentDefaultLocalPosition = parentDefaultLocalPosition,
            };
        }
    }

    /// <summary>
    /// Orders contacts by the direction from a centre point to each contact in the ground plane,
    /// which puts neighbours next to each other around the outline. The structural normal in
    /// ServerUpdatePositionAndTilt depends on this order, because it crosses each wheel's offset
    /// with the next wheel's offset.
    /// </summary>
    protected class ServerWheelComparer : IComparer<VehicleServerModel.ServerWheel>
    {
        Vector3 centre = Vector3.zero;

        public ServerWheelComparer(Vector3 centre)
        {
            this.centre = centre;
        }

        public int Compare(VehicleServerModel.ServerWheel x, VehicleServerModel.ServerWheel y)
        {
            float xAngle = Angle.FromDir((Vec2)(x.transform.position - centre)).degrees;
            float yAngle = Angle.FromDir((Vec2)(y.transform.position - centre)).degrees;
            return xAngle.CompareTo(yAngle);
        }
    }

    /// <summary>
    /// A recoiling barrel or slide of one weapon, moved along its local z. offset is the recoil
    /// pull-back, kept within 0..1. dynamicOffset eases toward the rest depth baseOffset plus
    /// offsetModifier, and ServerUpdateDeploy sets that modifier when the weapon is packed or
    /// deployed.
    /// </summary>
    private class WeaponBarrel : Kite.IPart<VehicleServerModel.WeaponBarrel>
    {
        internal ServerTransform transform;
        internal float offset;
        internal float baseOffset;
        internal float offsetModifier;
        internal float dynamicOffset;
        internal float velocity;

        internal WeaponBarrel()
        {
            offset = 0;
            velocity = 0;
        }

        /// <summary>
        /// The rest depth is the model transform's local z, so a barrel modelled at z 1.2 recoils
        /// back from 1.2 and starts at rest.
        /// </summary>
        internal WeaponBarrel(ServerTransform t, UnityEngine.Transform ct)
        {
            transform = t;
            baseOffset = ct.localPosition.z;
            dynamicOffset = baseOffset;
            offset = 0;
            velocity = 0;
        }

        /// <summary>
        /// Copies only the spring state. transform stays null until FillClone assigns the cloned
        /// skeleton's transform, so a clone must not run Update before that.
        /// </summary>
        public VehicleServerModel.WeaponBarrel Clone()
        {
            VehicleServerModel.WeaponBarrel b = new VehicleServerModel.WeaponBarrel();
            b.offset = offset;
            b.baseOffset = baseOffset;
            b.dynamicOffset = dynamicOffset;
            b.velocity = velocity;
            return b;
        }

        /// <summary>
        /// Uses an ordinal comparison of transform names, so SortParts puts gun_01_barrel_1 before
        /// gun_01_barrel_2. barrelIdx in OnWeaponShoot refers to this sorted order.
        /// </summary>
        public int Comparison(VehicleServerModel.WeaponBarrel y)
        {
            return (int)String.CompareOrdinal(transform.name, y.transform.name);
        }

        /// <summary>
        /// Advances the recoil spring by one server tick with a constant-acceleration step. With a
        /// 1.5 s period the angular frequency is 2π/1.5 ≈ 4.19 rad/s, so the stiffness term is
        /// about 17.5 and the damping term is 3 × 4.19 ≈ 12.6. That is a damping ratio of 1.5, so
        /// the barrel returns to rest without oscillating.
        /// </summary>
        internal void Update()
        {
            const float suspensionOscillation = 1.5f;
            float freqRange = 2.0f * Mathf.PI / suspensionOscillation;
            const float dampingDamage = 3.0f;

            float frequency = freqRange;
            frequency *= frequency;
            float damping = dampingDamage * (2.0f * Mathf.PI / suspensionOscillation);
            float springAccel = -damping * velocity - frequency * offset;
            offset += (velocity + 0.5f * springAccel * GameLogic.staticTickLengthSeconds) * GameLogic.staticTickLengthSeconds;
            velocity += springAccel * GameLogic.staticTickLengthSeconds;
            // The clamp stops the barrel from going forward of its rest depth and limits the
            // pull-back to one unit.
            offset = Mathf.Clamp(offset, 0, 1);

            // Moves at most 0.05 units per tick, so a 0.5 transport offset takes ten ticks to
            // reach.
            dynamicOffset = Mathf.MoveTowards(dynamicOffset, baseOffset + offsetModifier, 0.05f);
            // Recoil is subtracted from the eased depth, which pulls the barrel back along its
            // local z while its modelled x and y stay unchanged.
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, dynamicOffset - offset);
        }

        /// <summary>
        /// Replaces the spring velocity instead of adding to it, so a new shot restarts the recoil
        /// from its own kick rather than stacking speed.
        /// </summary>
        internal void AddImpulse(float impulse)
        {
            velocity = impulse;
        }
    }

    /// <summary>
    /// Holds all parts of one kind for one weapon index, for example every muzzle of weapon 0.
    /// Clone deep-copies each part through the part's own Clone. SortParts orders the parts by the
    /// part's Comparison, so part indices do not depend on the order in which transforms were
    /// found.
    /// </summary>
    internal class PartContainer<T> where T : class, Kite.IPart<T>
    {
        internal List<T> parts = new List<T>();

        internal PartContainer<T> Clone()
        {
            PartContainer<T> pc = new PartContainer<T>();
            for (int i = 0, e = parts.Count; i < e; ++i)
            {
                pc.parts.Add(parts[i].Clone());
            }
            return pc;
        }

        internal void SortParts()
        {
            parts.Sort(Comparison);
        }

        private static int Comparison(T x, T y)
        {
            return x.Comparison(y);
        }
    }

    /// <summary>
    /// Older serialized barrel layout; InitAfterLoad moves its barrels into one PartContainer per
    /// weapon.
    /// </summary>
    private class WeaponBarrels
    {
        internal List<WeaponBarrel> Barrels = new List<WeaponBarrel>();
        
        internal WeaponBarrels Clone()
        {
            WeaponBarrels c = new WeaponBarrels();
            for (int i = 0, e = Barrels.Count; i < e; ++i)
            {
                c.Barrels.Add(Barrels[i].Clone());
            }
            return c;
        }
    }

    /// <summary>
    /// Older serialized muzzle layout; InitAfterLoad moves its muzzles into one PartContainer per
    /// weapon.
    /// </summary>
    private class WeaponMuzzle
    {
        internal List<ServerTransform> Muzzles = new List<ServerTransform>();

        internal WeaponMuzzle Clone()
        {
            WeaponMuzzle c = new WeaponMuzzle();
            for (int i = 0, e = Muzzles.Count; i < e; ++i)
            {
                c.Muzzles.Add(Muzzles[i].Clone());
            }
            return c;
        }
    }

    /// <summary>
    /// The transform that the suspension sway tilts; its position is also the centre for sorting
    /// wheels.
    /// </summary>
    internal ServerTransform body;
    /// <summary>
    /// Ground-plane displacement and velocity of the sway spring stepped by ServerUpdateBody.
    /// Impulses add to the velocity.
    /// </summary>
    protected Vec2 bodyPosition;
    protected Vec2 bodyVelocity;
    /// <summary>
    /// Time of the last movement, yaw change or kick. ServerUpdate keeps recomputing a free ground
    /// unit only until suspensionCalmTime seconds after this time.
    /// </summary>
    protected float suspensionLastContactTime;
    protected const float suspensionCalmTime = 5; //seconds
    protected float supportLift;
    /// <summary>
    /// All contacts in discovery order; each contact's wheelId equals its index here.
    /// </summary>
    protected List<ServerWheel> serverWheelSources = new List<ServerWheel>();
    /// <summary>
    /// Contacts used when not towed: wheels and spades, but never the hook.
    /// </summary>
    protected List<ServerWheel> serverWheelsNormal = new List<ServerWheel>();
    /// <summary>
    /// Contacts used while towed: wheels, plus the hook when the vehicle has no rod. Spades are
    /// left out.
    /// </summary>
    protected List<ServerWheel> serverWheelsTowed = new List<ServerWheel>();
    /// <summary>
    /// One terrain state per contact, indexed by wheelId and filled by InitVehicleRuntimeModel.
    /// </summary>
    protected List<ServerModel.TerrainInteractionState> serverWheelStates = new List<ServerModel.TerrainInteractionState>();
    /// <summary>
    /// Mean wheel bottom in body space for each wheel set. The unit's height is the ground midpoint
    /// minus this offset after rotation.
    /// </summary>
    protected Vector3 averageNormalWheelBottomLocalPosition = Vector3.zero;
    protected Vector3 averageTowedWheelBottomLocalPosition = Vector3.zero;
    /// <summary>
    /// Lever and tilt limit of the body sway; ServerUpdateBody overwrites both from the prototype
    /// on every call. With the defaults, the displacement limit is 3° × 0.01745 × 4 ≈ 0.21, which
    /// tilts the body by about atan(0.21 / 4) ≈ 3°.
    /// </summary>
    protected float SuspensionUpVector = 4f;
    protected float SuspensionAngleLimit = 3f;
    protected float SuspensionMagnitudeLimit { get { return SuspensionAngleLimit * Mathf.Deg2Rad * SuspensionUpVector; } }
    protected float SuspensionMagnitudeLimitSqr { get { return SuspensionMagnitudeLimit * SuspensionMagnitudeLimit; } }
    internal bool hasHatch;
    internal int visibleDrivers;
    internal int visiblePassengers;
    internal List<ServerTransform> turrets = new List<ServerTransform>();
    private List<PartContainer<ServerTransform>> weaponBases = new List<PartContainer<ServerTransform>>();
    private List<PartContainer<WeaponBarrel>> weaponBarrels = new List<PartContainer<WeaponBarrel>>();
    private List<PartContainer<ServerTransform>> weaponMuzzles = new List<PartContainer<ServerTransform>>();
    protected bool deployed = true;
    /// <summary>
    /// Per-tick count of sampled wheels in each sink state, indexed by the state's integer value.
    /// </summary>
    protected int[] sunkWheels = new int[3] { 0, 0, 0 };

    /// <summary>
    /// Runs once after all transforms have been classified. It builds both wheel sets, sorts them
    /// around the body, caches their mean wheel bottoms, and sorts every weapon's bases, barrels
    /// and muzzles so that part indices follow their Comparison order.
    /// </summary>
    protected virtual void InitModelVehicleSpecific()
    {
        for (int i = 0, e = serverWheelSources.Count; i < e; ++i)
        {
            var clientWheel = serverWheelSources[i];
            // A hook joins the towed set only when there is no rod; with a rod, the rod rotation
            // aims toward the hook target instead.
            if (clientWheel.type == ServerWheel.WheelType.TowingHook)
            {
                if (towingRod == null)
                {
                    serverWheelsTowed.Add(clientWheel);
                }
            }
            else if (clientWheel.type != ServerWheel.WheelType.Support)
            {
                serverWheelsTowed.Add(clientWheel);
            }
        }
        for (int i = 0, e = serverWheelSources.Count; i < e; ++i)
        {
            var clientWheel = serverWheelSources[i];

            if (clientWheel.type == ServerWheel.WheelType.Support)
            {
                serverWheelsNormal.Add(clientWheel);
            }
            else if (clientWheel.type != ServerWheel.WheelType.TowingHook)
            {
                serverWheelsNormal.Add(clientWheel);
            }
        }

        if (body == null)
        {
            Debug.LogError("Vehicle Model " + prototype.feedback.model.name + " has no body point!");
        }
        // Both sets must be sorted before ServerUpdatePositionAndTilt builds its ring of cross
        // products. Unsorted, the cross products would pair wheels that are not neighbours.
        serverWheelsNormal.Sort(new ServerWheelComparer(body.position));
        serverWheelsTowed.Sort(new ServerWheelComparer(body.position));
        RecalculateServerWheelData(serverWheelsNormal, ref averageNormalWheelBottomLocalPosition);
        RecalculateServerWheelData(serverWheelsTowed, ref averageTowedWheelBottomLocalPosition);
        foreach (var parent in weaponBases)
        {
            parent.SortParts();
        }
        foreach (var parent in weaponBarrels)
        {
            parent.SortParts();
        }
        foreach (var parent in weaponMuzzles)
        {
            parent.SortParts();
        }
        bodyPosition = (Vec2)body.position;
    }

    /// <summary>
    /// Creates one terrain state per contact so that states can be indexed by wheelId. FillClone
    /// calls this on every clone, and ServerStart relies on the list being filled.
    /// </summary>
    private void InitVehicleRuntimeModel()
    {
        bodyPosition = (Vec2)body.position;
        for (int i = 0, e = serverWheelSources.Count; i < e; ++i)
        {
            serverWheelStates.Add(new ServerModel.TerrainInteractionState());
        }
    }

    /// <summary>
    /// Averages the bottom points (local position lowered by the radius) of front wheels and of all
    /// other wheels separately, then takes the middle of the two groups. This way an axle with many
    /// wheels does not outweigh one with few. Rod-parented wheels add the rod's local position.
    /// Example: two front bottoms at z 2 and four rear bottoms at z -1 give z 0.5, where a plain
    /// mean would give 0.
    /// </summary>
    protected virtual void RecalculateServerWheelData(List<ServerWheel> serverWheels, ref Vector3 averageWheelBottomLocalPosition)
    {
        Vector3 averageFrontalWheelBottomLocalPosition = Vector3.zero;
        Vector3 averageRearWheelBottomLocalPosition = Vector3.zero;
        int frontalWheelCount = 0;
        
        for (int i = 0; i < serverWheels.Count; ++i)
        {
            if (serverWheels[i].type == ServerWheel.WheelType.FrontWheel)
            {
                if (serverWheels[i].isParentedToTowingRod)
                {
                    averageFrontalWheelBottomLocalPosition += serverWheels[i].parentDefaultLocalPosition + serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius;
                }
                else
                {
                    averageFrontalWheelBottomLocalPosition += serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius;
                }
                ++frontalWheelCount;
            }
            else
            {
                if (serverWheels[i].isParentedToTowingRod)
                {
                    averageRearWheelBottomLocalPosition += serverWheels[i].parentDefaultLocalPosition + serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius;
                }
                else
                {
                    averageRearWheelBottomLocalPosition += serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius;
                }
            }
        }
        // An empty group divides by zero and gives a non-finite vector. When exactly one group is
        // empty, the branches below use only the other group's average.
        averageFrontalWheelBottomLocalPosition /= frontalWheelCount;
        averageRearWheelBottomLocalPosition /= (serverWheels.Count - frontalWheelCount);
        if (frontalWheelCount == 0)
        {
            averageWheelBottomLocalPosition = averageRearWheelBottomLocalPosition;
        }
        else if (frontalWheelCount == serverWheels.Count)
        {
            averageWheelBottomLocalPosition = averageFrontalWheelBottomLocalPosition;
        }
        else
        {
            averageWheelBottomLocalPosition = (averageRearWheelBottomLocalPosition + averageFrontalWheelBottomLocalPosition) / 2;
        }
    }

    /// <summary>
    /// Builds a new model on a cloned skeleton. CloneServerSkeleton fills pairs with each original
    /// transform and its copy, and FillClone needs that map before it can remap any reference.
    /// </summary>
    internal override ServerModel Clone()
    {
        VehicleServerModel serverModelClone = new VehicleServerModel();
        var pairs = new Dictionary<ServerTransform, ServerTransform>();
        serverModelClone.serverSkeleton = this.CloneServerSkeleton(ref pairs);
        this.FillClone(serverModelClone, pairs);
        return serverModelClone;
    }

    /// <summary>
    /// Copies value fields and rewrites every transform reference to the cloned skeleton through
    /// pairs, so the clone does not move this model's transforms. prototype, unit and hitProxy are
    /// assigned by reference. The method ends with InitVehicleRuntimeModel, which gives the clone
    /// its own fresh wheel states.
    /// </summary>
    protected void FillClone(VehicleServerModel serverModelClone, Dictionary<ServerTransform, ServerTransform> pairs)
    {
        serverModelClone.prototype = prototype;
        serverModelClone.unit = unit;
        serverModelClone.hitProxy = hitProxy;
        serverModelClone.bodyPosition = bodyPosition;
        serverModelClone.bodyVelocity = bodyVelocity;
        serverModelClone.hasHatch = hasHatch;
        serverModelClone.visibleDrivers = visibleDrivers;
        serverModelClone.visiblePassengers = visiblePassengers;
        serverModelClone.body = GetValueFromPairs(pairs, body);
        serverModelClone.towingHook = GetValueFromPairs(pairs, towingHook);
        serverModelClone.towingRod = GetValueFromPairs(pairs, towingRod);
        serverModelClone.towingRodVertical = GetValueFromPairs(pairs, towingRodVertical);
        serverModelClone.masterCoupling = GetValueFromPairs(pairs, masterCoupling);
        serverModelClone.satchelChargeModuleID = satchelChargeModuleID;
        for (int i = 0, e = serverWheelSources.Count; i < e; ++i)
        {
            ServerWheel wheelClone = serverWheelSources[i].Clone();
            wheelClone.transform = GetValueFromPairs(pairs, serverWheelSources[i].transform);
            serverModelClone.serverWheelSources.Add(wheelClone);
        }
        // Rebuilds both wheel sets from the cloned contacts by wheelId, which works because
        // wheelId equals the index in serverWheelSources. The sorted order is kept without sorting
        // again.
        for (int i = 0, e = serverWheelsNormal.Count; i < e; ++i)
        {
            serverModelClone.serverWheelsNormal.Add(serverModelClone.serverWheelSources[serverWheelsNormal[i].wheelId]);
        }
        for (int i = 0, e = serverWheelsTowed.Count; i < e; ++i)
        {
            serverModelClone.serverWheelsTowed.Add(serverModelClone.serverWheelSources[serverWheelsTowed[i].wheelId]);
        }
        serverModelClone.averageNormalWheelBottomLocalPosition = averageNormalWheelBottomLocalPosition;
        serverModelClone.averageTowedWheelBottomLocalPosition = averageTowedWheelBottomLocalPosition;
        // Parts are cloned first and then given remapped transforms, because WeaponBarrel.Clone
        // leaves its transform unset.
        for (int i = 0, e = weaponBarrels.Count; i < e; ++i)
        {
            var partContainerClone = weaponBarrels[i].Clone();
            for (int j = 0; j < partContainerClone.parts.Count; ++j)
            {
                partContainerClone.parts[j].transform = GetValueFromPairs(pairs, weaponBarrels[i].parts[j].transform);
            }
            serverModelClone.weaponBarrels.Add(partContainerClone);
        }

        for (int i = 0, e = weaponMuzzles.Count; i < e; ++i)
        {
            var partContainerClone = weaponMuzzles[i].Clone();
            for (int j = 0; j < partContainerClone.parts.Count; ++j)
            {
                partContainerClone.parts[j] = GetValueFromPairs(pairs, weaponMuzzles[i].parts[j]);
            }
            serverModelClone.weaponMuzzles.Add(partContainerClone);
        }

        for (int i = 0, e = weaponBases.Count; i < e; ++i)
        {
            var partContainerClone = weaponBases[i].Clone();
            for (int j = 0; j < partContainerClone.parts.Count; ++j)
            {
                partContainerClone.parts[j] = GetValueFromPairs(pairs, weaponBases[i].parts[j]);
            }
            serverModelClone.weaponBases.Add(partContainerClone);
        }
        // Null turret slots are copied as null so that turret indices keep matching gunner
        // indices.
        for (int i = 0, e = turrets.Count; i < e; ++i)
        {
            if (turrets[i] != null)
            {
                serverModelClone.turrets.Add(GetValueFromPairs(pairs, turrets[i]));
            }
            else
            {
                serverModelClone.turrets.Add(null);
            }
        }
        for (int i = 0, e = engineerTransforms.Count; i < e; ++i)
        {
            ServerTransform transformClone = GetValueFromPairs(pairs, engineerTransforms[i]);
            serverModelClone.engineerTransforms.Add(transformClone);
        }

        for (int i = 0, e = cargoPoints.Count; i < e; ++i)
        {
            ServerTransform transformClone = GetValueFromPairs(pairs, cargoPoints[i]);
            serverModelClone.cargoPoints.Add(transformClone);
        }

        for (int i = 0, e = passengerPoints.Count; i < e; ++i)
        {
            ServerTransform transformClone = GetValueFromPairs(pairs, passengerPoints[i]);
            serverModelClone.passengerPoints.Add(transformClone);
        }

        if (deployPoint != null)
        {
            serverModelClone.deployPoint = GetValueFromPairs(pairs, deployPoint);
        }

        if (ramp != null)
        {
            serverModelClone.ramp = new Ramp();
            serverModelClone.ramp.ramp = GetValueFromPairs(pairs, ramp.ramp);
            serverModelClone.ramp.extend = GetValueFromPairs(pairs, ramp.extend);
            if (ramp.leftGate != null) {
                serverModelClone.ramp.leftGate = GetValueFromPairs(pairs, ramp.leftGate);
                // Each gate axis stores that gate's current local rotation, read from the original
                // transform.
                serverModelClone.ramp.leftGateAxis = ramp.leftGate.localRotation;
            }
            if (ramp.rightGate != null) {
                serverModelClone.ramp.rightGate = GetValueFromPairs(pairs, ramp.rightGate);
                serverModelClone.ramp.rightGateAxis = ramp.rightGate.localRotation;
            }
            for (int i = 0, e = ramp.contacts.Count; i < e; ++i)
            {
                ServerTransform transformClone = GetValueFromPairs(pairs, ramp.contacts[i]);
                serverModelClone.ramp.contacts.Add(transformClone);
            }
        }

        for (int i = 0, e = entrances.Count; i < e; ++i)
        {
            serverModelClone.entrances.Add(GetValueFromPairs(pairs, entrances[i]));
        }

        for (int i = 0, e = platformGridPoints.Count; i < e; ++i)
        {
            PlatformPoint point = new PlatformPoint();
            point.openPoint = GetValueFromPairs(pairs, platformGridPoints[i].openPoint);
            point.closedPoint = GetValueFromPairs(pairs, platformGridPoints[i].closedPoint);
            serverModelClone.platformGridPoints.Add(point);
        }

        // Empty gunner slots stay null to keep ordinals; filled slots are cloned and pointed at
        // the cloned transform.
        for (int i = 0, e = gunners.Count; i < e; ++i)
        {
            GunnerPos mk = null;
            if (gunners[i] != null)
            {
                mk = gunners[i].Clone();
                mk.transform = GetValueFromPairs(pairs, gunners[i].transform);
            }
            serverModelClone.gunners.Add(mk);
        }

        for (int i = 0, e = modulePoints.Count; i < e; ++i)
        {
            serverModelClone.modulePoints.Add(GetValueFromPairs(pairs, modulePoints[i]));
        }

        serverModelClone.landingStart = GetValueFromPairs(pairs, landingStart);
        serverModelClone.landingEnd = GetValueFromPairs(pairs, landingEnd);
        serverModelClone.hasFortifiedModel = hasFortifiedModel;
        serverModelClone.hasFortifiedBunkerModel = hasFortifiedBunkerModel;
        serverModelClone.InitVehicleRuntimeModel();
    }

    /// <summary>
    /// Exact transform names that CloneTransformIfNeeded looks for.
    /// </summary>
    public const string bodyName = "body";
    public const string hookName = "hook";
    public const string hookRodName = "hook_rod";
    public const string couplingName = "coupling";

    internal ServerTransform towingHook;
    internal ServerTransform towingRod;
    internal ServerTransform towingRodVertical;
    protected bool towingHookPositionValid = false;
    protected Vector3 towingHookPosition;
    internal ServerTransform masterCoupling;
    protected int storedUnitCount = 0;
    /// <summary>
    /// The point a towed vehicle attaches to: the coupling if this model has one, otherwise its own
    /// hook.
    /// </summary>
    internal ServerTransform masterTowingHook
    {
        get
        {
            return masterCoupling != null ? masterCoupling : towingHook;
        }
    }
    internal ServerTransform slaveTowingHook
    {
        get
        {
            return towingHook;
        }
    }
    /// <summary>
    /// Only acts on a rod-equipped vehicle that currently has no master. It straightens the rod and
    /// marks the stored hook point stale, so the next update aligns it to the ground again.
    /// </summary>
    internal void ResetTowingHookPosition()
    {
        if (towingHook != null && towingRod != null && !unit.HasMasterUnit())
        {
            towingRod.localRotation = Quaternion.identity;
            towingHookPositionValid = false;
            if (towingRodVertical != null)
            {
                towingRodVertical.localRotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Recomputes this tick's height, tilt and wheel poses. With no contacts, no driver, or when
    /// dead, the unit only snaps to the ground and tilts to the terrain normal. Otherwise there are
    /// two passes. The first, with the body level, finds ground points, sinking and water state,
    /// and yields the structural normal. The second places each wheel under the tilted body, pulled
    /// toward the ground by at most maxWheelOffset. Height then comes from the ground midpoint, and
    /// the sway spring runs.
    /// </summary>
    internal virtual void ServerUpdatePositionAndTilt(bool dead)
    {
        if (serverWheelSources.Count == 0 || unit.currentDriver == null || dead)
        {
            unit.ServerPosition = AlignToGroundWithNoise(unit.ServerPosition);
            Vector3 groundNormal = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal((Vec2)unit.ServerPosition);
            unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, groundNormal);
            serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
            ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
            return;
        }
        ServerUpdateSlide();
        // Any state that was not updated since the last tick is reset, then every state is
        // prepared for this tick's sampling.
        for (int i = 0; i < serverWheelStates.Count; ++i)
        {
            if (!serverWheelStates[i].Updated)
            {
                serverWheelStates[i].Reset();
            }
            serverWheelStates[i].PrepareUpdate();
        }

        Vector3 wheelsFrontAveragePoint = Vector3.zero;
        Vector3 wheelsRearAveragePoint = Vector3.zero;
        Vector3 vehicleNormal = Vector3.up;
        int frontWheelsCount = 0;
        var serverWheels = serverWheelsNormal;
        Vector3 averageWheelBottomLocalPosition = averageNormalWheelBottomLocalPosition;

        // A vehicle with a hook and a master unit is being towed. Its hook follows the master's
        // towing point lifted by towingHookLift, and the towed wheel set replaces the normal set.
        bool hasMasterTowingHook = towingHook != null && unit.HasMasterUnit();
        if (hasMasterTowingHook)
        {
            //slave case. PositionsUpdate
            var masterVehicle = unit.state.masterUnit.serverModel as VehicleServerModel;

            Vector3 masterHookPos = towingHookPosition;
            if (masterVehicle != null)
            {
                masterHookPos = masterVehicle.masterTowingHook.position + unit.prototype.feedback.towingHookLift * Vector3.up;
            }

            // A vehicle that is actively towed or has a rod puts its hook target fully on the
            // master point. Otherwise the hook keeps its own ground-plane position and only takes
            // the master point's height.
            if (unit.IsActivelyTowed() || towingRod != null)
            {
                towingHookPosition = masterHookPos;
            }
            else
            {
                towingHookPosition = towingHook.position;
                towingHookPosition.y = masterHookPos.y;
            }

            // Without a rod, the hook transform is moved directly. With a rod, the rod is aimed at
            // the target below, and the stored point is marked stale for when the vehicle is
            // released.
            if (towingRod == null)
            {
                towingHook.position = towingHookPosition;
            }
            else
            {
                towingHookPositionValid = false;
            }

            serverWheels = serverWheelsTowed;
            averageWheelBottomLocalPosition = averageTowedWheelBottomLocalPosition;
        }
        else if (towingRod != null)
        {
            // A free vehicle with a rod rests the hook on the ground. The ground point is
            // recomputed only when the hook has moved more than √0.05 ≈ 0.22 units in the plane
            // since the last alignment; otherwise the stored point is reused.
            Vec2 pos = (Vec2)towingHook.position;
            Vec2 lastPos = (Vec2)towingHookPosition;
            Vec2 vecDiff = (pos - lastPos);
            //if towing hook has moved to much we need to recalculate it's position
            if (vecDiff.sqrMagnitude > 0.05f)
            {
                towingHookPositionValid = false;
            }
            if (!towingHookPositionValid)
            {
                towingHookPosition = AlignToGroundWithNoise(towingHook.position);
            }
            towingHookPositionValid = true;
        }
        int wheelCount = serverWheels.Count;

        if (unit.currentDriver != null && !hasMasterTowingHook)
        {
            // Moves 0.05 per tick toward 0.5 while the driver reports moving, and toward 0
            // otherwise, so going from rest to full lift takes ten ticks.
            supportLift = Mathf.MoveTowards(supportLift, unit.currentDriver.syncState.isMoving ? 0.5f : 0.0f, 0.05f);
        }
        else
        {
            supportLift = 0.0f;
        }

        // Stays zero without a rod. Rod-parented wheels are turned by this yaw in the first wheel
        // pass.
        Angle towingRodYaw = Angle.FromDegrees(0);
        if (towingRod != null)
        {
            // The height and planar distance from the rod pivot to the hook target give the rod's
            // pitch through atan2. The vertical part's pivot is used instead when there is one.
            // Example: a target 0.5 below the pivot and 2 away gives atan2(-0.5, 2) ≈ -14°.
            float towingRodToHookDiffY;
            if (towingRodVertical == null)
            {
                towingRodToHookDiffY = towingHookPosition.y - towingRod.position.y;
            } 
            else {
                towingRodToHookDiffY = towingHookPosition.y - towingRodVertical.position.y;
            }
            Vec2 towingRodToHookDir = (Vec2)towingHookPosition - (Vec2)towingRod.position;
            float towingRodToHookDiffXZ;
            if (towingRodVertical == null)
            {
                towingRodToHookDiffXZ = towingRodToHookDir.magnitude;
            }
            else {
                towingRodToHookDiffXZ = ((Vec2)towingHookPosition - (Vec2)towingRodVertical.position).magnitude;
            }
            towingRodToHookDir.Normalize();

            float towingRodPitch;

            // In PassiveReverse the rod points backwards, so the pitch is negated and the yaw is
            // measured from the back direction.
            if (unit.prototype.towingMode == TowingMode.PassiveReverse)
            {
                towingRodPitch = Mathf.Atan2(-towingRodToHookDiffY, towingRodToHookDiffXZ);
                towingRodYaw = Angle.AngleBetween(towingRodToHookDir, Vec2.back);
            }
            else
            {
                towingRodPitch = Mathf.Atan2(towingRodToHookDiffY, towingRodToHookDiffXZ);
                towingRodYaw = Angle.AngleBetween(towingRodToHookDir, Vec2.forward);
            }

            Vec2 forwardDir = (unit.prototype.towingMode == TowingMode.PassiveReverse)
                ? Vec2.Rotate(Vec2.back, unit.ServerYaw.degrees)
                : Vec2.Rotate(Vec2.forward, unit.ServerYaw.degrees);
            // Yaw relative to the vehicle's heading is clamped to ±50°, so a target 70° off the
            // heading turns the rod only 50°. When there is a separate vertical part, the yaw
            // stays on the rod and the pitch goes to the vertical child.
            Angle towingYaw = Angle.AngleBetween(towingRodToHookDir, forwardDir);
            if (towingRodVertical == null)
            {
                towingRod.localRotation = Quaternion.AngleAxis(Mathf.Clamp(towingYaw.degrees, -50, 50), Vector3.up) * Quaternion.AngleAxis(towingRodPitch * Mathf.Rad2Deg, Vector3.left);
            }
            else {
                towingRod.localRotation = Quaternion.AngleAxis(Mathf.Clamp(towingYaw.degrees, -50, 50), Vector3.up);
                towingRodVertical.localRotation = Quaternion.AngleAxis(towingRodPitch * Mathf.Rad2Deg, Vector3.left);
            }
        }

        bool enoughWheelsSunk = false;
        for (int i = 0; i < 3; ++i)
        {
            sunkWheels[i] = 0;
        }

        // A sink state applies to the whole unit once half the wheels share it, rounded by
        // Mathf.RoundToInt. That rounds halves to even, so 3, 4 and 5 wheels all need 2.
        int requiredSunkWheelsCount = Mathf.RoundToInt(0.5f * wheelCount);
        // While the unit is already sinking, wheels are allowed to sink one quota at a time.
        // Wheels that are already allowed, on a sinking surface and not yet sunk count first. Then
        // more wheels on sinking surfaces are allowed, starting at randomSinkOffset and wrapping,
        // until the quota is met. Example: with 4 wheels, offset 3 and one wheel already counted,
        // positions 3, 0, 1, 2 are checked and the first eligible wheel is allowed.
        if ((int)unit.state.sinkState > 0)
        {
            int remainingSinkCount = requiredSunkWheelsCount;
            for (int i = 0; i < wheelCount && remainingSinkCount > 0; ++i)
            {
                var state = serverWheelStates[serverWheels[i].wheelId];
                if (state.AllowSink && state.SurfaceSinkMode != UnitState.SinkState.None && !state.Sunk)
                {
                    --remainingSinkCount;
                }
            }
            for (int i = 0; i < wheelCount && remainingSinkCount > 0; ++i)
            {
                // This wheelId is a position in serverWheels; the state is looked up through that
                // wheel's own wheelId.
                int wheelId = (i + randomSinkOffset) % wheelCount;
                var state = serverWheelStates[serverWheels[wheelId].wheelId];
                if (!state.AllowSink && state.SurfaceSinkMode != UnitState.SinkState.None)
                {
                    --remainingSinkCount;
                    state.AllowSink = true;
                }
            }
        }
        int endangeredWheelCount = 0;
        bool isCargo = unit.IsCargo();
        // Starts true only for amphibious units. Any sampled wheel found above the water line
        // clears it, so it stays true only when every sampled wheel is submerged.
        allWheelsInWater = Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious);
        // A yaw-only rotation, because the first pass places wheels as if the vehicle stood level
        // while the new tilt is still unknown.
        Quaternion vehicleAxisInverse = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
        for (int i = 0; i < wheelCount; ++i)
        {
            var serverWheel = serverWheels[i];
            float wheelOffset = 0;
            // While towed, the hook contact takes the hook position set above and counts as a rear
            // contact.
            if (serverWheel.type == ServerWheel.WheelType.TowingHook && hasMasterTowingHook != false)
            {
                serverWheel.groundPosition = serverWheel.transform.position;
                wheelsRearAveragePoint += serverWheel.transform.position;
            }
            else
            {
                Vector3 baseWheelPos = serverSkeleton.position + vehicleAxisInverse * serverWheel.defaultLocalPosition;
                if (serverWheel.isParentedToTowingRod)
                {
                    baseWheelPos = serverSkeleton.position + vehicleAxisInverse * serverWheel.parentDefaultLocalPosition + Quaternion.AngleAxis(towingRodYaw.degrees, Vector3.up) * serverWheel.defaultLocalPosition;
                }
                // vehicleNormal is still straight up in this pass, so the test point is the wheel
                // centre lowered by its radius.
                Vector3 wheelTestPoint = baseWheelPos - vehicleNormal * serverWheel.radius;
                var surfaceState = serverWheelStates[serverWheel.wheelId];
                // The hook skips surface sampling and sink counting. Cargo units reset their
                // states instead of sampling. A surface change reported by UpdateSurface wakes the
                // suspension.
                if (serverWheel.type != ServerWheel.WheelType.TowingHook)
                {
                    if (isCargo)
                    {
                        surfaceState.Reset();
                    }
                    else if (surfaceState.UpdateSurface(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(wheelTestPoint, true)))
                    {
                        KickSuspension();
                    }
                    // Each sampled non-hook wheel counts into one sink-state bin. enoughWheelsSunk
                    // becomes true as soon as any single wheel reports Sunk.
                    ++sunkWheels[(int)surfaceState.SinkState];
                    enoughWheelsSunk |= surfaceState.Sunk;
                    if (surfaceState.SurfaceSinkMode != UnitState.SinkState.None)
                    {
                        ++endangeredWheelCount;
                    }
                }

                wheelOffset += surfaceState.Offset;
                // The surface state's offset shifts the contact along the normal; a negative
                // offset lowers the wheel into the surface.
                serverWheel.groundPosition = AlignToGroundWithNoise(wheelTestPoint) + vehicleNormal * wheelOffset;

                if (allWheelsInWater)
                {
                    // A submerged wheel floats. Its contact moves to the water surface under its
                    // local position scaled by draftWheelPositionScale, raised by draftOffset, and
                    // the suspension is kept awake.
                    Vector3 waterLevel = AlignToWater(wheelTestPoint) + vehicleNormal * wheelOffset + Vector3.up * prototype.feedback.draftOffset;
                    serverWheel.isUnderWater = serverWheel.groundPosition.y < waterLevel.y;
                    if (serverWheel.isUnderWater)
                    {
                        Vector3 wheelSurfacePoint = serverSkeleton.position + vehicleAxisInverse * UnityEngine.Vector3.Scale(serverWheel.defaultLocalPosition, unit.prototype.feedback.draftWheelPositionScale) - vehicleNormal * serverWheel.radius;
                        Vector3 wheelWaterTestPoint = AlignToWater(wheelSurfacePoint) + vehicleNormal * wheelOffset + Vector3.up * prototype.feedback.draftOffset;
                        serverWheel.groundPosition = wheelWaterTestPoint;
                        KickSuspension();
                    }
                    else
                    {
                        allWheelsInWater = false;
                    }
                }

                serverWheel.transform.position = serverWheel.groundPosition + vehicleNormal * serverWheel.radius;//wheels are mathematical, local position is in thier radius distance above ground
                if (serverWheel.type == ServerWheel.WheelType.FrontWheel)
                {
                    wheelsFrontAveragePoint += serverWheel.groundPosition;
                    ++frontWheelsCount;
                }
                else
                {
                    wheelsRearAveragePoint += serverWheel.groundPosition;
                }
            }
        }

        // Picks the highest sink-state index from 1 to 2 whose bin reaches the quota; index 0 is
        // never chosen in this loop.
        UnitState.SinkState sinkState = UnitState.SinkState.None;
        for (int sinkStateIdx = 1; sinkStateIdx < 3; ++sinkStateIdx)
        {
            if (sunkWheels[sinkStateIdx] >= requiredSunkWheelsCount)
            {
                sinkState = (UnitState.SinkState)sinkStateIdx;
            }
        }
        // Any change of sink state rerolls the wheel where AllowSink grants start.
        if (unit.state.sinkState != sinkState)
        {
            randomSinkOffset = Kite.ServerRandom.Range(0, wheelCount);
        }
        // If no state reached the quota but at least that many wheels stand on sinking surfaces,
        // the unit only gets the Warning state.
        if (sinkState == UnitState.SinkState.None && endangeredWheelCount >= requiredSunkWheelsCount)
        {
            sinkState = UnitState.SinkState.Warning;
        }
        unit.state.sinkState = sinkState;

        // Uses the same front/rear averaging as RecalculateServerWheelData, now on ground points,
        // so the midpoint matches the cached mean wheel bottom.
        wheelsFrontAveragePoint /= frontWheelsCount;
        wheelsRearAveragePoint /= (wheelCount - frontWheelsCount);
        Vector3 midPoint = Vector3.zero;
        if (frontWheelsCount == 0)
        {
            midPoint = wheelsRearAveragePoint;
        }
        else if (frontWheelsCount == wheelCount)
        {
            midPoint = wheelsFrontAveragePoint;
        }
        else
        {
            midPoint = (wheelsFrontAveragePoint + wheelsRearAveragePoint) / 2;
        }
        // Sums the cross products of consecutive offsets from the midpoint around the sorted ring,
        // with the last wheel wrapping to the first. This weighs the whole footprint, not just
        // three points. On flat ground every offset is horizontal, so every cross product and the
        // sum are vertical.
        Vector3 structuralNormal = Vector3.zero;
        for (int i = 0; i < wheelCount; ++i)
        {
            Vector3 axisRear = serverWheels[i].groundPosition - midPoint;
            Vector3 axisFront = serverWheels[(i + 1) % wheelCount].groundPosition - midPoint;
            structuralNormal += Vector3.Cross(axisRear, axisFront);
        }
        structuralNormal.Normalize();

        unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, structuralNormal);
        Quaternion structuralRotation = unit.ServerRotation;
        vehicleNormal = structuralNormal;
        // Second pass: with the tilted normal, each non-hook wheel is placed from the skeleton
        // pose that was set before this tick, because SetPositionAndRotation below has not run
        // yet. Submerged wheels keep their base point.
        for (int i = 0; i < wheelCount; ++i)
        {
            var serverWheel = serverWheels[i];
            if (serverWheel.type == ServerWheel.WheelType.TowingHook)
            {
                continue;//prohibited
            }
            Vector3 baseWheelPos = serverSkeleton.position + serverSkeleton.rotation * serverWheel.defaultLocalPosition - vehicleNormal * serverWheel.radius;
            float wheelOffset = serverWheelStates[serverWheel.wheelId].Offset;
            if (serverWheel.isParentedToTowingRod)
            {
                baseWheelPos = serverWheel.transform.parent.position + serverWheel.transform.parent.rotation * serverWheel.defaultLocalPosition - vehicleNormal * serverWheel.radius;
            }
            Vector3 wheelGroundPoint = serverWheel.isUnderWater
                ? baseWheelPos
                : AlignToGroundWithNoise(baseWheelPos) + vehicleNormal * wheelOffset;
            Vector3 impulseVector = wheelGroundPoint - baseWheelPos;
            // The pull toward the ground is capped: a wheel 0.5 above the ground moves only
            // maxWheelOffset, 0.3.
            if (impulseVector.sqrMagnitude > maxWheelOffsetSqr)
            {
                impulseVector.Normalize();
                impulseVector *= maxWheelOffset;
            }
            serverWheel.transform.position = baseWheelPos + impulseVector + vehicleNormal * serverWheel.radius;
        }

        //trying to find best artificial midpoint so unit won't float
        Vector3 offsetedMidPoint = midPoint;
        // The height is chosen so that the rotated mean wheel bottom lands on the ground midpoint.
        // Only y is taken from it; x and z keep the unit's own position.
        Vector3 vehicleMidPointTranslation = offsetedMidPoint + structuralRotation * (-1 * averageWheelBottomLocalPosition);
        unit.ServerPosition = new Vector3(unit.ServerPosition.x, vehicleMidPointTranslation.y, unit.ServerPosition.z);
        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, structuralRotation);

        // A sinking unit is killed once any wheel reports Sunk, and it skips the sway. Tow slaves
        // and trains also skip it. Amphibious units with every wheel submerged use the in-water
        // spring settings.
        if (unit.state.sinkState == UnitState.SinkState.Sink)
        {
            if (enoughWheelsSunk)
            {
                unit.SinkKill();
            }
        }
        else if (!unit.state.towSlave && unit.prototype.auxType != AuxiliaryType.Train)
        {
            if (allWheelsInWater)
            {
                ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriodInWater, unit.prototype.feedback.suspensionDampingFactorInWater, unit.prototype.feedback.suspensionLeverInWater, unit.prototype.feedback.suspensionAngleLimitInWater, unit.prototype.feedback.suspensionRotationScaleInWater);
            }
            else
            {
                ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
            }
        }
    }

    /// <summary>
    /// Chooses the surface for a point. A train on a command spline keeps the spline centre's
    /// height, other trains use plain ground height, free units use ground with noise, and carried
    /// units are aligned through ref onto their carrier's platform.
    /// </summary>
    protected Vector3 AlignToGroundWithNoise(Vector3 point)
    {
        if (unit.IsTrain())
        {
            if (unit.currentCommand != null && unit.currentCommand.spline != null)
            {
                return new Vector3(point.x, unit.currentCommand.spline.center.y, point.z);
            }
            else
            {
                return TerrainManager.AlignToGround((Vec2)point, 0);
            }
        }
        else if (unit.ownerUnit == null)
        {
            return TerrainManager.AlignToGroundWithNoise((Vec2)point, 0);
        }
        else {
            unit.ownerUnit.cargoManager.AlignToPlatform(ref point);
            return point;
        }
    }

    /// <summary>
    /// Ocean terrain gives a water level with waves scaled by waveEffectScale; other water is flat.
    /// Carried units again use the carrier's platform.
    /// </summary>
    protected Vector3 AlignToWater(Vector3 point)
    {
        if (unit.ownerUnit == null)
        {
            var terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(point);
            if (TerrainTypeHelper.IsOcean(terrainType))
            {
                return TerrainManager.AlignToWaterWithWaves((Vec2)point, unit.prototype.feedback.waveEffectScale, 0);
            }
            else
            {
                return TerrainManager.AlignToWater((Vec2)point, 0);
            }
        }
        else {
            unit.ownerUnit.cargoManager.AlignToPlatform(ref point);
            return point;
        }
    }

    /// <summary>
    /// Steps the body sway spring once per tick. The rest point moves with the vehicle, so this
    /// tick's ground-plane movement is removed from the displacement and its speed from the damped
    /// velocity, which lets the body lag when the vehicle accelerates. A tilt change, scaled by the
    /// lever, adds velocity. The damping is the factor times twice the angular frequency, so a
    /// factor of 1 is critical. Example: a 2 s period gives ω = π, stiffness ≈ 9.87, and with
    /// factor 0.5, damping ≈ 3.14.
    /// </summary>
    internal void ServerUpdateBody(float suspensionOscillationPeriod, float suspensionDampingFactor, float suspensionLever, float suspensionAngleLimit, float suspensionRotationScale)
    {
        SuspensionUpVector = suspensionLever;
        SuspensionAngleLimit = suspensionAngleLimit;

        Vec2 positionChange = (Vec2)(unit.state.serverState.position - unit.state.lastServerState.position);
        Vec2 normal = (Vec2)(unit.state.serverState.tilt * Vector3.up * SuspensionUpVector - unit.state.lastServerState.tilt * Vector3.up * SuspensionUpVector);
        bodyVelocity += normal / GameLogic.staticTickLengthSeconds;

        float freqRange = 2.0f * Mathf.PI / suspensionOscillationPeriod;
        float frequency = freqRange * freqRange;
        float damping = suspensionDampingFactor * (4.0f * Mathf.PI / suspensionOscillationPeriod);

        Vec2 springAccel = -damping * (bodyVelocity - (positionChange / GameLogic.staticTickLengthSeconds)) - frequency * bodyPosition;
        bodyPosition += (bodyVelocity + 0.5f * springAccel * GameLogic.staticTickLengthSeconds) * GameLogic.staticTickLengthSeconds - positionChange;
        bodyVelocity += springAccel * GameLogic.staticTickLengthSeconds;

        // Limits the displacement to the lever times the angle limit in radians. With lever 4 and
        // a 3° limit, a displacement of 0.5 is scaled down to about 0.21.
        if (bodyPosition.sqrMagnitude > SuspensionMagnitudeLimitSqr)
        {
            bodyPosition *= SuspensionMagnitudeLimit / bodyPosition.magnitude;
        }
        // The sway tilts up toward (x, lever, z). rotationScale scales that rotation without
        // clamping, so values above 1 exaggerate it. Resetting the local rotation first makes the
        // result the parent's rotation with this tick's sway on top, rather than adding to last
        // tick's sway.
        Quaternion orientation = Quaternion.FromToRotation(Vector3.up, new Vector3(bodyPosition.x, SuspensionUpVector, bodyPosition.z));
        orientation = Quaternion.LerpUnclamped(Quaternion.identity, orientation, suspensionRotationScale);
        body.localRotation = Quaternion.identity;
        body.rotation = orientation * body.rotation;
    }

    /// <summary>
    /// The same spring as ServerUpdateBody, but with separate period and damping for the vehicle's
    /// sideways x axis and forward z axis. The state is projected onto the side and forward
    /// directions, stepped per axis, and rotated back by the yaw, so pitch and roll can be tuned
    /// apart.
    /// </summary>
    internal void ServerUpdateBody2D(Vec2 suspensionOscillationPeriod, Vec2 suspensionDampingFactor, float suspensionLever, float suspensionAngleLimit, float suspensionRotationScale)
    {
        SuspensionUpVector = suspensionLever;
        SuspensionAngleLimit = suspensionAngleLimit;

        Vec2 positionChange = (Vec2)(unit.state.serverState.position - unit.state.lastServerState.position);
        Vec2 normal = (Vec2)(unit.state.serverState.tilt * Vector3.up * SuspensionUpVector - unit.state.lastServerState.tilt * Vector3.up * SuspensionUpVector);
        bodyVelocity += normal / GameLogic.staticTickLengthSeconds;

        Vec2 freqRange = new Vec2(2.0f * Mathf.PI / suspensionOscillationPeriod.x, 2.0f * Mathf.PI / suspensionOscillationPeriod.z);
        Vec2 frequency = new Vec2(Utils.Sqr(freqRange.x), Utils.Sqr(freqRange.z));
        Vec2 damping = new Vec2(suspensionDampingFactor.x * (4.0f * Mathf.PI / suspensionOscillationPeriod.x), suspensionDampingFactor.z * (4.0f * Mathf.PI / suspensionOscillationPeriod.z));

        Vec2 unitForward = unit.ServerYaw.ToDir();
        Vec2 unitOrtho = Vec2.Perpendicular(unitForward, -1);
        Vec2 bodyPosRel = new Vec2(Vec2.Dot(bodyPosition, unitOrtho), Vec2.Dot(bodyPosition, unitForward));
        Vec2 bodyVelocityRel = new Vec2(Vec2.Dot(bodyVelocity, unitOrtho), Vec2.Dot(bodyVelocity, unitForward));
        Vec2 bodyPositionChangeRel = new Vec2(Vec2.Dot(positionChange, unitOrtho), Vec2.Dot(positionChange, unitForward));

        Vec2 springAccelRel = new Vec2(
            -damping.x * (bodyVelocityRel.x - (bodyPositionChangeRel.x / GameLogic.staticTickLengthSeconds)) - frequency.x * bodyPosRel.x,
            -damping.z * (bodyVelocityRel.z - (bodyPositionChangeRel.z / GameLogic.staticTickLengthSeconds)) - frequency.z * bodyPosRel.z
        );
        bodyPosRel += (bodyVelocityRel + 0.5f * springAccelRel * GameLogic.staticTickLengthSeconds) * GameLogic.staticTickLengthSeconds - bodyPositionChangeRel;
        bodyVelocityRel += springAccelRel * GameLogic.staticTickLengthSeconds;

        bodyPosition = Vec2.Rotate(bodyPosRel, unit.ServerYaw.degrees);
        bodyVelocity = Vec2.Rotate(bodyVelocityRel, unit.ServerYaw.degrees);

        if (bodyPosition.sqrMagnitude > SuspensionMagnitudeLimitSqr)
        {
            bodyPosition *= SuspensionMagnitudeLimit / bodyPosition.magnitude;
        }
        Quaternion orientation = Quaternion.FromToRotation(Vector3.up, new Vector3(bodyPosition.x, SuspensionUpVector, bodyPosition.z));
        orientation = Quaternion.LerpUnclamped(Quaternion.identity, orientation, suspensionRotationScale);

        body.localRotation = Quaternion.identity;
        body.rotation = orientation * body.rotation;
    }

    /// <summary>
    /// When the unit's deployed flag changes, sets every barrel's offsetModifier: the gunner's
    /// transportBarrelOffset while packed, and zero when deployed. Weapon index i is read from
    /// gunner i. WeaponBarrel.Update then eases the barrels to the new depth. Dead units keep their
    /// barrels as they are.
    /// </summary>
    private void ServerUpdateDeploy()
    {
        if (unit.isDead)
        {
            return;
        }
        if (deployed != unit.state.deployed)
        {
            deployed = unit.state.deployed;
            for (int i = 0, e = weaponBarrels.Count; i < e; ++i)
            {
                float barrelOffset = (!deployed) ? unit.GetGunner(i).gunnerInfo.transportBarrelOffset : 0.0f;
                for (int j = 0, f = weaponBarrels[i].parts.Count; j < f; ++j)
                {
                    weaponBarrels[i].parts[j].offsetModifier = barrelOffset;
                }
            }
        }
    }

    /// <summary>
    /// While sinking, moves the unit from its supported wheels toward its sinking ones. The sinking
    /// side is the average of sinking wheel positions weighted by the size of each offset; the
    /// other side is the plain average of the other updated wheels. Example: sinking wheels at x 2
    /// and 4 with offsets 1 and 3 average to x 3.5. The step length is the negated SinkSpeed of the
    /// last sinking wheel visited.
    /// </summary>
    protected void ServerUpdateSlide()
    {
        if (unit.IsSinking())
        {
            float totalSinkOffset = 0;
            float totalSurfaceOffset = 0;
            Vec2 slidePointSum = Vec2.zero;
            Vec2 surfacePointSum = Vec2.zero;
            float sinkSpeed = 0;

            for (int i = 0; i < serverWheelStates.Count; ++i)
            {
                if (serverWheelStates[i].Updated)
                {
                    if (serverWheelStates[i].SurfaceSinkMode == UnitState.SinkState.Sink)
                    {
                        float sinkValue = Mathf.Abs(serverWheelStates[i].Offset);
                        totalSinkOffset += sinkValue;
                        slidePointSum += (Vec2)serverWheelSources[i].transform.position * sinkValue;
                        sinkSpeed = -serverWheelStates[i].SinkSpeed;
                    }
                    else
                    {
                        ++totalSurfaceOffset;
                        surfacePointSum += (Vec2)serverWheelSources[i].transform.position;
                    }
                }
            }
            Vec2 slideDir = slidePointSum / totalSinkOffset - surfacePointSum / totalSurfaceOffset;
            slideDir.Normalize();
            unit.ServerPosition += (Vector3)(slideDir * sinkSpeed);
        }
    }

    /// <summary>
    /// Per-tick driver. Any movement or yaw change restarts the calm timer. Warships always
    /// recompute position and tilt; other ground units do so only while the timer runs, when
    /// carried, or when they are watercraft. Modules just follow their attach point. Turrets,
    /// weapon pitch, barrel recoil, crew seats and entrances follow. The sink state is read before
    /// base.ServerUpdate so the tutorial event fires only on the tick the unit becomes immersed.
    /// </summary>
    internal override void ServerUpdate()
    {
        UnitState.SinkState state = unit.state.sinkState;
        base.ServerUpdate();
        float currentTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        Vector3 positionChange = unit.state.serverState.position - unit.state.lastServerState.position;
        float yawClange = unit.state.serverState.yaw.degrees - unit.state.lastServerState.yaw.degrees;
        // Movement or a yaw change keeps the suspension active.
        if (positionChange.sqrMagnitude > Mathf.Epsilon || Mathf.Abs(yawClange) > Mathf.Epsilon)
        {
            suspensionLastContactTime = currentTime;
        }

        if (unit.IsWarship())
        {
            ServerUpdatePositionAndTilt(false);
        }
        else if (unit.IsModule())
        {
            if (moduleAttachPoint == null)
            {
                serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
            }
            else
            {
                serverSkeleton.SetPositionAndRotation(moduleAttachPoint.position, moduleAttachPoint.rotation);
            }
        }
        else
        {
            if (!unit.IsFunctionallyDead())
            {
                // After suspensionCalmTime (5 s) without movement or a kick, a free ground unit
                // stops recomputing and keeps its last pose.
                if (currentTime < (suspensionLastContactTime + suspensionCalmTime) || unit.HasOwner() || unit.IsWatercraft())
                {
                    ServerUpdatePositionAndTilt(unit.IsFunctionallyDead());
                }
            }
        }

        if (!unit.IsStructurallyDead())
        {
            // Gunner i drives turret i and every vertical part of weapon i: the turret yaws about
            // up, and the parts pitch about left. Slots that are missing or empty are skipped.
            for (int i = 0, e = unit.GetGunnerCount(); i < e; ++i)
            {
                if (i < turrets.Count && turrets[i])
                {
                    turrets[i].localRotation = Quaternion.AngleAxis(unit.GetGunner(i).GetTurretDir().degrees, Vector3.up);
                }
                if (i < weaponBases.Count && weaponBases[i].parts.Count > 0)
                {
                    for (int j = 0, f = weaponBases[i].parts.Count; j < f; ++j)
                    {
                        if (weaponBases[i].parts[j])
                        {
                            //move barell vertically
                            weaponBases[i].parts[j].localRotation = Quaternion.AngleAxis(unit.GetGunner(i).GetWeaponElevation().degrees, Vector3.left);
                        }   
                    }
                }
            }
        }

        ServerUpdateDeploy();

        for (int i = 0, e = weaponBarrels.Count; i < e; ++i)
        {
            for (int j = 0, f = weaponBarrels[i].parts.Count; j < f; ++j)
            {
                // Barrels without a transform are skipped, because Update writes to the
                // transform's local position.
                if (weaponBarrels[i].parts[j].transform)
                {
                    weaponBarrels[i].parts[j].Update();
                }
            }
        }

        // Seats are reassigned only when the crew count changes, not when members swap while the
        // count stays the same.
        bool crewColectionChanged = storedUnitCount != unit.crewManager.units.Count;
        if (crewColectionChanged)
        {
            UpdateStoredUnits();
            storedUnitCount = unit.crewManager.units.Count;
        }
        UpdateEntrances();

        if (state != unit.state.sinkState && unit.state.sinkState == UnitState.SinkState.Immerse)
        {
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.UnitBogged))
            {
                MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.UnitBogged, unit);
            }
        }
    }

    internal override void OnTeleport()
    {
        // A teleport wakes the suspension, so the wheels and body settle at the new spot on the
        // following updates.
        base.OnTeleport();
        this.KickSuspension();
    }

    /// <summary>
    /// Restarts the calm timer, so wheels and sway keep updating for another suspensionCalmTime.
    /// Deployed heavy guns and sandbag installations ignore kicks, although their movement still
    /// restarts the timer in ServerUpdate.
    /// </summary>
    internal override void KickSuspension()
    {
        if (Utils.HasFlag(prototype.auxType, AuxiliaryType.DeployedHeavyGun) || prototype.subtype == Subtype.SandbagInstallation)
        {
            return;
        }
        suspensionLastContactTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    }

    /// <summary>
    /// Returns the muzzle's world pose. For a missing weapon, a missing muzzle index or a null
    /// muzzle, it returns the skeleton pose and false, so callers still get a usable position.
    /// </summary>
    internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
    {
        if (weaponId >= weaponMuzzles.Count || idx >= weaponMuzzles[weaponId].parts.Count || weaponMuzzles[weaponId].parts[idx] == null)
        {
            weaponPosition = serverSkeleton.position;
            weaponRotation = serverSkeleton.rotation;
            return false;
        }
        var weaponMuzzle = weaponMuzzles[weaponId].parts[idx];
        weaponPosition = weaponMuzzle.position;
        weaponRotation = weaponMuzzle.rotation;
        return true;
    }

    /// <summary>
    /// An unknown weapon logs an error and reports one muzzle, so callers that loop over muzzles
    /// still run once, and GetWeaponTransform then falls back to the skeleton pose.
    /// </summary>
    internal override int GetWeaponMuzzleCount(int weaponId)
    {
        if (weaponId >= weaponMuzzles.Count)
        {
            Debug.LogError("Unit " + unit.name + " has no muzzles for weapon " + weaponId);
            return 1;
        }
        return weaponMuzzles[weaponId].parts.Count;
    }

    internal PartContainer<ServerTransform> GetWeaponMuzzle(int weaponId)
    {
        if (weaponId >= weaponMuzzles.Count)
        {
            Debug.LogError("Unit " + unit.name + " has no muzzles for weapon " + weaponId);
            return null;
        }
        return weaponMuzzles[weaponId];
    }

    internal override void OnImpact(Vector3 impactDir, float damage)
    {
        // The impulse is the impact direction times 3 times the damage fraction of full HP. For
        // example, 50 damage on a 500 HP unit gives 0.3 times the direction, before AddImpulse
        // applies the prototype's impact scale.
        base.OnImpact(impactDir, damage);

        AddImpulse(impactDir * 3 * (damage / unit.GetFullHP()), ImpulseReason.Impact);
    }

    internal override void OnWeaponShoot(int weaponIdx, int barrelIdx)
    {
        base.OnWeaponShoot(weaponIdx, barrelIdx);
        // Out-of-range indices skip both kicks. The barrel recoil goes to every barrel when the
        // weapon fires them together, otherwise only to the fired barrel. The suspension impulse
        // always follows the fired barrel's backward direction.
        if (weaponIdx >= 0 && weaponIdx < weaponBarrels.Count && barrelIdx >= 0 && barrelIdx < weaponBarrels[weaponIdx].parts.Count)
        {
            GunnerProperties prop = unit.GetGunner(weaponIdx).gunnerInfo;
            if (prop.simultaneousBarrels)
            {
                for (int barrelI = 0, barrelEnd = weaponBarrels[weaponIdx].parts.Count; barrelI < barrelEnd; ++barrelI)
                {
                    weaponBarrels[weaponIdx].parts[barrelI].AddImpulse(prop.recoilImpulse);
                }
            }
            else {
                weaponBarrels[weaponIdx].parts[barrelIdx].AddImpulse(prop.recoilImpulse);
            }

            if (weaponBarrels[weaponIdx].parts[barrelIdx].transform) {
                AddImpulse(weaponBarrels[weaponIdx].parts[barrelIdx].transform.rotation * Vector3.back * prop.recoilSuspensionImpulse, ImpulseReason.WeaponShot);
            }
        }
    }

    internal enum ImpulseReason
    {
        Impact = 0,
        WeaponShot = 1,
    }

    /// <summary>
    /// Scales the impulse by the prototype's impact or weapon factor. If a ground vehicle or
    /// watercraft carries this unit, it receives the scaled impulse and applies its own scale on
    /// top. The impulse is then added to this body's sway velocity, and the suspension is woken.
    /// </summary>
    internal void AddImpulse(Vector3 impulse, ImpulseReason reason)
    {
        float impulseScale = reason == ImpulseReason.Impact ? unit.prototype.feedback.suspensionImpactImpulseScale : unit.prototype.feedback.suspensionWeapomImpulseScale;
        impulse *= impulseScale;
        if (unit.HasOwner())
        {
            if (unit.ownerUnit.IsGroundVehicle() || unit.ownerUnit.IsWatercraft())
            {
                VehicleServerModel vsm = unit.ownerUnit.serverModel as VehicleServerModel;
                if (vsm != null)
                {
                    vsm.AddImpulse(impulse, reason);
                }
            }
        }
        bodyVelocity += (Vec2)impulse;
        KickSuspension();
    }

    /// <summary>
    /// Returns the crew member at that index, or null when the index is past the end.
    /// </summary>
    private ServerUnit GetNextCrew(int startIndex)
    {
        if (unit.crewManager.units.Count > startIndex)
        {
            return unit.crewManager.units[startIndex];
        }
        return null;
    }

    /// <summary>
    /// Gives non-null gunner slots to crew members in order. With slots [A, null, B] and two crew,
    /// the first member gets slot 0 and the second gets slot 2. Once the crew runs out, the
    /// remaining slots are left unchanged.
    /// </summary>
    internal void UpdateStoredUnits()
    {
        int unitIdx = 0;
        for (int gunnersIdx = 0, e = gunners.Count; gunnersIdx < e; ++gunnersIdx)
        {
            if (gunners[gunnersIdx] != null)
            {
                var crew = GetNextCrew(unitIdx++);
                if (crew == null)
                {
                    return;
                }
                crew.gunnerPositionIdx = gunnersIdx;
            }
        }
    }

    /// <summary>
    /// Old per-weapon layouts under their original serialized names; InitAfterLoad moves anything
    /// they hold into the current containers and then clears them.
    /// </summary>
    [KiteSerializer.Obsolete(OriginalName = "weaponBases")]
    List<ServerTransform> weaponBasesOld = null;
    [KiteSerializer.Obsolete(OriginalName = "weaponBarrels")]
    List<WeaponBarrels> weaponBarrelsOld = null;

    [KiteSerializer.Obsolete(OriginalName = "weaponMuzzles")]
    List<WeaponMuzzle> weaponMuzzlesOld = null;
    /// <summary>
    /// Converts old data. Each old weapon base becomes a one-part container, and each old barrel or
    /// muzzle list becomes one container, keeping weapon order. Null current lists are replaced
    /// first so that old entries can be appended.
    /// </summary>
    internal override void InitAfterLoad()
    {
        if (weaponBases == null)
        {
            weaponBases = new List<PartContainer<ServerTransform>>();
        }
        if (weaponBasesOld != null)
        {
            for (int i = 0; i < weaponBasesOld.Count; ++i)
            {
                var parent = new PartContainer<ServerTransform>();
                parent.parts.Add(weaponBasesOld[i]);
                weaponBases.Add(parent);
            }
            weaponBasesOld = null;
        }

        if (weaponBarrels == null)
        {
            weaponBarrels = new List<PartContainer<WeaponBarrel>>();
        }
        if (weaponBarrelsOld != null)
        {
            for (int i = 0; i < weaponBarrelsOld.Count; ++i)
            {
                var w = weaponBarrelsOld[i];
                var parent = new PartContainer<WeaponBarrel>();
                for (int j = 0; j < w.Barrels.Count; ++j)
                {
                    parent.parts.Add(w.Barrels[j]);
                }
                weaponBarrels.Add(parent);
            }
            weaponBarrelsOld = null;
        }

        if (weaponMuzzles == null)
        {
            weaponMuzzles = new List<PartContainer<ServerTransform>>();
        }
        if (weaponMuzzlesOld != null)
        {
            for (int i = 0; i < weaponMuzzlesOld.Count; ++i)
            {
                var w = weaponMuzzlesOld[i];
                var parent = new PartContainer<ServerTransform>();
                for (int j = 0; j < w.Muzzles.Count; ++j)
                {
                    parent.parts.Add(w.Muzzles[j]);
                }
                weaponMuzzles.Add(parent);
            }
            weaponMuzzlesOld = null;
        }

    }

    /// <summary>
    /// A unit can take in units when it has no entrances, or when at least one entrance has free
    /// infantry ground in a test of size 1 around it. entranceValidator keeps each entrance's
    /// result and needs a slot for every entrance.
    /// </summary>
    private void UpdateEntrances()
    {
        if (entrances.Count <= 0)
        {
            unit.state.canStoreUnits = true;
            return;
        }

        bool anyEntranceIsFree = false;
        BlockMap.EBlockFlag flags = Path.GetMovementFlags(UnitType.Infantry, BlockMap.EBlockFlag.None);
        for (int i = 0, e = entrances.Count; i < e; ++i)
        {
            entranceValidator[i] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree((Vec2)entrances[i].position, 1.0f, flags);
            if (entranceValidator[i])
            {
                anyEntranceIsFree = true;
            }
        }

        unit.state.canStoreUnits = anyEntranceIsFree;
    }

    private const float entranceTestSize = 1.0f;

    internal bool hasFortifiedModel = false;
    internal bool hasFortifiedBunkerModel = false;

    /// <summary>
    /// Records which fortified models the prototype has. If a model exists, it then builds the
    /// wheel and weapon data; without a model, the early return leaves the wheel sets empty.
    /// </summary>
    internal override void InitModel(UnitPrototype prototype)
    {
        base.InitModel(prototype);
        hasFortifiedModel = prototype.feedback.fortifiedModel != null;
        hasFortifiedBunkerModel = prototype.feedback.fortifiedBunkerModel != null;

        if (prototype.feedback.model == null)
        {
            Debug.LogError("Unit " + prototype.name + " does not have a model!");
            return;
        }

        this.InitModelVehicleSpecific();
    }

    /// <summary>
    /// Classifies one model transform by its name and clones it into the server skeleton when the
    /// vehicle needs it. The checks are independent, so one name can take several roles. For
    /// example, the body is also a module point when satchel charges are enabled.
    /// </summary>
    internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
    {
        if (tr.name == bodyName)
        {
            body = CloneTransform(tr, ref s);
            s.readonlyPosition = true;
        }
        // Wheels are transforms whose name contains wheel_ and whose parent also has a body child;
        // wreck variants are skipped. The radius is read at the first number in the name, so
        // wheel_front_03 reads wheelRadii[3]. A name without digits makes TryParse give 0, and an
        // index past the array gives radius 1.
        if (tr.name.Contains("wheel_") && !tr.name.Contains("wreck") && tr.parent.Find(bodyName))
        {
            int wheelNo = 1;
            string value = Regex.Match(tr.name, "\\d+").Value;
            int.TryParse(value, out wheelNo);
            float wheelRadius = (wheelNo < prototype.feedback.wheelRadii.Length ? prototype.feedback.wheelRadii[wheelNo] : 1);
            serverWheelSources.Add(new ServerWheel
            {
                transform = CloneTransform(tr, ref s),
                type = tr.name.Contains("front") ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
                wheelId = serverWheelSources.Count,
                isParentedToTowingRod = false,
                radius = wheelRadius,
                defaultLocalPosition = tr.localPosition
            });
            s.readonlyRotation = true;
        }
        // Suspension points are also contacts. Beside the body they get radius 0 unless the model
        // is a watercraft. Under the hook rod they keep the rod's local position, so the rod yaw
        // can turn them.
        if (tr.name.Contains("suspension_") && !tr.name.Contains("wreck"))
        {
            bool isFrontWheel = tr.name.Contains("front");
            if (tr.parent.Find(bodyName))
            {
                float wheelRadius = 0.0f;
                if (this is WatercraftServerModel)
                {
                    int wheelNo = 1;
                    string value = Regex.Match(tr.name, "\\d+").Value;
                    int.TryParse(value, out wheelNo);
                    wheelRadius = (wheelNo < prototype.feedback.wheelRadii.Length ? prototype.feedback.wheelRadii[wheelNo] : 1);
                }
                serverWheelSources.Add(new ServerWheel
                {
                    transform = CloneTransform(tr, ref s),
                    type = isFrontWheel ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
                    wheelId = serverWheelSources.Count,
                    isParentedToTowingRod = false,
                    radius = wheelRadius,
                    defaultLocalPosition = tr.localPosition
                });
                s.readonlyRotation = true;
            }
            else if (tr.parent.name.Contains(hookRodName))
            {
                serverWheelSources.Add(new ServerWheel
                {
                    transform = CloneTransform(tr, ref s),
                    type = isFrontWheel ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
                    wheelId = serverWheelSources.Count,
                    isParentedToTowingRod = true,
                    radius = 0.0f,
                    defaultLocalPosition = tr.localPosition,
                    parentDefaultLocalPosition = tr.parent.localPosition
                });
                s.readonlyRotation = true;
            }
        }
        if (tr.name == hookName)
        {
            // The hook uses the radius of the last wheelRadii entry, or 1 if the array is empty.
            // It becomes a contact only for towing modes other than None and Cascade.
            int lastWheelNo = prototype.feedback.wheelRadii.Length;
            float lastWheelRadius = lastWheelNo <= 0 ? 1 : prototype.feedback.wheelRadii[lastWheelNo - 1];
            towingHook = CloneTransform(tr, ref s);
            if (prototype.towingMode != TowingMode.None && prototype.towingMode != TowingMode.Cascade)
            {
                serverWheelSources.Add(new ServerWheel
                {
                    transform = towingHook,
                    type = ServerWheel.WheelType.TowingHook,
                    wheelId = serverWheelSources.Count,
                    radius = lastWheelRadius,
                    defaultLocalPosition = tr.localPosition
                });
                s.readonlyRotation = true;
            }
        }
        else if (tr.name.Contains("spade_"))
        {
            // Spades become support contacts for any towing mode except None;
            // InitModelVehicleSpecific keeps them out of the towed set.
            int lastWheelNo = prototype.feedback.wheelRadii.Length;
            float lastWheelRadius = lastWheelNo <= 0 ? 1 : prototype.feedback.wheelRadii[lastWheelNo - 1];
            if (prototype.towingMode != TowingMode.None)
            {
                serverWheelSources.Add(new ServerWheel
                {
                    transform = CloneTransform(tr, ref s),
                    type = ServerWheel.WheelType.Support,
                    wheelId = serverWheelSources.Count,
                    radius = lastWheelRadius,
                    defaultLocalPosition = tr.localPosition
                });
                s.readonlyRotation = true;
            }
        }
        else if (tr.name == couplingName)
        {
            masterCoupling = CloneTransform(tr, ref s);
            s.readonlyPosition = true;
            s.readonlyRotation = true;
        }
        if (tr.name == hookRodName)
        {
            towingRod = CloneTransform(tr, ref s);
            s.readonlyPosition = true;
        }
        if (tr.name == hookRodName + "_v")
        {
            towingRodVertical = CloneTransform(tr, ref s);
            s.readonlyPosition = true;
        }
        int weaponId;
        // Weapon parts are named gun_NN_ with a 1-based two-digit number, so gun_02_barrel goes to
        // weapon index 1. Wreck, elite, camo and armor variants are ignored. Containers are padded
        // up to the index so that weapons found out of order still land in their slot.
        if (tr.name.StartsWith("gun_") && !tr.name.Contains("wreck") && !tr.name.Contains("elite") && !tr.name.Contains("camo") && !tr.name.Contains("armor"))
        {
            weaponId = int.Parse(tr.name.Substring(4, 2)) - 1;
            if (tr.name.Contains("turret"))
            {
                for (int i = turrets.Count; i < weaponId; ++i)
                {
                    turrets.Add(null);
                }
                turrets.Add(CloneTransform(tr, ref s));
                s.readonlyPosition = true;
            }
            else if (tr.name.Contains("vertical"))
            {
                for (int i = weaponBases.Count; i <= weaponId; ++i)
                {
                    weaponBases.Add(new PartContainer<ServerTransform>());
                }
                weaponBases[weaponId].parts.Add(CloneTransform(tr, ref s));
                s.readonlyPosition = true;
            }
            else if (tr.name.Contains("barrel") || tr.name.Contains("slide"))
            {
                for (int i = weaponBarrels.Count; i <= weaponId; ++i)
                {
                    weaponBarrels.Add(new PartContainer<WeaponBarrel>());
                }
                weaponBarrels[weaponId].parts.Add(new WeaponBarrel(CloneTransform(tr, ref s), tr));
                s.readonlyRotation = true;
            }
            else if (tr.name.Contains("muzzle"))
            {
                for (int i = weaponMuzzles.Count; i <= weaponId; ++i)
                {
                    weaponMuzzles.Add(new PartContainer<ServerTransform>());
                }
                weaponMuzzles[weaponId].parts.Add(CloneTransform(tr, ref s));
                s.readonlyPosition = true;
                s.readonlyRotation = true;
            }
        }
        // Physical body and turret meshes add hit volumes: an exact convex shape for
        // detailed-proxy units, otherwise a box from the mesh bounds at the transform's world
        // pose.
        if (tr.name.StartsWith("p_body") || (tr.name.StartsWith("p_gun") && tr.name.Contains("turret")))
        {
            MeshCollider bodyMeshCollider = tr.GetComponent<MeshCollider>();
            if (bodyMeshCollider)
            {
                Kite.HitProxy member;
                if (Utils.HasFlag(prototype.auxType, AuxiliaryType.DetailedProxy))
                {
                    member = new Kite.ConvexPoly(bodyMeshCollider.sharedMesh, tr.rotation, tr.position);
                }
                else {
                    member = new Kite.HitBox()
                    {
                        bounds = bodyMeshCollider.sharedMesh.bounds,
                        offset = tr.position,
                        rotation = tr.rotation
                    };
                }
                this.hitProxy += member;
            }
        }
        if (tr.name == "manhole")
        {
            hasHatch = true;
        }
        if (tr.name.StartsWith("driver"))
        {
            ++visibleDrivers;
        }
        // Engineer work spots. Going over engineerSlotCount is only logged, and the extra point is
        // still kept.
        if (tr.name.StartsWith("repair"))
        {
            this.engineerTransforms.Add(CloneTransform(tr, ref s));
            s.readonlyPosition = true;
            s.readonlyRotation = true;
            if (this.engineerTransforms.Count > ServerModel.engineerSlotCount)
            {
                Debug.LogError("There are more engineer slots in " + prototype.name + " than engineerSlotCount (" + ServerModel.engineerSlotCount +")!");
            }
        }
        if (tr.name.StartsWith("vehicle_mount"))
        {
            AddPointWithOrdinal(tr, "vehicle_mount_", ref s, this.cargoPoints);
            s.readonlyPosition = true;
            s.readonlyRotation = true;
        }
        // The ramp object is created by whichever of its parts appears first.
        if (tr.name.StartsWith("boardingDoor") || tr.name.StartsWith("ramp"))
        {
            if (!tr.name.Contains("wreck"))
            {
                if (ramp == null)
                {
                    ramp = new VehicleServerModel.Ramp();
                }
                ramp.ramp = CloneTransform(tr, ref s);
                s.readonlyPosition = true;
            }
        }
        if (tr.name.StartsWith("door_extend"))
        {
            if (ramp == null)
            {
                ramp = new VehicleServerModel.Ramp();
            }
            ramp.extend = CloneTransform(tr, ref s);
            s.readonlyRotation = true;
        }
        if (tr.name.StartsWith("terrainContact"))
        {
            if (ramp == null)
            {
                ramp = new VehicleServerModel.Ramp();
            }
            ramp.contacts.Add(CloneTransform(tr, ref s));
            s.readonlyPosition = true;
            s.readonlyRotation = true;
        }
        // Any name containing gate matches here: names with _l become the left gate, and all
        // others the right gate.
        if (tr.name.Contains("gate"))
        {
            if (ramp == null)
            {
                ramp = new VehicleServerModel.Ramp();
            }
            if (tr.name.Contains("_l"))
            {
                ramp.leftGate = CloneTransform(tr, ref s);
            }
            else
            {
                ramp.rightGate = CloneTransform(tr, ref s);
            }
            s.readonlyPosition = true;
        }
        if (tr.name.StartsWith("entrance"))
        {
            AddPointWithOrdinal(tr, "entrance_", ref s, entrances);
            s.readonlyPosition = true;
            s.readonlyRotation = true;
        }
        // platform_NN points are grouped by number. A name containing open or closed sets only
        // that state; any other name uses one transform for both states.
        if (tr.name.StartsWith("platform_"))
        {
            int parseResult;
            if (int.TryParse(tr.name.Substring("platform_".Length, 2), out parseResult))
            {
                var pp = platformGridPoints.Find((p) => { return p.id == parseResult; });
                if (pp == null)
                {
                    pp = new PlatformPoint();
                    pp.id = parseResult;
                    platformGridPoints.Add(pp);
                }
                if (tr.name.Contains("open"))
                {
                    pp.openPoint = CloneTransform(tr, ref s);
                }
                else if (tr.name.Contains("closed"))
                {
                    pp.closedPoint = CloneTransform(tr, ref s);
                }
                else {
                    pp.openPoint = CloneTransform(tr, ref s);
                    pp.closedPoint = pp.openPoint;
                }
                s.readonlyPosition = true;
                s.readonlyRotation = true;
            }
        }

        // gunner_NN may appear anywhere in the name, in any case. gunner_01 fills slot 0, and null
        // padding keeps later slots at their ordinal.
        int gunIndex = tr.name.IndexOf("gunner_", System.StringComparison.OrdinalIgnoreCase);
        if (gunIndex >= 0)
        {
            int parseResult;
            if (int.TryParse(tr.name.Substring(gunIndex + "gunner_".Length, 2), out parseResult))
            {
                int ordinal = parseResult - 1;
                for (int i = gunners.Count; i <= ordinal; ++i)
                {
                    gunners.Add(null);
                }
                gunners[ordinal] = new GunnerPos(CloneTransform(tr, ref s));
                s.readonlyPosition = true;
                s.readonlyRotation = true;
            }
            else {
                Debug.LogError("Invalid gunner point name: " + tr.name + " in " + unit.name);
            }
        }

        // Each well-formed passenger_NN counts as a visible passenger, but its transform is kept
        // only when the prototype has serverPassengers set.
        if (tr.name.StartsWith("passenger"))
        {
            int parseResult;
            if (int.TryParse(tr.name.Substring("passenger_".Length, 2), out parseResult))
            {
                int index = parseResult - 1;
                if (prototype.serverPassengers)
                {
                    for (int i = passengerPoints.Count; i <= index; ++i)
                    {
                        passengerPoints.Add(null);
                    }
                    passengerPoints[index] = CloneTransform(tr, ref s);
                    s.readonlyPosition = true;
                    s.readonlyRotation = true;
                }
                ++visiblePassengers;
            }
            else {
                Debug.LogError("Invalid passenger point name: " + tr.name + " in " + unit.name);
            }
        }

        if (tr.name.StartsWith("jump"))
        {
            deployPoint = CloneTransform(tr, ref s);
            s.readonlyPosition = true;
            s.readonlyRotation = true;
        }

        // With satchel charges, the body also becomes a module point, and its index is stored as
        // satchelChargeModuleID.
        if (prototype.feedback.canSatchelChargeAttached && tr.name == bodyName)
        {
            satchelChargeModuleID = modulePoints.Count;
            modulePoints.Add(CloneTransform(tr, ref s));
        }
        TryParseModulePoint(tr, ref s);

        // Each child whose name starts with a module map id, ignoring case, becomes a module point
        // parented to this transform, and its index is added to that map node. The nodes' index
        // lists are cleared first, so each node ends with only the indices found here.
        if (tr.name == "module_references")
        {
            CloneTransform(tr, ref s);

            foreach (UnitPrototype.ModuleNode rootNode in prototype.moduleMap)
            {
                rootNode.moduleIndices.Clear();
            }


            foreach (Transform child in tr)
            {
                var rootNode = Array.Find(prototype.moduleMap, (mn) => { return child.name.StartsWith(mn.id, System.StringComparison.OrdinalIgnoreCase); });

                if (rootNode != null)
                {
                    Kite.ServerTransform bone = null;
                    CloneTransform(child, ref bone);
                    bone.readonlyChildren = false;
                    bone.parent = s;

                    rootNode.moduleIndices.Add(modulePoints.Count);
                    modulePoints.Add(bone);
                }
            }

        }

        if (tr.name == landingStartName)
        {
            landingStart = CloneTransform(tr, ref s);
        }
        else if (tr.name == landingEndName)
        {
            landingEnd = CloneTransform(tr, ref s);
        }
    }

    /// <summary>
    /// Puts a point at its 1-based two-digit ordinal after the prefix. Names too short to hold an
    /// ordinal are appended. An ordinal past the end fills every missing slot with this same
    /// transform: with an empty list, entrance_03 adds three references to it, and a later
    /// entrance_01 finds its slot taken and adds nothing. A name whose two characters are not a
    /// number adds nothing.
    /// </summary>
    private void AddPointWithOrdinal(Transform source, string partName, ref Kite.ServerTransform s, System.Collections.IList list)
    {
        if (source.name.Length < partName.Length + 2)
        {
            list.Add(CloneTransform(source, ref s));
            return;
        }

        int entranceIndex;
        if (int.TryParse(source.name.Substring(partName.Length, 2), out entranceIndex))
        {
            var entranceTransform = CloneTransform(source, ref s);
            for (int i = entranceIndex - 1, listCount = list.Count; listCount <= i; ++listCount)
            {
                list.Add(entranceTransform);
            }
        }
    }

    /// <summary>
    /// Marks the unit as a tow slave for every towing mode except Normal, and gives each wheel
    /// state its unit. serverWheelStates must already hold one state per contact, as
    /// InitVehicleRuntimeModel provides.
    /// </summary>
    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);
        unit.state.towSlave = (prototype.towingMode != TowingMode.Normal);
        for (int i = 0, e = serverWheelSources.Count; i < e; ++i)
        {
            serverWheelStates[i].unit = unit;
        }
    }

    public const string landingStartName = "landing_start";
    public const string landingEndName = "landing_end";
    internal ServerTransform landingStart;
    internal ServerTransform landingEnd;

    /// <summary>
    /// Wheel position where AllowSink grants start; it is rerolled whenever the sink state changes.
    /// </summary>
    protected int randomSinkOffset = 0;

    /// <summary>
    /// Largest distance a wheel is pulled toward the ground in the second placement pass.
    /// </summary>
    protected const float maxWheelOffset = 0.3f;
    protected const float maxWheelOffsetSqr = maxWheelOffset * maxWheelOffset;

    /// <summary>
    /// Set during each position update; true only for an amphibious unit whose sampled wheels are
    /// all under water.
    /// </summary>
    internal bool allWheelsInWater = false;
}
