/*
 * Server model for floating objects. A 2D physics body drives horizontal position and yaw, while a
 * per-frame buoyancy step moves the unit up and down against the wave-shaped water surface. Each
 * ServerUpdate first copies x, z and yaw from the body, then runs the base update. Unless the unit
 * is functionally dead, it then integrates height and vertical speed v. ServerStart must run first
 * to create the bodies. OnTeleport moves them back onto the unit and OnDie removes them, after
 * which the skeleton simply follows the unit.
 */
using UnityEngine;

public class AquaticObjectServerModel : ServerModel
{
    internal Kite.Physics2D.Body physicsBody;
    internal Kite.Physics2D.Body trigger;
    /// <summary>
    /// Vertical speed per second, seeded from aquaticInitialSpeed; positive values raise the
    /// object, since y grows by v times the frame time.
    /// </summary>
    internal float v;
    /// <summary>
    /// Multiplied by h²(3r − h), this gives the volume of a sphere cap submerged to depth h.
    /// </summary>
    private const float sphereSubmergedVolumeFactor = 1.0471976f;

    internal override void InitModel(UnitPrototype prototype)
    {
        base.InitModel(prototype);
    }

    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);
        physicsBody = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype.physicsProperties, unit, (Kite.Vec2)unit.ServerPosition, unit.ServerYaw, false);
        if (prototype.ghostProperties.size.x > 0f)
        {
            trigger = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype.ghostProperties, unit, (Kite.Vec2)unit.ServerPosition, unit.ServerYaw, false);
            trigger.SetBodyType(Kite.Physics2D.Body.BodyType.Trigger, Kite.Physics2D.Body.BodyType.RigidBody);
            // Player 0's trigger ignores Player1-class bodies; any other player's trigger ignores
            // Player2-class bodies.
            trigger.SetIgnore((int)unit.state.player != 0 ? Kite.Physics2D.Body.BodyClass.Player2 : Kite.Physics2D.Body.BodyClass.Player1);
        }
        v = prototype.aquaticInitialSpeed;
    }

    internal override ServerModel Clone()
    {
        AquaticObjectServerModel clone = new AquaticObjectServerModel();
        // Only prototype, unit, hitProxy and a skeleton copy are set. The clone has no physics
        // bodies and v stays 0, so its buoyancy step is skipped.
        FillClone(ref clone);
        return clone;
    }

    protected void FillClone(ref AquaticObjectServerModel serverModelClone)
    {
        serverModelClone.prototype = prototype;
        serverModelClone.unit = unit;
        serverModelClone.serverSkeleton = CloneServerSkeleton();
        serverModelClone.hitProxy = hitProxy;
    }

    internal override void CloneTransformIfNeeded(Transform tr, ref Kite.ServerTransform s)
    {
    }

    internal virtual void ServerUpdatePositionAndTilt()
    {
        Vector3 position = unit.ServerPosition;
        float waterHeight = TerrainManager.GetWaterHeightWithWaves(position, 1f);
        if (physicsBody != null)
        {
            float mass = physicsBody.mass;
            float radius = physicsBody.halfWidth;
            // Depth of the sphere's bottom below the surface, clamped to [0, 2r]. With r = 1 and
            // the centre 3 below the water, it clamps to 2, fully submerged.
            float submergedDepth = Mathf.Clamp(waterHeight - position.y + radius, 0f, 2f * radius);
            float submergedVolume = sphereSubmergedVolumeFactor * Utils.Sqr(submergedDepth) * (3f * radius - submergedDepth);
            float density = prototype.waterDensity * prototype.waterDensityScaler;
            float buoyancy = submergedVolume * density;
            // Radius of the waterline circle; past half depth the widest section, r, is used.
            // Example: r = 1 and depth 0.5 give sqrt(1 − 0.25) ≈ 0.87.
            float crossSectionRadius = submergedDepth > radius ? radius : Mathf.Sqrt(Utils.Sqr(radius) - Utils.Sqr(radius - submergedDepth));
            float crossSectionArea = Utils.Sqr(crossSectionRadius) * Mathf.PI;
            // Quadratic drag whose sign follows v, so it always opposes the vertical motion.
            float drag = Mathf.Sign(v) * 0.5f * density * Utils.Sqr(v) * prototype.aquaticDragCoefficient * crossSectionArea;
            // Buoyancy is weighed against mass directly, so the body settles where submergedVolume
            // × density equals its mass.
            float force = (buoyancy - mass) * prototype.aquaticGravity - drag;
            float acceleration = force / mass;
            // Position advances with the old speed before v is updated: one explicit Euler step
            // per server frame.
            position.y = position.y + v * GameLogic.serverFrameTime;
            v += acceleration * GameLogic.serverFrameTime;
        }
        unit.ServerPosition = position;
        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
    }

    internal override void ServerUpdate()
    {
        UpdatePhysics();
        base.ServerUpdate();
        if (!unit.IsFunctionallyDead())
        {
            ServerUpdatePositionAndTilt();
        }
    }

    private void UpdatePhysics()
    {
        if (physicsBody == null)
        {
            return;
        }
        // Only x and z come from the 2D body; y belongs to the buoyancy step.
        unit.ServerYaw = physicsBody.rotation;
        Vector3 position = unit.ServerPosition;
        position.x = physicsBody.position.x;
        position.z = physicsBody.position.z;
        unit.ServerPosition = position;
        if (trigger != null)
        {
            // Keeps the trigger on the main body's pose every frame.
            trigger.Reset((Kite.Vec2)unit.ServerPosition, unit.ServerYaw);
        }
    }

    internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
    {
        // Every weapon fires from the skeleton's root pose.
        weaponPosition = serverSkeleton.position;
        weaponRotation = serverSkeleton.rotation;
        return true;
    }

    internal override void OnImpact(Vector3 impactDir, float damage)
    {
        base.OnImpact(impactDir, damage);
    }

    internal override void OnWeaponShoot(int weaponIdx, int barrelIdx)
    {
        base.OnWeaponShoot(weaponIdx, barrelIdx);
    }

    internal override void OnTeleport()
    {
        base.OnTeleport();
        if (physicsBody != null)
        {
            physicsBody.Reset((Kite.Vec2)unit.ServerPosition, unit.ServerYaw);
        }
        if (trigger != null)
        {
            trigger.Reset((Kite.Vec2)unit.ServerPosition, unit.ServerYaw);
        }
    }

    internal override void OnDie()
    {
        if (physicsBody != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.RemoveBody(physicsBody);
            // Nulling both bodies makes later UpdatePhysics and buoyancy steps skip their physics
            // work.
            physicsBody = null;
        }
        if (trigger != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.RemoveBody(trigger);
            trigger = null;
        }
    }
}
