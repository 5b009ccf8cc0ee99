/*
 * Builds and maintains a mesh that displays a decal material and attaches it to this object's
 * MeshFilter and MeshRenderer. The mesh is either a flat rectangle or a grid draped over the
 * terrain. UpdateMesh creates the mesh and components on first use through CreateMesh, which also
 * clones the configured material, assigns its render queue and applies opacity. Size comes from
 * the main texture through the overridable GetSize, multiplied by scale and textureScale. The
 * static UpdateMaterial applies the same queue and opacity rules to any pair of materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Kite;

/// <summary>
/// A decal is a quad on which a material is drawn
/// </summary>
[ExecuteInEditMode]
public class Decal : MonoBehaviour
{
	/// <summary>
	/// Inspector settings shared by decal types; the constructor fills defaults for every field
	/// except followTerrain, material and layer.
	/// </summary>
	[Serializable]
	public struct DecalProperties
	{
		public bool followTerrain;
		public float resolution;
		public Material material;
		/// <summary>
		/// Added to DECAL_RENDER_QUEUE for normal decals, so layers 0 to 29 map to queues 2451 to
		/// 2480, just below the dynamic decal queue of 2481.
		/// </summary>
		[Range(0, 29)]
		public int layer;
		public float bias;
		public float scale;
		public float textureScale;
		[Range(0, 1)]
		public float opacity;
		[Range(0, 1)]
		public float snowLayer;
	}

	public enum DecalType
	{
		Normal,
		Dynamic,
		UI
	}

	internal const int DECAL_RENDER_QUEUE = 2500-49;
	
	/// <summary>
	/// Queues derived from the base: destructibles at 2471 and dynamic decals at 2481, while water,
	/// foam and UI decals sit at 2491, 2496 and 2501.
	/// </summary>
	internal const int DESTRUCTIBLE_RENDER_QUEUE = DECAL_RENDER_QUEUE + 20;
	internal const int DYNAMICDECAL_RENDER_QUEUE = DECAL_RENDER_QUEUE + 30;
	public const int WATER_RENDER_QUEUE = 2500-9;
	internal const int FOAM_RENDER_QUEUE = WATER_RENDER_QUEUE + 5;
	internal const int UIDECAL_RENDER_QUEUE = 2500+1;
	public Decal.DecalProperties genericPropeties;

	private MeshFilter meshFilter;
	
	protected MeshRenderer meshRenderer;
	private Mesh mesh;
	protected Material material;
	/// <summary>
	/// Per-instance material that is actually rendered, either taken from a child renderer in Start
	/// or cloned from genericPropeties.material in CreateMesh, so queue and opacity changes do not
	/// touch the source material.
	/// </summary>
	protected Material materialClone = null;

	protected Decal()
	{
		// Defaults: scale 1 and textureScale 2 double a texture's natural size, and bias lifts
		// terrain-following vertices 0.05 above the ground.
		genericPropeties.resolution = 1;
		genericPropeties.bias = 0.05f;
		genericPropeties.scale = 1;
		genericPropeties.textureScale = 2;
		genericPropeties.opacity = 1;
		genericPropeties.snowLayer = 0;
	}

	void Start()
	{
		// Picks up an existing renderer material (GetComponentInChildren also searches this
		// object); when one is found, CreateMesh skips making a new clone.
		materialClone = GetComponentInChildren<MeshRenderer>().sharedMaterial;
	}

	protected virtual void GetSize(Texture texture, out float width, out float height)
	{
		// textures are points, modifier on textureScale in mesh generation
		width = !texture ? 10 : texture.width / 64f;
		// Texture pixels become world units at 64 per unit: a 256x128 texture gives 4x2 before
		// scaling, and a missing texture gives 10x10.
		height = !texture ? 10 : texture.height / 64f;
	}

	/// <summary>
	/// Creates the mesh and mesh renderer
	/// </summary>
	void CreateMesh()
	{
		mesh = new Mesh();
		meshFilter = GetComponent<MeshFilter>();
		// Existing components are reused; only newly added ones are hidden from the inspector and
		// locked, and only a newly added renderer has shadow casting turned off.
		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
			meshFilter.hideFlags = HideFlags.HideInInspector | HideFlags.NotEditable;
		}
		meshFilter.mesh = mesh;

		meshRenderer = GetComponent<MeshRenderer>();
		if (meshRenderer == null)
		{
			meshRenderer = gameObject.AddComponent<MeshRenderer>();
			meshRenderer.hideFlags = HideFlags.HideInInspector | HideFlags.NotEditable;
			meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
		}
		
		if(materialClone == null && genericPropeties.material != null)
		{
			material = genericPropeties.material;
			
			// Render queue and opacity are then set on the copy, leaving the original asset
			// unchanged; the material field keeps the original so opacity can later be computed
			// from its unmodified color.
			materialClone = new Material(material);
			
			SetMaterialFlags();
		}
		
		meshRenderer.sharedMaterial = materialClone;
	}

	internal virtual DecalType GetDecalType()
	{
		return DecalType.Normal;
	}

	/// <summary>
	/// (Re)builds the decal's mesh
	/// </summary>
	protected void UpdateMesh()
	{
		// Later rebuilds clear and refill the same Mesh instead of allocating a new one.
		if (mesh)
		{
			mesh.Clear();
		}
		else
		{
			CreateMesh();
		}

		Texture texture = !genericPropeties.material ? null : genericPropeties.material.mainTexture;

        float width, height;
        GetSize(texture, out width, out height);

        // The combined multiplier is clamped to at least 0.01 so a zero or negative scale never
        // yields a degenerate size; with the defaults a 256-pixel-wide texture becomes 4 * 2 = 8
        // units wide.
        width *= Mathf.Max(genericPropeties.scale * genericPropeties.textureScale, 0.01f);
        height *= Mathf.Max(genericPropeties.scale * genericPropeties.textureScale, 0.01f);
        
        if (genericPropeties.followTerrain)
        {
            Vector3 decalPos = transform.position;
            

            Quaternion inverseRotation = Quaternion.Inverse(transform.rotation);

            float angle = transform.eulerAngles.y;
            float cost = Mathf.Cos(angle * Mathf.Deg2Rad);
            float sint = Mathf.Sin(angle * Mathf.Deg2Rad);

            // Width and depth of the axis-aligned box enclosing the rotated rectangle; for width
            // 4, height 2 and a 90-degree yaw this gives 2 along X and 4 along Z.
            float absWidth = Mathf.Abs(width * cost) + Mathf.Abs(height * sint);
            float absHeight = Mathf.Abs(width * sint) + Mathf.Abs(height * cost);

            // Grid bounds are widened to whole world units, since vertices are placed at integer X
            // and Z, one per unit of terrain.
            int xMin = Mathf.FloorToInt(decalPos.x - absWidth / 2f);
            int xMax = Mathf.CeilToInt(decalPos.x + absWidth / 2f);

            int zMin = Mathf.FloorToInt(decalPos.z - absHeight / 2f);
            int zMax = Mathf.CeilToInt(decalPos.z + absHeight / 2f);

            // Create vertices.

            int width_X = (xMax - xMin) + 1;
            // Row-major grid with width_X vertices per row; each cell between four vertices yields
            // two triangles, hence six indices.
            int num_vertices = (xMax - xMin + 1) * (zMax - zMin + 1);
            int num_indices = (xMax - xMin) * (zMax - zMin) * 6;

            List<Vector3> vertices = new List<Vector3>(num_vertices);
            List<Vector3> normals = new List<Vector3>(num_vertices);
            List<Vector2> uvs = new List<Vector2>(num_vertices);
            List<int> indices = new List<int>(num_indices);

            bool[] hasUVsInRange = new bool[num_vertices];
            bool[] usesVertex = new bool[num_vertices];

            int vertexIndex = 0;

            for (int z = zMin; z <= zMax; ++z)
            {
                for (int x = xMin; x <= xMax; ++x)
                {
                    Vector2 uv;

                    // Rotates the world offset from the decal center into decal space and
                    // normalizes it by size, so the rectangle's footprint maps to UVs 0..1 with
                    // the center at 0.5.
                    uv.x = ((x - decalPos.x) * cost - (z - decalPos.z) * sint) / width + 0.5f;
                    uv.y = ((z - decalPos.z) * cost + (x - decalPos.x) * sint) / height + 0.5f;

                    if (uv.x >= 0 && uv.x <= 1 && uv.y >= 0 && uv.y <= 1)
                    {
                        hasUVsInRange[vertexIndex] = true;
                    }

                    Vector3 position = new Vector3(x, 0, z);
                    // Takes the higher of the two terrain height sources and lifts the vertex by
                    // bias.
                    position.y = Mathf.Max(Utils.GetRawTerrainHeight(position), TerrainManager.GetHeight(position)) + genericPropeties.bias;

                    // Stored relative to the decal and un-rotated, so the object's transform
                    // restores the world position when rendered.
                    vertices.Add(inverseRotation * (position - decalPos));
                    normals.Add(TerrainManager.Instance.SampleNormal((Vec2)position));
                    uvs.Add(uv);

                    ++vertexIndex;
                }
            }

            vertexIndex = 0;

            for (int z = zMin; z < zMax; ++z)
            {
                for (int x = xMin; x < xMax; ++x)
                {
                    // A cell is kept when any of its four corners lies inside the decal, so the
                    // mesh covers the footprint plus a border of partly outside cells whose UVs
                    // fall beyond 0..1.
                    if (hasUVsInRange[vertexIndex] || hasUVsInRange[vertexIndex + 1] || hasUVsInRange[vertexIndex + width_X] || hasUVsInRange[vertexIndex + width_X + 1])
                    {
                        indices.Add(vertexIndex + 1);
                        indices.Add(vertexIndex);
                        indices.Add(vertexIndex + width_X + 1);

                        indices.Add(vertexIndex + width_X + 1);
                        indices.Add(vertexIndex);
                        indices.Add(vertexIndex + width_X);

                        usesVertex[vertexIndex] = true;
                        usesVertex[vertexIndex + 1] = true;
                        usesVertex[vertexIndex + width_X] = true;
                        usesVertex[vertexIndex + width_X + 1] = true;
                    }

                    ++vertexIndex;
                }

                // Rows have one more vertex than cells, so the last vertex of each row is skipped
                // to keep vertexIndex at the next row's first corner.
                ++vertexIndex;
            }

            // Drops vertices that no triangle references, iterating backwards so lower indices
            // stay valid; every index above the removed vertex shifts down by one to match the
            // compacted lists.
            for (int i = vertices.Count - 1; i >= 0; --i)
            {
                if (!usesVertex[i])
                {
                    vertices.RemoveAt(i);
                    normals.RemoveAt(i);
                    uvs.RemoveAt(i);

                    for (int j = 0; j < indices.Count; ++j)
                    {
                        if (indices[j] >= i)
                        {
                            --indices[j];
                        }
                    }
                }
            }

            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = indices.ToArray();
        }
        else
        {
            // Flat quad centered on the origin in the XZ plane; vertices run (-x,-z), (+x,-z),
            // (-x,+z), (+x,+z) with UVs from 0 to 1, and the two triangles share the 0-3 diagonal.
            Vector3[] verts = new Vector3[4];
            Vector2[] uvs = new Vector2[4];
            int[] tris = new int[]
            {
                1,0,3, 3,0,2
            };

            int vertexIndex = 0;
            for (int height_ = 0; height_ < 2; ++height_)
            {
                for (int width_ = 0; width_ < 2; ++width_)
                {
                    verts[vertexIndex].x = width_ * width - width / 2f;
                    verts[vertexIndex].y = 0;
                    verts[vertexIndex].z = height_ * height - height / 2f;

                    uvs[vertexIndex].x = width_;
                    uvs[vertexIndex].y = height_;

                    ++vertexIndex;
                }
            }

            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
        }

        Utils.CalculateMeshTangents(mesh);
        // Passing false keeps the mesh data readable on the CPU after upload, so later rebuilds
        // can clear and rewrite it.
        mesh.UploadMeshData(false);
	}

	private void SetMaterialFlags()
	{
		SetMaterialFlags(materialClone, GetDecalType(), genericPropeties.layer);
		UpdateOpacity();
	}

    private static void SetMaterialFlags(Material mat, DecalType decalType, int layer)
    {
        switch(decalType)
        {
            case DecalType.Normal:
                // Normal decals are ordered by layer; dynamic and UI decals each use one fixed
                // queue regardless of layer.
                mat.renderQueue = DECAL_RENDER_QUEUE + layer;
                break;
            case DecalType.Dynamic:
                mat.renderQueue = DYNAMICDECAL_RENDER_QUEUE;
                break;
            case DecalType.UI:
                mat.renderQueue = UIDECAL_RENDER_QUEUE;
                break;
        }
    }

	protected void UpdateOpacity(float fade = 1)
	{
        UpdateOpacity(material, materialClone, genericPropeties.opacity, genericPropeties.snowLayer, fade);
	}

    private static void UpdateOpacity(Material src, Material dest, float opacity, float snowLayer, float fade)
    {
        // Each branch reads the base value from src and writes the product to dest, so repeated
        // calls do not compound: base alpha 0.8 with opacity 0.5 and fade 0.5 always gives 0.2.
        fade = Mathf.Clamp01(fade);
        // Shaders whose name starts with Kite Standard fade through the alpha of _Color and also
        // receive the snow layer; other shaders use an _Opacity float if dest has one, or else the
        // main color's alpha.
        if (src.shader.name.StartsWith("Kite Standard"))
        {
            Color c = src.GetColor("_Color");
            c.a = c.a * (opacity * fade);
            dest.SetColor("_Color", c);
            dest.SetFloat("_SnowFade", snowLayer);
        }
        else if (dest.HasProperty("_Opacity"))
        {
            dest.SetFloat("_Opacity", src.GetFloat("_Opacity") * opacity * fade);
        }
        else
        {
            float a = src.color.a * opacity * fade;
            dest.color = new Color(dest.color.r, dest.color.g, dest.color.b, a);
        }
    }

    /// <summary>
    /// Applies the normal-decal queue for the given layer and the opacity rules to an arbitrary
    /// source and destination material, without needing a Decal instance.
    /// </summary>
    public static void UpdateMaterial(Material src, Material dest, int layer, float opacity, float snowLayer, float fade)
    {
        SetMaterialFlags(dest, DecalType.Normal, layer);
        UpdateOpacity(src, dest, opacity, snowLayer, fade);
    }

	protected void DestroyMesh()
	{
		// Both objects are destroyed only in play mode; in edit mode nothing is released.
		if (Application.isPlaying)
		{
			Destroy(mesh);
			Destroy(materialClone);
		}
	}
}
