// Stand-in for the Unity engine: UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage) and
// VertexHelper. They keep the state the game sets; a graphic whose vertices are marked dirty has its mesh
// rebuilt into its VertexHelper (OnPopulateMesh) when the canvases update. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class VertexHelper
	{
		readonly List<Vector3> positions = new List<Vector3>();
		readonly List<Color32> colors = new List<Color32>();
		readonly List<Vector2> uv0s = new List<Vector2>();
		readonly List<int> indices = new List<int>();

		public int currentVertCount { get { return positions.Count; } }

		public void Clear()
		{
			positions.Clear();
			colors.Clear();
			uv0s.Clear();
			indices.Clear();
		}

		public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
		{
			positions.Add(position);
			colors.Add(color);
			uv0s.Add(uv0);
		}

		public void AddTriangle(int idx0, int idx1, int idx2)
		{
			indices.Add(idx0);
			indices.Add(idx1);
			indices.Add(idx2);
		}
	}

	public abstract class Graphic : UIBehaviour
	{
		static readonly HashSet<Graphic> dirtyGraphics = new HashSet<Graphic>();
		static bool registered;

		[SerializeField] Color m_Color = Color.white;
		public bool raycastTarget = true;

		readonly VertexHelper vertexHelper = new VertexHelper();

		public virtual Color color
		{
			get { return m_Color; }
			set
			{
				if (m_Color == value)
					return;
				m_Color = value;
				SetVerticesDirty();
			}
		}

		public RectTransform rectTransform { get { return transform as RectTransform; } }

		public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

		public virtual void SetVerticesDirty()
		{
			if (!registered)
			{
				registered = true;
				Canvas.willRenderCanvases += RebuildDirty;
			}
			dirtyGraphics.Add(this);
		}

		/// <summary>
		/// Unity also marks layout and material dirty here. This stub only marks the vertices.
		/// </summary>
		public virtual void SetAllDirty()
		{
			SetVerticesDirty();
		}

		static void RebuildDirty()
		{
			var graphics = new List<Graphic>(dirtyGraphics);
			dirtyGraphics.Clear();
			foreach (var graphic in graphics)
				if (graphic != null && graphic.enabled && graphic.gameObject.activeInHierarchy)
					graphic.OnPopulateMesh(graphic.vertexHelper);
		}

		// A quad over the rectangle, in the graphic's colour.
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
			var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
			Color32 c = color;
			vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
			vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
			vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
			vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetAllDirty();
		}

		protected override void OnDisable()
		{
			dirtyGraphics.Remove(this);
			base.OnDisable();
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	/// <summary>
	/// Unity's Image builds its mesh from the sprite, type and fillAmount. This stub only keeps
	/// them and inherits the plain coloured quad.
	/// </summary>
	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }

		[SerializeField] Sprite m_Sprite;
		[SerializeField] Type m_Type;
		[SerializeField] float m_FillAmount = 1f;

		public Sprite sprite
		{
			get { return m_Sprite; }
			set
			{
				if (m_Sprite == value)
					return;
				m_Sprite = value;
				SetAllDirty();
			}
		}

		public Type type
		{
			get { return m_Type; }
			set { m_Type = value; SetVerticesDirty(); }
		}

		public float fillAmount
		{
			get { return m_FillAmount; }
			set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); }
		}
	}

	public class RawImage : MaskableGraphic
	{
		[SerializeField] Texture m_Texture;

		public Texture texture
		{
			get { return m_Texture; }
			set
			{
				if (m_Texture == value)
					return;
				m_Texture = value;
				SetAllDirty();
			}
		}
	}
}
