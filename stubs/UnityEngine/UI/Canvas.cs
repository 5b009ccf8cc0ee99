// Stand-in for the Unity engine: Canvas and CanvasGroup keep the state the game sets; nothing is drawn.
// A CanvasGroup that is not interactable makes the Selectables on and under its object not interactable.
// Canvas.ForceUpdateCanvases raises willRenderCanvases, which rebuilds the meshes of the graphics whose
// vertices were marked dirty (the engine's frame loop is to call it once a frame, after LateUpdate).
namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

	public class Canvas : Behaviour
	{
		public delegate void WillRenderCanvases();

		public static event WillRenderCanvases willRenderCanvases;

		public RenderMode renderMode;
		public Camera worldCamera;
		public float scaleFactor = 1f;

		public static void ForceUpdateCanvases()
		{
			willRenderCanvases?.Invoke();
		}
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool interactable = true;
	}
}
