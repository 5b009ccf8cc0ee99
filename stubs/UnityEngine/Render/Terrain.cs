// Stand-in for the Unity engine: Terrain and TerrainData. Terrain data keeps its heightmap, size,
// trees, detail layers and splat maps; heights are sampled for real. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct TreeInstance
	{
		public Vector3 position;
		public float widthScale;
		public float heightScale;
		public float rotation;
		public Color32 color;
		public Color32 lightmapColor;
		public int prototypeIndex;
	}

	[Serializable]
	public sealed class TreePrototype
	{
		public GameObject prefab { get; set; }
	}

	[Serializable]
	public sealed class DetailPrototype { }

	[Serializable]
	public sealed class SplatPrototype
	{
		public Texture2D texture { get; set; }
		public Texture2D normalMap { get; set; }
		public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
		public Vector2 tileOffset { get; set; }
		public Color specular { get; set; }
		public float smoothness { get; set; }
	}

	public sealed class TerrainData : Object
	{
		int resolution = 33;
		float[,] heights = new float[33, 33];
		Vector3 terrainSize = new Vector3(1000f, 600f, 1000f);
		TreeInstance[] trees = new TreeInstance[0];
		const int detailRes = 1024;
		readonly Dictionary<int, int[,]> detailLayers = new Dictionary<int, int[,]>();
		SplatPrototype[] splats = new SplatPrototype[0];
		int alphaRes = 512;
		Texture2D[] alphamaps;

		// Size of a heightmap cell in x and z, and the full height in y.
		public Vector3 heightmapScale => new Vector3(terrainSize.x / (resolution - 1), terrainSize.y, terrainSize.z / (resolution - 1));

		// The engine keeps the resolution at 2^n + 1 between 33 and 4097; a change clears the heights.
		public int heightmapResolution
		{
			get => resolution;
			set
			{
				int r = 32;
				while (r < 4096 && r + 1 < value) r *= 2;
				resolution = r + 1;
				heights = new float[resolution, resolution];
			}
		}

		// Setting size keeps the heightmap resolution, as the engine does.
		public Vector3 size { get => terrainSize; set => terrainSize = value; }

		// World height above the terrain's origin at normalised coordinates, bilinear between samples.
		internal float GetInterpolatedHeight(float x, float y)
		{
			float fx = Mathf.Clamp01(x) * (resolution - 1), fz = Mathf.Clamp01(y) * (resolution - 1);
			int x0 = Math.Min((int)fx, resolution - 2), z0 = Math.Min((int)fz, resolution - 2);
			float tx = fx - x0, tz = fz - z0;
			float h0 = heights[z0, x0] + (heights[z0, x0 + 1] - heights[z0, x0]) * tx;
			float h1 = heights[z0 + 1, x0] + (heights[z0 + 1, x0 + 1] - heights[z0 + 1, x0]) * tx;
			return (h0 + (h1 - h0) * tz) * terrainSize.y;
		}

		// Surface normal from the height slopes one heightmap cell either side.
		public Vector3 GetInterpolatedNormal(float x, float y)
		{
			float dx = 1f / (resolution - 1);
			Vector3 scale = heightmapScale;
			float slopeX = (GetInterpolatedHeight(x + dx, y) - GetInterpolatedHeight(x - dx, y)) / (2f * scale.x);
			float slopeZ = (GetInterpolatedHeight(x, y + dx) - GetInterpolatedHeight(x, y - dx)) / (2f * scale.z);
			return new Vector3(-slopeX, 1f, -slopeZ).normalized;
		}

		public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
		public TreeInstance[] treeInstances { get => (TreeInstance[])trees.Clone(); set => trees = (TreeInstance[])value.Clone(); }
		public TreeInstance GetTreeInstance(int index) => trees[index];
		public void SetTreeInstance(int index, TreeInstance instance) => trees[index] = instance;

		public int detailWidth => detailRes;
		public int detailHeight => detailRes;
		public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];

		// Detail densities indexed [y, x], one layer per detail prototype, zero until set.
		int[,] DetailLayer(int layer)
		{
			if (!detailLayers.TryGetValue(layer, out int[,] map)) detailLayers[layer] = map = new int[detailRes, detailRes];
			return map;
		}
		public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
		{
			int[,] map = DetailLayer(layer), result = new int[height, width];
			for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) result[y, x] = map[yBase + y, xBase + x];
			return result;
		}
		public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
		{
			int[,] map = DetailLayer(layer);
			for (int y = 0; y < details.GetLength(0); y++) for (int x = 0; x < details.GetLength(1); x++) map[yBase + y, xBase + x] = details[y, x];
		}

		public SplatPrototype[] splatPrototypes { get => splats; set { splats = value; alphamaps = null; } }
		public int alphamapResolution { get => alphaRes; set { alphaRes = value; alphamaps = null; } }

		// One RGBA texture per four splat layers; the first layer starts fully weighted.
		public Texture2D[] alphamapTextures
		{
			get
			{
				if (alphamaps == null)
				{
					alphamaps = new Texture2D[(splats.Length + 3) / 4];
					for (int i = 0; i < alphamaps.Length; i++)
					{
						alphamaps[i] = new Texture2D(alphaRes, alphaRes, TextureFormat.RGBA32, false) { name = "SplatAlpha " + i };
						Color[] fill = new Color[alphaRes * alphaRes];
						Color c = i == 0 ? new Color(1f, 0f, 0f, 0f) : new Color(0f, 0f, 0f, 0f);
						for (int p = 0; p < fill.Length; p++) fill[p] = c;
						alphamaps[i].SetPixels(fill);
					}
				}
				return alphamaps;
			}
		}
	}

	public sealed class Terrain : Behaviour
	{
		static readonly List<Terrain> terrains = new List<Terrain>();

		public Terrain() { terrains.Add(this); }

		// The last enabled, active terrain made.
		public static Terrain activeTerrain
		{
			get
			{
				terrains.RemoveAll(t => t == null);
				for (int i = terrains.Count - 1; i >= 0; i--) if (terrains[i].isActiveAndEnabled) return terrains[i];
				return null;
			}
		}

		public TerrainData terrainData { get; set; }
		public bool drawHeightmap { get; set; } = true;
		public float detailObjectDistance { get; set; } = 80f;

		public Vector3 GetPosition() => transform.position;
		public void Flush() { }

		// Height of the terrain surface under the world position, relative to the terrain's origin.
		public float SampleHeight(Vector3 worldPosition)
		{
			Vector3 local = worldPosition - GetPosition(), size = terrainData.size;
			return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
		}
	}

	public sealed class WindZone : Component
	{
		public float windMain { get; set; } = 1f;
	}
}
