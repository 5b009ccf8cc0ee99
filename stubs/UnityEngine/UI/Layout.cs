// Stand-in for the Unity engine: UnityEngine.UI layout (HorizontalLayoutGroup, ContentSizeFitter). They
// keep their settings; run by hand, the group lines its active children up left to right and the
// fitter sizes its rectangle to the group's preferred width.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class HorizontalLayoutGroup : UIBehaviour
	{
		public float spacing;

		public float preferredWidth { get; private set; }

		RectTransform rectTransform { get { return transform as RectTransform; } }

		public virtual void CalculateLayoutInputHorizontal()
		{
			float width = 0f;
			int count = 0;
			foreach (Transform child in transform)
				if (child.gameObject.activeSelf && child is RectTransform r)
				{
					width += r.rect.width;
					count++;
				}
			preferredWidth = width + spacing * Mathf.Max(count - 1, 0);
		}

		public virtual void SetLayoutHorizontal()
		{
			var own = rectTransform;
			float x = own != null ? own.rect.xMin : 0f;
			foreach (Transform child in transform)
				if (child.gameObject.activeSelf && child is RectTransform r)
				{
					var w = r.rect.width;
					var p = r.localPosition;
					r.localPosition = new Vector3(x + r.pivot.x * w, p.y, p.z);
					x += w + spacing;
				}
		}
	}

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, MinSize, PreferredSize }

		public FitMode horizontalFit;

		public virtual void SetLayoutHorizontal()
		{
			var group = GetComponent<HorizontalLayoutGroup>();
			var own = transform as RectTransform;
			if (horizontalFit == FitMode.Unconstrained || group == null || own == null)
				return;
			group.CalculateLayoutInputHorizontal();
			own.sizeDelta = new Vector2(group.preferredWidth, own.sizeDelta.y);
		}
	}
}
