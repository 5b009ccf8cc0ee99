/*
 * Builds a grid mesh over the integer cells from xmin to xmax and zmin to zmax. Each vertex is
 * lifted to the higher of the terrain and water heights plus a small bias, then moved into this
 * object's rotated local frame. UpdateMesh creates the mesh and its hidden, unsaved components on
 * first use, and empties the mesh when no TerrainManager instance exists.
 */
using UnityEngine;
using Kite;


public class TerrainArea : MonoBehaviour
{
	private const float bias = 0.05f;

	internal int xmin = 0;
	internal int xmax = 1;
	internal int zmin = 0;
	internal int zmax = 1;
	internal Material material;

	MeshFilter meshFilter;
	internal MeshRenderer meshRenderer;
	Mesh mesh;

	void CreateMesh() 
	{
		mesh = new Mesh();
		mesh.name = "LevelBorderMesh";
		meshFilter = gameObject.AddComponent<MeshFilter>();
		// DontSave keeps these generated components out of the saved scene.
		meshFilter.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInInspector;
		meshFilter.mesh = mesh;
		meshRenderer = gameObject.AddComponent<MeshRenderer>();
		meshRenderer.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInInspector;
		meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}
	
	internal void UpdateMesh()
	{
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance == null) 
		{
			if (mesh)
				mesh.Clear();
			return;
		}

		if (mesh) 
			mesh.Clear();
		else
			CreateMesh();
			
		Vector3 origo = transform.position;
		Quaternion invRotation = Quaternion.Inverse(this.transform.rotation);

		// Example: xmin 0, xmax 2, zmin 0 and zmax 1 give a 3 by 2 vertex grid, so 6 vertices and
		// two quads of 6 indices each, 12 in all.
		int width = xmax - xmin;
		int depth = zmax - zmin;
		int gridVertCount = width + 1;
		int vertexCount = (width + 1) * (depth + 1);
		int indexCount = width * depth * 6;
		
		Vector3[] vertices = new Vector3[vertexCount];
		int[] indices = new int[indexCount];
		
		// Build vertices
		int verticeIndex = 0;
		for (int z = zmin; z <= zmax; ++z)
		{
			for (int x = xmin; x <= xmax; ++x)
			{
				Vector3 pos = new Vector3(x, 0.0f, z);
				pos.y = Mathf.Max(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos), MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos)) + bias;
				// Only position and rotation are undone here, not scale.
				vertices[verticeIndex] = invRotation * (pos - origo);
				verticeIndex++;
			}
		}

		// Build indices
		verticeIndex = 0;
		int indexPos = 0;
		for (int y = 0; y < depth; ++y)
		{
			for (int x = 0; x < width; ++x)
			{
				// Each quad splits into two triangles that share the diagonal from v to v +
				// gridVertCount + 1, where gridVertCount is the row stride.
				indices[indexPos++] = verticeIndex + 1;
				indices[indexPos++] = verticeIndex;
				indices[indexPos++] = verticeIndex + gridVertCount + 1;
				indices[indexPos++] = verticeIndex + gridVertCount + 1;
				indices[indexPos++] = verticeIndex;
				indices[indexPos++] = verticeIndex + gridVertCount;
				verticeIndex++;
			}
			// Skips the last vertex of each row, which starts no quad.
			verticeIndex++;
		}

		mesh.vertices = vertices;
		mesh.triangles = indices;
		mesh.RecalculateNormals();
		mesh.UploadMeshData(false);
		meshRenderer.sharedMaterial = material;
	}
}
