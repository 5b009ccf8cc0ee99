/*
 * Renders a one-frame preview of a unit's model by submitting each of its meshes with a
 * caller-supplied material and property block. The overloads funnel downward: a 2D position plus a
 * direction or yaw becomes a world matrix, and the matrix overloads walk the model prefab's
 * MeshFilter and SkinnedMeshRenderer children, filter them by mesh name, and hand each mesh to
 * DrawGhostMesh. The ServerUnit path reads the unit's live state and may swap in a deployable
 * heavy gun's prototype, recording the ghost's position in InGameUI as it does. The UnitPrototype
 * path decides everything from static prototype data.
 */
using UnityEngine;

public static class Ghost {
    /// <summary>
    /// Takes an already-resolved 3D position, so it does no terrain snapping or slope tilt; only
    /// yaw and the infantry scale are applied.
    /// </summary>
    public static void DrawGhostToPosition(UnitPrototype prototype, Vector3 position, Kite.Vec2 direction, Material material, MaterialPropertyBlock properties) {
        var yawRotation = UnityEngine.Quaternion.AngleAxis(Kite.Angle.FromDir(direction).degrees, Vector3.up);
        // Infantry get a uniform 0.78 scale, so a model 2 units tall previews at about 1.56; every
        // other type keeps scale 1.
        var unitTransform = Matrix4x4.TRS(position, yawRotation, (prototype.type != UnitType.Infantry ? Vector3.one : 0.78f * Vector3.one));

        DrawGhost(prototype, unitTransform, material, properties);
    }

    public static void DrawGhost(ServerUnit unit, Kite.Vec2 position, Kite.Vec2 direction, Material material, MaterialPropertyBlock properties) {
        DrawGhost(unit, position, Kite.Angle.FromDir(direction).degrees, material, properties);
    }

    public static void DrawGhost(ServerUnit unit, Kite.Vec2 position, float yawDegrees, Material material, MaterialPropertyBlock properties) {
        Vector3 pos;

        var yawRot = UnityEngine.Quaternion.AngleAxis(yawDegrees, Vector3.up);
        // The terrain type at the 2D position picks the height source: water placements sit on the
        // water surface, all others on the ground, both with zero offset.
        var sfcInfo = TerrainManager.Instance.GetSurfaceInfo((Vector3)position, true);
        if (TerrainTypeHelper.IsWater(sfcInfo.terrain)) {
            pos = TerrainManager.AlignToWater(position, 0f);
        }
        else {
            pos = TerrainManager.AlignToGround(position, 0f);
            if (unit.prototype.type == UnitType.Armor || unit.prototype.type == UnitType.Vehicle) {
                var normal = TerrainManager.Instance.SampleNormal((Kite.Vec2)pos);
                var normalRot = Quaternion.FromToRotation(Vector3.up, normal);
                // normalRot on the left applies the yaw about world up first, then tilts that
                // frame so its up axis matches the terrain normal. Reversing the order would
                // rotate the already tilted frame about world up, and the unit's up would no
                // longer follow the normal.
                yawRot = normalRot * yawRot;
            }
        }

        var unitTransform = Matrix4x4.TRS(pos, yawRot, (unit.prototype.type != UnitType.Infantry ? Vector3.one : 0.78f * Vector3.one));

        DrawGhost(unit, unitTransform, material, properties);
    }

    public static void DrawGhost(UnitPrototype prototype, Kite.Vec2 position, float yawDegrees, Material material, MaterialPropertyBlock properties = null) {
        Vector3 pos;

        var yawRot = UnityEngine.Quaternion.AngleAxis(yawDegrees, Vector3.up);
        var sfcInfo = TerrainManager.Instance.GetSurfaceInfo((Vector3)position, true);
        if (TerrainTypeHelper.IsWater(sfcInfo.terrain)) {
            pos = TerrainManager.AlignToWater(position, 0f);
        }
        else {
            pos = TerrainManager.AlignToGround(position, 0f);
            if (prototype.type == UnitType.Armor || prototype.type == UnitType.Vehicle) {
                var normal = TerrainManager.Instance.SampleNormal((Kite.Vec2)pos);
                var normalRot = Quaternion.FromToRotation(Vector3.up, normal);
                yawRot = normalRot * yawRot;
            }
        }

        var unitTransform = Matrix4x4.TRS(pos, yawRot, (prototype.type != UnitType.Infantry ? Vector3.one : 0.78f * Vector3.one));

        DrawGhost(prototype, unitTransform, material, properties);
    }

