// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin). Styles
// and colours keep their values; controls draw nothing and answer "not pressed".
namespace UnityEngine
{
	public enum FontStyle { Normal = 0, Bold = 1 }
	public enum TextAnchor { UpperLeft = 0, UpperRight = 2 }

	public class GUIContent
	{
		public static readonly GUIContent none = new GUIContent("");

		public string text { get; set; } = "";
		public string tooltip { get; set; } = "";

		public GUIContent(string text) { this.text = text; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
	}

	public sealed class GUIStyleState
	{
		public Texture2D background { get; set; }
	}

	public sealed class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
	}

	public sealed class GUISkin : Object
	{
		public GUIStyle label { get; set; } = new GUIStyle();
	}

	public static class GUI
	{
		public static GUISkin skin { get; set; } = new GUISkin();
		public static Color color { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		// Set by the control under the mouse; no control is under it here.
		public static string tooltip { get; set; } = "";

		public static void Label(Rect position, string text) { }
		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }
		public static bool Button(Rect position, string text) => false;
		public static bool Button(Rect position, GUIContent content) => false;
		public static bool RepeatButton(Rect position, string text) => false;
		/// <summary>
		/// Gives the value back unchanged, so the toggle never flips; in Unity a click on it flips
		/// the value.
		/// </summary>
		public static bool Toggle(Rect position, bool value, string text) => value;
		/// <summary>
		/// The scroll position comes back as given, while Unity moves it as the user scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
		public static void EndScrollView() { }
	}
}
