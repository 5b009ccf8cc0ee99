// Stand-in for the Unity engine: renderers. They keep materials, property blocks and settings the
// game sets and reads back, and give world bounds from their mesh and transform; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
	public class Renderer : Component
	{
		// Which renderer each instanced material was made for, so a copied renderer makes its own.
		static readonly ConditionalWeakTable<Material, Renderer> instanceOwners = new ConditionalWeakTable<Material, Renderer>();
		Material[] shared = new Material[0];
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		bool isEnabled = true;

		public bool enabled { get => isEnabled; set => isEnabled = value; }
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public string sortingLayerName { get; set; } = "Default";
		public int sortingOrder { get; set; }
		public bool isVisible => isEnabled && gameObject.activeInHierarchy;

		public Material sharedMaterial
		{
			get => shared.Length > 0 ? shared[0] : null;
			set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
		}

		public Material[] sharedMaterials
		{
			get => (Material[])shared.Clone();
			set => shared = (Material[])value.Clone();
		}

		// Reading material gives this renderer its own copies of the shared
		// materials, as the engine does.
		public Material material
		{
			get { if (shared.Length == 0) return null; Own(0); return shared[0]; }
			set => sharedMaterial = value;
		}

		void Own(int i)
		{
			if (shared[i] == null || (instanceOwners.TryGetValue(shared[i], out Renderer owner) && owner == this)) return;
			shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
			instanceOwners.Add(shared[i], this);
		}

		// The block's values are copied in, as the engine does; a copied renderer shares none.
		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			MaterialPropertyBlock copy = new MaterialPropertyBlock();
			if (properties != null) copy.CopyFrom(properties);
			block = copy;
		}

		internal virtual Bounds localBoundsForWorld => new Bounds(Vector3.zero, Vector3.zero);

		// The local bounds' corners carried through the transform.
		public Bounds bounds
		{
			get
			{
				Bounds local = localBoundsForWorld;
				Vector3 c = local.center, e = local.extents;
				Bounds world = new Bounds(transform.TransformPoint(c), Vector3.zero);
				for (int i = 0; i < 8; i++)
					world.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
				return world;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
		internal override Bounds localBoundsForWorld
		{
			get { MeshFilter filter = GetComponent<MeshFilter>(); return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.localBoundsForWorld; }
		}
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		internal override Bounds localBoundsForWorld => sharedMesh != null ? sharedMesh.bounds : base.localBoundsForWorld;
	}


	public class LineRenderer : Renderer
	{
		readonly List<Vector3> positions = new List<Vector3>();

		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;

		public int positionCount
		{
			get => positions.Count;
			set { while (positions.Count > value) positions.RemoveAt(positions.Count - 1); while (positions.Count < value) positions.Add(Vector3.zero); }
		}

		public void SetPosition(int index, Vector3 position) => positions[index] = position;
	}
}