    public static void DrawGhost(ServerUnit unit, Matrix4x4 unitTransform, Material material, MaterialPropertyBlock properties) {
        UnitPrototype prototype = null;

        ServerHeavyGunDeployer heavyGunDeployer;

        // The heavy-gun swap happens only while the unit's heavyGun resource is nonzero and the
        // selected command is DeployHeavyGun; otherwise the unit's own prototype is drawn.
        if (unit.state.resources.heavyGun != 0 && GameInput.instance.selectedCommand == UnitCommandType.DeployHeavyGun) {
            heavyGunDeployer = unit.TryGetHeavyGunDeployerWeapon();
            
            // If the unit has no deployer weapon, the unit's own prototype is drawn instead.
            if (heavyGunDeployer != null) {
                prototype = heavyGunDeployer.GetDeployableUnitPrototype();
            }
            else {
                prototype = unit.prototype;
            }

            // Stores the matrix's translation column per unit, adding the key the first time and
            // overwriting it on later calls, so there is one latest position per unit.
            if (!InGameUI.instance.heavyMGGhostPositions.ContainsKey(unit)) {
                InGameUI.instance.heavyMGGhostPositions.Add(unit, unitTransform.GetColumn(3));
            }
            else {
                InGameUI.instance.heavyMGGhostPositions[unit] = unitTransform.GetColumn(3);
            }
        }
        else {
            prototype = unit.prototype;
        }

        // Passing true includes inactive children, so parts disabled on the prefab are still
        // considered and filtered only by name below.
        var meshFilters = prototype.feedback.model.GetComponentsInChildren<MeshFilter>(true);
        foreach (var mf in meshFilters) {
            if (!mf.sharedMesh) {
                continue;
            }

            var meshName = mf.sharedMesh.name;

            if (!IsDrawableMesh(meshName, unit)) {
                continue;
            }

            // Pontoon meshes appear only when GameInput's current terrain position is water.
            if (meshName == "Pontoons" && !TerrainManager.Instance.IsWater(GameInput.instance.currentTerrainPos, true)) {
                continue;
            }

            // The child's prefab world matrix is composed under unitTransform, so each part keeps
            // its offset within the model while the whole ghost moves to the placement.
            DrawGhostMesh(mf.sharedMesh, unitTransform * mf.transform.localToWorldMatrix, material, properties);
        }

        var skinnedMeshRenderers = prototype.feedback.model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in skinnedMeshRenderers) {
            if (!r.sharedMesh) {
                continue;
            }

            // Infantry skinned meshes skip the name filter and are drawn whenever they have a
            // mesh.
            if (prototype.type == UnitType.Infantry) {
                var xform = r.transform.localToWorldMatrix;
                // Clearing m03 and m23 drops the child's x and z translation but keeps its height.
                // For example, a rig at (3, 0.1, -2) is drawn at (0, 0.1, 0) relative to the
                // placement.
                xform.m03 = 0;
                xform.m23 = 0;
                DrawGhostMesh(r.sharedMesh, unitTransform * xform, material, properties);
            }
            else {
                var meshName = r.sharedMesh.name;
                if (!IsDrawableMesh(meshName, unit)) {
                    continue;
                }

                DrawGhostMesh(r.sharedMesh, unitTransform * r.transform.localToWorldMatrix, material, properties);
            }
        }
    }

    /// <summary>
    /// This overload does no heavy-gun substitution, no InGameUI bookkeeping and no pontoon check.
    /// </summary>
    public static void DrawGhost(UnitPrototype prototype, Matrix4x4 unitTransform, Material material, MaterialPropertyBlock properties) {
        var meshFilters = prototype.feedback.model.GetComponentsInChildren<MeshFilter>(true);
        foreach (var mf in meshFilters) {
            if (!mf.sharedMesh) {
                continue;
            }

            var meshName = mf.sharedMesh.name;

            if (!IsDrawableMesh(meshName, prototype)) {
                continue;
            }

            DrawGhostMesh(mf.sharedMesh, unitTransform * mf.transform.localToWorldMatrix, material, properties);
        }

        var skinnedMeshRenderers = prototype.feedback.model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in skinnedMeshRenderers) {
            if (!r.sharedMesh) {
                continue;
            }

            if (prototype.type == UnitType.Infantry) {
                var xform = r.transform.localToWorldMatrix;
                xform.m03 = 0;
                xform.m23 = 0;
                DrawGhostMesh(r.sharedMesh, unitTransform * xform, material, properties);
            }
            else {
                var meshName = r.sharedMesh.name;
                if (!IsDrawableMesh(meshName, prototype)) {
                    continue;
                }

                DrawGhostMesh(r.sharedMesh, unitTransform * r.transform.localToWorldMatrix, material, properties);
            }
        }
    }

    /// <summary>
    /// Matching is by case-sensitive substring. Names containing wreck or starting with p_ are
    /// never drawn. Armor, camo and elite parts appear only when the unit's current state has the
    /// matching flag, so "tank_armor" shows if either armor or armor2 is set.
    /// </summary>
    private static bool IsDrawableMesh(string meshName, ServerUnit unit) {
        if (meshName.Contains("wreck") || meshName.StartsWith("p_")) {
            return false;
        }

        if (meshName.Contains("armor") && !unit.state.armor && !unit.state.armor2) {
            return false;
        }

        if (meshName.Contains("camo") && !unit.state.camouflage) {
            return false;
        }

        if (meshName.Contains("elite") && !unit.state.elite) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Judges from prototype data: armor parts need an Armor-type prototype, camo parts need the
    /// CamouflagedVehicle detection type, and elite parts need canBeElite.
    /// </summary>
    private static bool IsDrawableMesh(string meshName, UnitPrototype prototype) {
        if (meshName.Contains("wreck") || meshName.StartsWith("p_")) {
            return false;
        }

        if (meshName.Contains("armor") && prototype.type != UnitType.Armor) {
            return false;
        }

        if (meshName.Contains("camo") && prototype.detectionType != DetectionType.CamouflagedVehicle) {
            return false;
        }

        if (meshName.Contains("elite") && !prototype.canBeElite) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Graphics.DrawMesh queues the mesh for the current frame only, so the ghost stays visible
    /// only while callers repeat this every frame.
    /// </summary>
    private static void DrawGhostMesh(Mesh mesh, Matrix4x4 meshTransform, Material material, MaterialPropertyBlock properties) {
        for (var i = 0; i < mesh.subMeshCount; i++) {
            // Issues one call per submesh index, on layer 0 with a null camera so every camera
            // renders it, using the same material for each submesh.
            UnityEngine.Graphics.DrawMesh(mesh, meshTransform, material, 0, null, i, properties);
        }
    }
}
