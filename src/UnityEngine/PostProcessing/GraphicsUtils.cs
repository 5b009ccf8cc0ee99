namespace UnityEngine.PostProcessing
{
	/// <summary>
	/// Helpers for the post-processing stack's graphics objects.
	/// </summary>
	public static class GraphicsUtils
	{
		// Destroys at the end of the frame while playing, at once in the editor.
		public static void Destroy(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			if (Application.isPlaying)
			{
				Object.Destroy(obj);
			}
			else
			{
				Object.DestroyImmediate(obj);
			}
		}
	}
}
