// Stand-in for the Unity engine: UnityEngine.UI.Text keeps its text and settings, and TextGenerator lays
// the text out with fixed stand-in metrics (every character half the font size wide, lines one font size
// apart), since no font is rasterised here.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct UICharInfo
	{
		public Vector2 cursorPos;
		public float charWidth;
	}

	public class TextGenerator
	{
		readonly List<UICharInfo> characterList = new List<UICharInfo>();

		public IList<UICharInfo> characters { get { return characterList; } }

		internal void Populate(string text, int fontSize, float lineSpacing)
		{
			characterList.Clear();
			float x = 0f, y = 0f, width = fontSize * 0.5f;
			foreach (var c in text ?? string.Empty)
			{
				characterList.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = c == '\n' ? 0f : width });
				if (c == '\n')
				{
					x = 0f;
					y -= fontSize * lineSpacing;
				}
				else
					x += width;
			}
			// Unity ends the list with the position after the last character.
			characterList.Add(new UICharInfo { cursorPos = new Vector2(x, y) });
		}
	}
}

namespace UnityEngine.UI
{
	public class Text : MaskableGraphic
	{
		[SerializeField] string m_Text = string.Empty;
		public int fontSize = 14;
		public float lineSpacing = 1f;

		readonly TextGenerator generator = new TextGenerator();

		public virtual string text
		{
			get { return m_Text; }
			set
			{
				if (m_Text == value)
					return;
				m_Text = value ?? string.Empty;
				SetVerticesDirty();
			}
		}

		public TextGenerator cachedTextGenerator
		{
			get
			{
				generator.Populate(m_Text, fontSize, lineSpacing);
				return generator;
			}
		}

		public float pixelsPerUnit
		{
			get
			{
				var c = canvas;
				return c != null ? c.scaleFactor : 1f;
			}
		}
	}
}
