/*
 * Owns every Decal2, the shared grid meshes they draw with, and one command buffer per camera.
 * CreateDecal registers a decal and builds its grid mesh on first use of each width. ClientUpdate
 * first updates all decals, which sets their culling flags, matrices and property blocks. It then
 * rebuilds the current camera's buffer to draw the visible non-UI decals into all four G-buffer
 * targets before reflections. OnDisable detaches the buffers from their cameras.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Kite;

public class DecalManager : MonoBehaviourSingletonEditMode<DecalManager>
{
    private static Profiler.Section profileUpdateDecals = new Profiler.Section("DecalManager.UpdateDecals", Profiler.Frame.Client);
    private static Profiler.Section profileDrawNonUIDecals = new Profiler.Section("DecalManager.DrawNonUIDecals", Profiler.Frame.Client);

    private List<Decal2> decals = new List<Decal2>();
    /// <summary>
    /// Each camera keeps its buffer across frames; the buffer is cleared and refilled on each draw
    /// rather than added again.
    /// </summary>
    private Dictionary<Camera, CommandBuffer> cameras = new Dictionary<Camera, CommandBuffer>();

    private readonly RenderTargetIdentifier[] gbufferAll = new RenderTargetIdentifier[]
    {
        BuiltinRenderTextureType.GBuffer0,
        BuiltinRenderTextureType.GBuffer1,
        BuiltinRenderTextureType.GBuffer2,
        BuiltinRenderTextureType.GBuffer3
    };

    /// <summary>
    /// Grid meshes keyed by width, shared by all decals of that width and never removed here.
    /// </summary>
    internal Dictionary<int, Mesh> meshStore = new Dictionary<int, Mesh>();

    void OnDisable()
    {
        foreach (var kv in cameras)
        {
            // Skips cameras that have already been destroyed, which fail Unity's null check.
            if (kv.Key)
                kv.Key.RemoveCommandBuffer(CameraEvent.BeforeReflections, kv.Value);
        }
        cameras.Clear();
    }

    private Mesh CreateGridMeshWithPadding(int width, int height)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> texCoords = new List<Vector2>();
        List<int> indices = new List<int>();

        // Bounds are rounded outward, so an odd width has the same extent as the next even one:
        // width 5 and width 6 both give -3..3.
        var xMin = Mathf.FloorToInt(-width / 2f);
        var xMax = Mathf.CeilToInt(width / 2f);
        var zMin = Mathf.FloorToInt(-height / 2f);
        var zMax = Mathf.CeilToInt(height / 2f);

        // One extra ring of vertices beyond the bounds pads the grid; width 6 gives 9 vertices per
        // row and 81 in total, and the padding ring gets UVs outside 0..1, such as -1/6.
        for (int z = zMin - 1; z <= zMax + 1; ++z)
        {
            for(int x = xMin - 1; x <= xMax + 1; ++x)
            {
                Vector3 vertex = new Vector3(x, 0, z);
                Vector2 texCoord = new Vector2()
                {
                    x = (x - xMin) / (float)(xMax - xMin),
                    y = (z - zMin) / (float)(zMax - zMin)
                };

                vertices.Add(vertex);
                texCoords.Add(texCoord);
            }
        }

        int vIndex = 0;
        // Row stride: cells plus one, plus the two padding vertices.
        int vIndexWidth = (xMax - xMin) + 1 + 2;
        for (int z = zMin - 1; z < zMax + 1; ++z)
        {
            for (int x = xMin - 1; x < xMax + 1; ++x)
            {
                //1 0 3
                indices.Add(vIndex + 1);
                indices.Add(vIndex);
                indices.Add(vIndex + vIndexWidth + 1);

                //3 0 2
                indices.Add(vIndex + vIndexWidth + 1);
                indices.Add(vIndex);
                indices.Add(vIndex + vIndexWidth);

                ++vIndex;
            }
            // Skips the last vertex of each row, which starts no cell.
            ++vIndex;
        }

        Mesh m = new Mesh();
        // Meshes with more than 65535 vertices need 32-bit indices because the default 16-bit
        // format cannot address them.
        if (vertices.Count > 0xffff)
            m.indexFormat = IndexFormat.UInt32;

        m.vertices = vertices.ToArray();
        m.uv = texCoords.ToArray();
        m.triangles = indices.ToArray();

        return m;
    }

    internal Decal2 CreateDecal(Material material, float baseScale = 1, bool ignoreTextureSize = false, float lifeTime = 120, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
    {
        return CreateDecal(material, Vec2.zero, Angle.Zero, baseScale, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);
    }

    internal Decal2 CreateDecal(Material material, Vec2 position, float rotationDegrees, float baseScale = 1, bool ignoreTextureSize = false, float lifeTime = 120, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
    {
        return CreateDecal(material, position, Angle.FromDegrees(rotationDegrees), baseScale, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);
    }

    internal Decal2 CreateDecal(Material material, Vec2 position, Angle rotation, float baseScale = 1, bool ignoreTextureSize = false, float lifeTime = 120, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
    {
        Decal2 d = new Decal2(position, rotation, baseScale, material, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);

        decals.Add(d);

        var key = d.needTerrainTessellation ? d.meshWidth : 1;

        // Builds the mesh before any Decal2.mesh lookup, which indexes meshStore with the same
        // key.
        if (!meshStore.ContainsKey(key))
            meshStore.Add(key, CreateGridMeshWithPadding(key, key));

        return d;
    }

    /// <summary>
    /// A marker decal at a world position: a temporal one is removed after lifeTime unless it
    /// should hang around, and an enemy decal (hearing feedback) is drawn as UI.
    /// </summary>
    internal Decal2 CreateDecal(Material material, Vector3 position, Angle rotation, float baseScale, bool hangAround, float lifeTime, bool temporal, bool isEnemyDecal)
    {
        // Converts the world position to Vec2 and always sizes from the texture. Only temporal
        // decals that are not told to hang around auto-destroy, and enemy decals become UI decals.
        return CreateDecal(material, (Vec2)position, rotation, baseScale, false, lifeTime, temporal && !hangAround, isEnemyDecal);
    }

    internal void RemoveDecal(Decal2 decal)
    {
        // Removes the first matching entry; an unknown decal leaves the list unchanged.
        decals.Remove(decal);
    }

    internal void ClientUpdate()
    {
        profileUpdateDecals.Begin();
        UpdateDecals();
        profileUpdateDecals.End();

        profileDrawNonUIDecals.Begin();
        DrawNonUIDecals();
        profileDrawNonUIDecals.End();
    }

    internal void ClientUpdateWhenPaused()
    {
        // Runs the same update while paused; UI decals keep animating because they use unscaled
        // time.
        ClientUpdate();
    }

    private void UpdateDecals()
    {
        // Iterates backwards because a decal's ClientUpdate may remove it from the list.
        for (int i = decals.Count - 1; i >= 0; --i)
        {
            decals[i].ClientUpdate();
        }
    }

    private void DrawNonUIDecals()
    {
        // Camera.current is null outside rendering callbacks; in that case, or for the main
        // camera, the 3D camera is targeted when it exists.
        var cam = Camera.current;
        if (!cam || cam == CameraControl.main)
        {
            if (CameraControl.main3D)
                cam = CameraControl.main3D;
        }

        if (!cam)
            return;

        CommandBuffer buffer = null;
        if (cameras.ContainsKey(cam))
        {
            buffer = cameras[cam];
            buffer.Clear();
        }
        else
        {
            buffer = new CommandBuffer();
            buffer.name = "Decals";
            cameras[cam] = buffer;

            cam.AddCommandBuffer(CameraEvent.BeforeReflections, buffer);
        }

        // Binds all four G-buffer targets with the camera target as depth, so decal materials
        // write surface data before deferred reflections.
        buffer.SetRenderTarget(gbufferAll, BuiltinRenderTextureType.CameraTarget);

        for (int i = 0, end = decals.Count; i < end; i++)
        {
            var d = decals[i];

            // Relies on culledThisFrame from the preceding update pass; UI decals are drawn by
            // Decal2 itself.
            if (d.UI || !d.enabled || d.culledThisFrame || !d.material)
                continue;

            // Shader pass -1 renders every pass of the material.
            buffer.DrawMesh(d.mesh, d.drawTransformMatrix, d.material, 0, -1, d.materialProperties);
        }
    }
}
