// Stand-in for the Unity engine: Mesh and MeshFilter. A mesh keeps its vertices, normals, uvs,
// colours and index lists; bounds and normals are computed for real. Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
	/// <summary>
	/// Unity's enum also has LineStrip (4), which this stub leaves out.
	/// </summary>
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, Points = 5 }

	public sealed class Mesh : Object
	{
		Vector3[] vertexArray = new Vector3[0];
		Vector3[] normalArray = new Vector3[0];
		Vector4[] tangentArray = new Vector4[0];
		Color[] colorArray = new Color[0];
		readonly Vector4[][] uvChannels = new Vector4[8][];
		readonly List<int[]> subMeshIndices = new List<int[]> { new int[0] };
		readonly List<MeshTopology> subMeshTopologies = new List<MeshTopology> { MeshTopology.Triangles };

		public Bounds bounds { get; set; }
		public IndexFormat indexFormat { get; set; }

		public Mesh() { }

		internal Mesh Copy()
		{
			Mesh m = new Mesh { name = name, vertexArray = (Vector3[])vertexArray.Clone(), normalArray = (Vector3[])normalArray.Clone(), tangentArray = (Vector4[])tangentArray.Clone(), colorArray = (Color[])colorArray.Clone(), bounds = bounds, indexFormat = indexFormat };
			for (int i = 0; i < uvChannels.Length; i++) m.uvChannels[i] = (Vector4[])uvChannels[i]?.Clone();
			m.subMeshIndices.Clear(); m.subMeshTopologies.Clear();
			for (int i = 0; i < subMeshIndices.Count; i++) { m.subMeshIndices.Add((int[])subMeshIndices[i].Clone()); m.subMeshTopologies.Add(subMeshTopologies[i]); }
			return m;
		}

		public Vector3[] vertices
		{
			get => (Vector3[])vertexArray.Clone();
			set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); }
		}
		public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
		public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = (Vector4[])value.Clone(); }
		public Color32[] colors32
		{
			get { Color32[] result = new Color32[colorArray.Length]; for (int i = 0; i < result.Length; i++) result[i] = colorArray[i]; return result; }
			set { colorArray = new Color[value.Length]; for (int i = 0; i < value.Length; i++) colorArray[i] = value[i]; }
		}
		public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }

		Vector2[] GetUV2(int channel)
		{
			Vector4[] source = uvChannels[channel] ?? new Vector4[0];
			Vector2[] result = new Vector2[source.Length];
			for (int i = 0; i < result.Length; i++) result[i] = new Vector2(source[i].x, source[i].y);
			return result;
		}
		void SetUV2(int channel, Vector2[] values)
		{
			Vector4[] target = new Vector4[values.Length];
			for (int i = 0; i < target.Length; i++) target[i] = new Vector4(values[i].x, values[i].y, 0f, 0f);
			uvChannels[channel] = target;
		}

		public int subMeshCount
		{
			get => subMeshIndices.Count;
			set
			{
				while (subMeshIndices.Count > value) { subMeshIndices.RemoveAt(subMeshIndices.Count - 1); subMeshTopologies.RemoveAt(subMeshTopologies.Count - 1); }
				while (subMeshIndices.Count < value) { subMeshIndices.Add(new int[0]); subMeshTopologies.Add(MeshTopology.Triangles); }
			}
		}

		// All triangle indices of the triangle submeshes, in submesh order.
		public int[] triangles
		{
			get
			{
				List<int> result = new List<int>();
				for (int i = 0; i < subMeshIndices.Count; i++) if (subMeshTopologies[i] == MeshTopology.Triangles) result.AddRange(subMeshIndices[i]);
				return result.ToArray();
			}
			set
			{
				subMeshCount = 1;
				SetTriangles(value, 0);
			}
		}

		public void Clear()
		{
			vertexArray = new Vector3[0];
			normalArray = new Vector3[0];
			tangentArray = new Vector4[0];
			colorArray = new Color[0];
			for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = null;
			for (int i = 0; i < subMeshIndices.Count; i++) { subMeshIndices[i] = new int[0]; subMeshTopologies[i] = MeshTopology.Triangles; }
			bounds = default(Bounds);
		}

		public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
		public void SetTangents(List<Vector4> inTangents) => tangentArray = inTangents.ToArray();
		public void SetColors(List<Color> inColors) => colorArray = inColors.ToArray();
		public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
		public void SetUVs(int channel, List<Vector2> uvs) { Vector4[] a = new Vector4[uvs.Count]; for (int i = 0; i < a.Length; i++) a[i] = new Vector4(uvs[i].x, uvs[i].y, 0f, 0f); uvChannels[channel] = a; }
		public void SetUVs(int channel, List<Vector3> uvs) { Vector4[] a = new Vector4[uvs.Count]; for (int i = 0; i < a.Length; i++) a[i] = new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f); uvChannels[channel] = a; }
		public void SetUVs(int channel, List<Vector4> uvs) => uvChannels[channel] = uvs.ToArray();

		public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
		public void SetIndices(int[] indices, MeshTopology topology, int submesh)
		{
			// The engine logs these and leaves the mesh as it was.
			if (submesh < 0 || submesh >= subMeshIndices.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
			foreach (int index in indices) if (index < 0 || index >= vertexArray.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
			subMeshIndices[submesh] = (int[])indices.Clone();
			subMeshTopologies[submesh] = topology;
			RecalculateBounds();
		}

		public void RecalculateBounds()
		{
			if (vertexArray.Length == 0) { bounds = default(Bounds); return; }
			Vector3 min = vertexArray[0], max = vertexArray[0];
			foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
			bounds = new Bounds((min + max) * 0.5f, max - min);
		}

		// Area-weighted face normals summed at each vertex of the triangle submeshes.
		public void RecalculateNormals()
		{
			Vector3[] result = new Vector3[vertexArray.Length];
			for (int s = 0; s < subMeshIndices.Count; s++)
			{
				if (subMeshTopologies[s] != MeshTopology.Triangles) continue;
				int[] t = subMeshIndices[s];
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					Vector3 n = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
					result[t[i]] += n; result[t[i + 1]] += n; result[t[i + 2]] += n;
				}
			}
			for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
			normalArray = result;
		}

		/// <summary>
		/// Empty in this stub, so nothing is sent anywhere and the mesh stays readable even when
		/// markNoLongerReadable is true. Unity uploads the data to the GPU and, with that flag set,
		/// frees the CPU-side copy so that its arrays can no longer be read.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) { }
	}

	public sealed class MeshFilter : Component
	{
		// Which filter each instanced mesh was made for, so a copied filter makes its own.
		static readonly ConditionalWeakTable<Mesh, MeshFilter> instanceOwners = new ConditionalWeakTable<Mesh, MeshFilter>();

		public Mesh sharedMesh { get; set; }

		// Reading mesh gives this filter its own copy of the shared mesh, as the engine does.
		public Mesh mesh
		{
			get
			{
				if (sharedMesh == null || !(instanceOwners.TryGetValue(sharedMesh, out MeshFilter owner) && owner == this))
				{
					// The copy keeps the shared mesh's name unchanged. Unity instead names the
					// instance after the original with " Instance" appended.
					sharedMesh = sharedMesh != null ? sharedMesh.Copy() : new Mesh();
					instanceOwners.Add(sharedMesh, this);
				}
				return sharedMesh;
			}
			set => sharedMesh = value;
		}
	}
}
