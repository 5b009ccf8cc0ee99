// Stand-in for the Unity engine: RectTransform (a Transform with a rectangle: anchors, pivot, size and
// anchored position, kept as state and turned into the local position) and RectTransformUtility.
namespace UnityEngine
{
	public class RectTransform : Transform
	{
		Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

		public Vector2 pivot { get { return _pivot; } set { var a = anchoredPosition; _pivot = value; anchoredPosition = a; } }
		public Vector2 sizeDelta { get { return _sizeDelta; } set { var a = anchoredPosition; _sizeDelta = value; anchoredPosition = a; } }

		Rect ParentRect
		{
			get
			{
				var p = parent as RectTransform;
				return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
			}
		}

		// The point of the parent's rectangle that the anchors and the pivot refer to.
		Vector2 AnchorReference
		{
			get
			{
				var r = ParentRect;
				return new Vector2(r.x + r.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x), r.y + r.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y));
			}
		}

		public Vector2 anchoredPosition
		{
			get
			{
				var l = localPosition;
				var a = AnchorReference;
				return new Vector2(l.x - a.x, l.y - a.y);
			}
			set
			{
				var a = AnchorReference;
				localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z);
			}
		}

		// The rectangle in local space: the anchored part of the parent plus sizeDelta, placed around the pivot.
		public Rect rect
		{
			get
			{
				var p = ParentRect;
				var w = _sizeDelta.x + p.width * (_anchorMax.x - _anchorMin.x);
				var h = _sizeDelta.y + p.height * (_anchorMax.y - _anchorMin.y);
				return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
			}
		}

		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			var r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			GetLocalCorners(fourCornersArray);
			for (int i = 0; i < 4; i++)
				fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
		}
	}

	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (cam == null)
				return new Vector2(worldPoint.x, worldPoint.y);
			var p = cam.WorldToScreenPoint(worldPoint);
			return new Vector2(p.x, p.y);
		}

		// A null camera is a screen-space overlay canvas, where screen and world coordinates agree.
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			Vector3 world = cam == null ? new Vector3(screenPoint.x, screenPoint.y, 0f) : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
			Vector3 local = rect.InverseTransformPoint(world);
			localPoint = new Vector2(local.x, local.y);
			return true;
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			Vector2 local;
			ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local);
			return rect.rect.Contains(local);
		}
	}
}
