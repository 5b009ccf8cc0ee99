/*
 * Gathers shared UI services on one singleton: localization refresh for non-empty texts under it,
 * a click sound limited to one per frame, inline sprite icons in text, mission-start analytics and
 * the per-frame UI driver. Update clears the click guard and reports focus changes through
 * selectedObjectChanged. It then honours skipNextUpdateBecauseOfUIEvent by returning early;
 * otherwise it updates the controller, cursor lock and message box focus, and finally calls
 * ClientUpdate on currentPanel by message. Panels such as SelectDLC set currentPanel and the skip
 * flag to take part in this loop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SonyPS4;
using Rewired;
using UnityEngine.Analytics;
using System;

public class CommonUI : MetaGameSingleton<CommonUI>
{
	public Sprite[] icons;
	public Sprite[] iconsXbox;

	/// <summary>
	/// Side length in pixels of each icon Image that SliceTexts creates.
	/// </summary>
	const int sliceImageSize = 46;

	public AudioSource audioSource;

	public AudioClip buttonClick;

	private GameObject oldSelectedObject;

	internal GameObject currentPanel;
	internal EventSystem eventSystem;

	internal bool skipNextUpdateBecauseOfUIEvent;
	internal bool clickSoundDisabledUntilNextFrame;

	/// <summary>
	/// Statics outlive a scene reload; when set, Start calls MetaGame's reload hook once and clears
	/// the flag.
	/// </summary>
	internal static bool afterReloadFontsAndMetaGame;
	internal static bool fromMetaGameStart;

	private void Start ()
	{
		if (afterReloadFontsAndMetaGame)
		{
            MetaGameSingleton<MetaGame>.instance.OnAfterReloadFontsAndMetaGame();
			afterReloadFontsAndMetaGame = false;
		}

		// Needs a GameObject named EventSystem; Update reads eventSystem every frame.
		eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();
		// Includes inactive Texts and stores each authored string as its localization key; texts
		// that start empty are skipped.
		Text[] allTexts = gameObject.GetComponentsInChildren<Text>(true);
		for (int i = 0, count = allTexts.Length; i < count; i++)
		{
			if (!string.IsNullOrEmpty(allTexts[i].text))
			{
				locTexts.Add(new LocalizationText(allTexts[i], allTexts[i].text));
			}
		}
		// Click sounds keep playing while the AudioListener is paused.
		audioSource.ignoreListenerPause = true;
		UpdateLanguage();
	}

	private List<LocalizationText> locTexts = new List<LocalizationText>();

	/// <summary>
	/// Keys are stored apart from the displayed text, so this can run again after a language switch
	/// and still look up the authored keys.
	/// </summary>
	internal void UpdateLanguage()
	{
		for (int i = 0, count = locTexts.Count; i < count; i++)
		{
			locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(locTexts[i].originalText);
		}
	}

	internal class LocalizationText
	{
		internal Text text;
		internal string originalText;

		internal LocalizationText(Text text, string originalText)
		{
			this.text= text;
			this.originalText = originalText;
		}
	}

	public void PlayClickSound()
	{
		// At most one click plays per frame; Update clears the guard each frame.
		if (clickSoundDisabledUntilNextFrame) return;
		clickSoundDisabledUntilNextFrame = true;
		audioSource.PlayOneShot(buttonClick, 0.1f);
	}

	internal class SpriteGlyph
	{
		internal int pos;
		internal int type;
	}

	/// <summary>
	/// Turns each &lt;sprite=N&gt; tag into spaces and lays an Image of iconsXbox[N] over them,
	/// first destroying old Icon children so repeated calls do not stack images. For
	/// &lt;sprite=3&gt; (ten characters), the first loop makes ten non-breaking spaces and the
	/// second removes two, leaving eight; a two-digit index adds one to both counts, also leaving
	/// eight.
	/// </summary>
	internal void SliceTexts(Text text)
	{
		//Destroy icons
		var icons = text.gameObject.gameObject.GetComponentsInChildren<Image>();
		foreach (Image i in icons)
		{
			if (i.name  == "Icon")
			{
				Destroy(i.gameObject);
			}
		}

		var str = text.text;
		//Check each char to find icon string
		List<SpriteGlyph> glyphs = new List<SpriteGlyph>();
		while (true)
		{
			int start = str.IndexOf("<sprite=");
			if (start == -1)
				break;
			
			var g = new SpriteGlyph();
			glyphs.Add(g);
			g.pos = start;
			int stringStart	= str.IndexOf("=", start)+1;
			int stringEnd	= str.IndexOf(">", start);
			var numStr = str.Substring(stringStart, stringEnd - stringStart);
			// A failed parse leaves type at 0.
			Int32.TryParse(numStr, out g.type);
			
			//Replace 10 char fullSpiteName with &nbsp
			for (int i = start; i < start + 10 + (g.type <= 9 ? 0 : 1); i++)
			{
				str = str.Remove(i, 1);
				str = str.Insert(i, "\xA0");
			}
			
			//Remove &nbsp
			for (int i = start; i < start + 2 + (g.type <= 9 ? 0 : 1) ; i++)
			{
				str = str.Remove(i, 1);
			}
		}
		
		text.text = str;

		// Forces layout so cachedTextGenerator holds positions for the new string before
		// GetCharPos reads them.
		Canvas.ForceUpdateCanvases();
		for (int i = 0, count = glyphs.Count; i < count; i++)
		{
			var item = new GameObject();
			item.name = "Icon";
			item.transform.parent = text.gameObject.transform;

			var temp = item.gameObject.AddComponent<RectTransform>();
			temp.sizeDelta = new Vector2(sliceImageSize, sliceImageSize);
			temp.SetParent (item.GetComponent<RectTransform>());
			temp.localScale = new Vector3(1,1,1);

			var sprite = item.gameObject.AddComponent<Image>();
			sprite.raycastTarget = false;
			sprite.sprite = iconsXbox[glyphs[i].type];
			// Index pos + 4 is the fifth of the eight spaces left in place of the tag.
			var pos = GetCharPos (glyphs[i].pos + 4, text);
			temp.position = pos;
		}
	}

	
	/// <summary>
	/// Divides the character's cursor position by pixelsPerUnit, maps it to world space, then
	/// lowers it by ten times the in-game canvas scale factor.
	/// </summary>
	private Vector2 GetCharPos(int id, Text text)
	{
		float canvasScale = MetaGameSingleton<InGameUI>.instance.canvas.scaleFactor;
		var vec = new Vector2(text.cachedTextGenerator.characters[id].cursorPos.x / text.pixelsPerUnit, 
			text.cachedTextGenerator.characters[id].cursorPos.y / text.pixelsPerUnit);
		
		var pos = text.transform.TransformPoint(vec);
		pos.y = pos.y - 10 * canvasScale;
		return pos;
	}

	static Action<GameObject> dog;

	/// <summary>
	/// A no-op default lets Update invoke it without a null check.
	/// </summary>
	internal Action<GameObject> selectedObjectChanged = (GameObject a) => { return;};

	/// <summary>
	/// A challenge is reported as Challenge even when easy mode is selected for the mission.
	/// </summary>
	internal void ReportStartGame()
	{
		string gamemode = "Normal";

		if (MetaGameSingleton<MetaGame>.instance.currentChallenge != Challenge.None)
		{
			gamemode = "Challenge";
		}
		else if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected)
		{
			gamemode = "EasyMode";
		}

		Analytics.CustomEvent(AnalyticsType.MissionStarted.ToString(), new Dictionary<string, object>{
				{AnalyticsSubType.Scene.ToString(), MetaGameSingleton<MetaGame>.instance.currentMission.ToString()},
				{AnalyticsSubType.General.ToString(), MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral().ToString()},
				{AnalyticsSubType.GameMode.ToString(), gamemode}});
    }

    /// <summary>
    /// Rounds up to whole gigabytes at 1024 MB each: 1500 gives 1.46, which becomes 2GB, and 0
    /// gives 0GB.
    /// </summary>
    internal static string MBtoGB(int mb)
    {
        float gb = mb / 1024.0f;
        gb = Mathf.Ceil(gb);
        string str = gb.ToString() + "GB";
        return str;
    }
	
	void Update()
	{
		// Cleared first so PlayClickSound allows one sound again this frame.
		clickSoundDisabledUntilNextFrame = false;

		// Focus changes are reported before the skip check, so skipped frames still report them.
		if (eventSystem.currentSelectedGameObject != oldSelectedObject)
		{
			selectedObjectChanged(eventSystem.currentSelectedGameObject);
			oldSelectedObject = eventSystem.currentSelectedGameObject;
		}

		// The flag is cleared here, so exactly one frame skips controller, cursor, message box and
		// panel updates.
		if (skipNextUpdateBecauseOfUIEvent)
		{
			skipNextUpdateBecauseOfUIEvent = false;
			return;
		}

		MonoBehaviourSingleton<Controller>.instance.ClientUpdate();

		// The cursor is confined only during gameplay with no loading screen present.
		if (MetaGameSingleton<MetaGame>.instance && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay && !MonoBehaviourSingleton<LoadingUI>.instance)
		{
			Cursor.lockState = CursorLockMode.Confined;
		}
		else
		{
			Cursor.lockState = CursorLockMode.None;
		}

        // An open message box claims the panel if none is set, and pulls focus back when anything
        // besides its input field is selected.
        if (MonoBehaviourSingleton<MessageBoxUI>.instance && MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
        {
            if (!currentPanel)
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetCurrentPanel();
            }
            if (eventSystem.currentSelectedGameObject && eventSystem.currentSelectedGameObject != MonoBehaviourSingleton<MessageBoxUI>.instance.panel.inputField.gameObject)
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject();
            }
        }

        if (currentPanel != null)
        {
			// SendMessage calls ClientUpdate by name on every component of that GameObject that
			// has it, non-public ones included.
			currentPanel.SendMessage("ClientUpdate");
		}
	}
}
