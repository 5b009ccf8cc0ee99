/*
 * Server model for a bridge segment whose collapse and repair rewrite the terrain under it.
 * Segments under one parent are chained through previousSegment and nextSegment when the composite
 * starts. Every ServerUpdate runs UpdateDamageModel, which flips the segment between intact and
 * ruin by hp thresholds. On each flip it calls UpdateSurfaces to patch block flags, surface
 * indices and height maps. The head segment then updates its portal, blocking movement if any
 * segment in the chain is a ruin. Prototypes flagged as obstacles invert both the terrain and the
 * portal logic. Engineer slots and demolish points are collected from named skeleton transforms.
 */
using System.Collections.Generic;
using UnityEngine;

public class BridgeServerModel : ServerModel
{
    /// <summary>
    /// Starts false so the first UpdateDamageModel applies surfaces even when the ruin state has
    /// not changed.
    /// </summary>
    [KiteSerializer.Transient]
    private bool initialized;
    private bool isRuin;
    internal float rampAngle;
    internal bool flipped;
    internal BridgeServerModel previousSegment;
    internal BridgeServerModel nextSegment;
    internal ServerPortal portal;
    internal PropDynamics propDynamics = new PropDynamics();

    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);
        if (Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.PontoonBridge))
        {
            // Pontoon bridges start at zero hp, so their first damage update marks them as ruins.
            unit.state.hp = 0f;
            unit.state.structureState = UnitState.StructureState.NonDeployed;
        }
        lastSeenHP = unit.state.hp;
        unit.state.snowLayerStrength = 1f;
    }

    internal override ServerModel Clone()
    {
        BridgeServerModel clone = new BridgeServerModel();
        clone.prototype = prototype;
        clone.unit = unit;
        Dictionary<Kite.ServerTransform, Kite.ServerTransform> transformPairs = new Dictionary<Kite.ServerTransform, Kite.ServerTransform>();
        clone.serverSkeleton = CloneServerSkeleton(ref transformPairs);
        clone.hitProxy = hitProxy;
        clone.lastSeenHP = lastSeenHP;
        // Remaps engineer slots and demolish points onto the clone's own skeleton copies. Chain
        // links, portal and isRuin are not copied, and the clone gets a fresh propDynamics.
        for (int i = 0, count = engineerTransforms.Count; i < count; i++)
        {
            Kite.ServerTransform engineerTransform = GetValueFromPairs(transformPairs, engineerTransforms[i]);
            clone.engineerTransforms.Add(engineerTransform);
        }
        for (int i = 0, count = demolishPoints.Count; i < count; i++)
        {
            Kite.ServerTransform demolishPoint = GetValueFromPairs(transformPairs, demolishPoints[i]);
            clone.demolishPoints.Add(demolishPoint);
        }
        return clone;
    }

    internal override void ServerUpdate()
    {
        base.ServerUpdate();
        UpdateDamageModel();
        UpdatePortal();
    }

    internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
    {
        weaponPosition = unit.ServerPosition;
        weaponRotation = Quaternion.identity;
        return true;
    }

    internal bool IsRepairableBridge()
    {
        // A pontoon with a negative structure state is never repairable; only IsDeployablePontoon
        // can accept it.
        if (Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.PontoonBridge) && (int)unit.state.structureState < 0)
        {
            return false;
        }
        // Needs a ruin and a positive restoredHp. With restoredHp 0, a ruin can never be restored.
        return isRuin && prototype.restoredHp > 0f;
    }

    internal bool IsDeployablePontoon()
    {
        if (!Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.PontoonBridge) || (int)unit.state.structureState >= 0)
        {
            return false;
        }
        return isRuin && prototype.restoredHp > 0f;
    }

    /// <summary>
    /// An intact segment becomes a ruin at hp &lt;= 0, but a ruin recovers only once hp reaches
    /// restoredHp. Example: restoredHp 100 and hp repaired to 50 keeps the ruin; at 100 it turns
    /// intact and the surfaces are rewritten.
    /// </summary>
    private void UpdateDamageModel()
    {
        lastSeenHP = unit.state.hp;
        bool ruin = isRuin;
        if (isRuin)
        {
            if (prototype.restoredHp > 0f && unit.state.hp >= prototype.restoredHp)
            {
                ruin = false;
            }
        }
        else
        {
            ruin = unit.state.hp <= 0f;
        }
        if (isRuin != ruin || !initialized)
        {
            // Marks a non-negative state as Destroyed; negative states, as pontoons use, stay as
            // they are.
            if (ruin && (int)unit.state.structureState >= 0)
            {
                unit.state.structureState = UnitState.StructureState.Destroyed;
            }
            isRuin = ruin;
            initialized = true;
            UpdateSurfaces(isRuin);
        }
    }

    internal override void OnRepair()
    {
        if (isRuin && prototype.restoredHp > 0f && unit.state.hp >= prototype.restoredHp)
        {
            // The same restore threshold as UpdateDamageModel. Negative states become Intact,
            // others Restored.
            if ((int)unit.state.structureState < 0)
            {
                unit.state.structureState = UnitState.StructureState.Intact;
            }
            else
            {
                unit.state.structureState = UnitState.StructureState.Restored;
            }
        }
    }

    private void UpdatePortal()
    {
        // Only the head segment of a chain that has a portal sets the restriction, for the whole
        // chain.
        if (previousSegment != null || portal == null)
        {
            return;
        }
        bool passable = true;
        // Walks forward to the tail: one ruined segment anywhere blocks passage. Example: three
        // segments with the middle one ruined give RestrictAll.
        for (BridgeServerModel segment = this; segment != null; segment = segment.nextSegment)
        {
            if (segment.isRuin)
            {
                passable = false;
                break;
            }
        }
        if (prototype.IsObstacle())
        {
            // For obstacle prototypes, ruin opens the portal instead: the same middle ruin gives
            // None.
            passable = !passable;
        }
        if (passable)
        {
            portal.movementRestriction = BlockMap.EBlockFlag.None;
        }
        else
        {
            portal.movementRestriction = BlockMap.EBlockFlag.RestrictAll;
        }
    }

    private void UpdateSurfaces(bool ruin)
    {
        // For normal bridges a ruin brings back the original terrain; for obstacles it is the
        // intact state that does.
        bool restoreOriginal = prototype.IsObstacle() ? !ruin : ruin;
        List<Kite.Vec2> icePositions = new List<Kite.Vec2>();
        // Start at opposite extremes so that the first ice block sets both corners of the bounding
        // box.
        Kite.Vec2 min = new Kite.Vec2(float.MaxValue, float.MaxValue);
        Kite.Vec2 max = new Kite.Vec2(float.MinValue, float.MinValue);
        TerrainManager terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
        if (propDynamics.affectedBlocks != null)
        {
            if (restoreOriginal)
            {
                for (int i = 0, count = propDynamics.affectedBlocks.Length; i < count; i++)
                {
                    int block = propDynamics.affectedBlocks[i];
                    byte surfaceBackup = propDynamics.surfaceBackup[i];
                    BlockMap.EBlockFlag[] blockMap = terrain.surfaceMap.blockMap.map;
                    // Sets the low three flag bits on each covered block.
                    blockMap[block] = (BlockMap.EBlockFlag)(byte)((byte)blockMap[block] | 7);
                    // Blocks whose backup was ice come back as water and are gathered for a
                    // trampled-ice event; the others get their backed-up surface.
                    if (surfaceBackup == terrain.iceSurfaceIndex)
                    {
                        terrain.surfaceMap.surfaceMap[block] = terrain.waterSurfaceIndex;
                        Kite.Vec2 worldPosition = terrain.SurfaceIndexToWorld(block);
                        icePositions.Add(worldPosition);
                        min.x = Mathf.Min(min.x, worldPosition.x);
                        min.z = Mathf.Min(min.z, worldPosition.z);
                        max.x = Mathf.Max(max.x, worldPosition.x);
                        max.z = Mathf.Max(max.z, worldPosition.z);
                    }
                    else
                    {
                        terrain.surfaceMap.surfaceMap[block] = surfaceBackup;
                    }
                }
                if (icePositions.Count > 0)
                {
                    // Raised only if ice was found, with a rectangle spanning the x/z extent of
                    // the restored blocks.
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceAreaTrampledEvent(Rect.MinMaxRect(min.x, min.z, max.x, max.z), icePositions, 0.5f));
                }
            }
            else
            {
                for (int i = 0, count = propDynamics.affectedBlocks.Length; i < count; i++)
                {
                    int block = propDynamics.affectedBlocks[i];
                    BlockMap.EBlockFlag[] blockMap = terrain.surfaceMap.blockMap.map;
                    // Keeps only the flag bits in mask 176, then sets bit 128, and paints the
                    // block as solid road.
                    blockMap[block] = (BlockMap.EBlockFlag)(byte)((byte)blockMap[block] & 176);
                    blockMap[block] = (BlockMap.EBlockFlag)(byte)((byte)blockMap[block] | 128);
                    terrain.surfaceMap.surfaceMap[block] = terrain.solidRoadSurfaceIndex;
                }
            }
        }
        // Restriction flags are ORed in on every surface update, whichever branch ran above.
        if (propDynamics.restrictions != null)
        {
            for (int i = 0, count = propDynamics.restrictions.Length; i < count; i++)
            {
                Restriction restriction = propDynamics.restrictions[i];
                for (int j = 0, blockCount = restriction.restrictions.Length; j < blockCount; j++)
                {
                    int block = restriction.restrictions[j];
                    BlockMap.EBlockFlag[] blockMap = terrain.surfaceMap.blockMap.map;
                    blockMap[block] = (BlockMap.EBlockFlag)(byte)((byte)blockMap[block] | (byte)restriction.restrictionFlags);
                }
            }
        }
        if (propDynamics.affectedHeightmap != null)
        {
            PropObject.WriteDestructionToVisMap(propDynamics, terrain.surfaceMap, ruin ? PropObject.VisMapDestructionMode.Destroy : PropObject.VisMapDestructionMode.Restore);
            // Damage level 0 when intact. Ruined pontoons use 2 if non-deployed, else 1; other
            // bridges use the last height-map index.
            int damageLevel = 0;
            if (ruin)
            {
                if (Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.PontoonBridge))
                {
                    if (unit.state.structureState == UnitState.StructureState.NonDeployed)
                    {
                        damageLevel = 2;
                    }
                    else
                    {
                        damageLevel = 1;
                    }
                }
                else
                {
                    damageLevel = propDynamics.heightMaps.Length - 1;
                }
            }
            PropObject.WriteDamageToSurface(propDynamics, damageLevel, terrain.surfaceMap);
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnHeightMapUpdatedEvent());
        }
    }

    public ServerUnit GetBridgeRepairTarget(Vector3 from)
    {
        // Rewinds to the head so that the whole chain is searched, whichever segment was asked.
        BridgeServerModel segment = this;
        while (segment.previousSegment != null)
        {
            segment = segment.previousSegment;
        }
        float closestDistance = float.MaxValue;
        BridgeServerModel closest = null;
        for (; segment != null; segment = segment.nextSegment)
        {
            // Skips segments that are neither repairable ruins nor deployable pontoons.
            if (!segment.IsRepairableBridge() && !segment.IsDeployablePontoon())
            {
                continue;
            }
            // Squared distance is enough for the comparison; the result is null if no segment
            // qualifies.
            float distance = (segment.unit.ServerPosition - from).sqrMagnitude;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = segment;
            }
        }
        return closest != null ? closest.unit : null;
    }

    internal Vector3 GetClosestAccessibleEngineerPosition(ServerUnit engineerUnit)
    {
        Kite.Vec2 toEngineer = (Kite.Vec2)(engineerUnit.ServerPosition - unit.ServerPosition);
        // Only end segments, with exactly one neighbour, use the side test. Middle and lone
        // segments go straight to the nearest slot.
        if ((previousSegment == null && nextSegment != null) || (previousSegment != null && nextSegment == null))
        {
            for (int i = 0, count = engineerTransforms.Count; i < count; i++)
            {
                Kite.Vec2 toSlot = (Kite.Vec2)(engineerTransforms[i].position - unit.ServerPosition);
                // Returns the first slot on the engineer's side in the horizontal plane (dot
                // product ≥ 0), not necessarily the nearest one.
                if (Kite.Vec2.Dot(toEngineer, toSlot) >= 0f)
                {
                    return engineerTransforms[i].position;
                }
            }
        }
        return GetClosestEngineerPosition(engineerUnit);
    }

    private Vector3 GetClosestEngineerPosition(ServerUnit engineerUnit)
    {
        // With no engineer slots, the segment's own position is returned.
        Vector3 closestPosition = unit.ServerPosition;
        float closestDistance = float.PositiveInfinity;
        for (int i = 0, count = engineerTransforms.Count; i < count; i++)
        {
            float distance = (engineerTransforms[i].position - engineerUnit.ServerPosition).sqrMagnitude;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestPosition = engineerTransforms[i].position;
            }
        }
        return closestPosition;
    }

    internal override bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
    {
        // Ruined segments never block lines or spheres: hitPoint falls back to p1 and distance to
        // MaxValue.
        if (isRuin)
        {
            hitPoint = p1;
            return false;
        }
        return IntersectLine(hitProxy, p1, p2, out hitPoint);
    }

    internal override bool IntersectSphere(Vector3 centre, float range, out float distance)
    {
        if (isRuin)
        {
            distance = float.MaxValue;
            return false;
        }
        return IntersectSphere(hitProxy, centre, range, out distance);
    }

    internal override void InitModel(UnitPrototype prototype)
    {
        base.InitModel(prototype);
        if (prototype.feedback.model != null)
        {
            // Each child named "p_" with a mesh collider adds a hit box built from its mesh bounds
            // and world pose; children missing either are logged and skipped.
            foreach (Transform child in prototype.feedback.model.transform.GetComponentsInChildren<Transform>())
            {
                if (child.name.StartsWith("p_"))
                {
                    MeshCollider meshCollider = child.GetComponent<MeshCollider>();
                    if (meshCollider == null)
                    {
                        Debug.LogError("There is a transform with a name starting with 'p_', but with no MeshCollider in it");
                        Debug.LogError("Transform: " + child.name);
                        Debug.LogError("Prototype: " + prototype.name);
                        continue;
                    }
                    else if (meshCollider.sharedMesh == null)
                    {
                        Debug.LogError("There is no mesh assigned to a MeshCollider in object");
                        Debug.LogError("Transform: " + child.name);
                        Debug.LogError("Prototype: " + prototype.name);
                        continue;
                    }
                    Kite.HitBox hitBox = new Kite.HitBox();
                    hitBox.bounds = meshCollider.sharedMesh.bounds;
                    hitBox.offset = child.position;
                    hitBox.rotation = child.rotation;
                    // Boxes under a parent whose name contains "Ruin" or "ruin" are left out, so
                    // only intact geometry gets hit.
                    if (child.parent != null && (child.parent.name.Contains("Ruin") || child.parent.name.Contains("ruin")))
                    {
                        continue;
                    }
                    hitProxy += hitBox;
                }
            }
        }
    }

    internal override void CloneTransformIfNeeded(Transform tr, ref Kite.ServerTransform s)
    {
        if (tr.name.StartsWith("repair"))
        {
            engineerTransforms.Add(CloneTransform(tr, ref s));
            // Warns past three slots, but the extra slot is still added.
            if (engineerTransforms.Count > 3)
            {
                Debug.LogError("There are more engineer slots in " + prototype.name + " than engineerSlotCount (" + 3 + ")!");
            }
        }
        if (tr.name.StartsWith("demolish"))
        {
            demolishPoints.Add(CloneTransform(tr, ref s));
        }
    }

    internal override void PostServerStartComposite(GameObject host)
    {
        // Does nothing without a parent, leaving the existing links.
        Transform parent = host.transform.parent;
        if (parent != null)
        {
            previousSegment = null;
            BridgeServerModel self = null;
            nextSegment = null;
            // Scans siblings in order. The last bridge before this one becomes previousSegment,
            // the first after it becomes nextSegment, and non-bridge children are skipped. Every
            // segment runs the same scan, so the links agree.
            for (int i = 0, count = parent.childCount; i < count; i++)
            {
                Transform child = parent.GetChild(i);
                Unit childUnit = child.GetComponent<Unit>();
                BridgeServerModel segment = childUnit != null ? childUnit.serverUnit.serverModel as BridgeServerModel : null;
                if (segment == null)
                {
                    continue;
                }
                if (self != null)
                {
                    nextSegment = segment;
                    break;
                }
                if (segment == this)
                {
                    self = segment;
                }
                else
                {
                    previousSegment = segment;
                }
            }
        }
    }
}
