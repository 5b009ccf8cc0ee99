/*
 * Shows a chat log capped at ten lines, plus an input box for typing messages. Incoming messages
 * arrive through OnChatMessageRecieved, which sends system text and player text to formatting
 * methods that all end in AddText. AddText adds one prefab line, drops the oldest, restarts the
 * hide timer and resets the scrollbar two frames later. ClientUpdate, when called each frame,
 * counts that timer down, toggles All and Team with Tab, and sends on Enter. SetChatMode opens the
 * input, and SendMessage either sends over the network or, when offline, shows the message locally
 * before closing or reopening the input.
 */
using kite;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Steamworks;

public class ChatUI : MonoBehaviour
{
	public GameObject listBoxPrefab;
	private GameObject chatPanel;
	private GameObject titleText;
	private GameObject chatListBox;
	private InputField inputField;
	private GameObject listBoxGrid;
	private GameObject scrollbar;
	private Text target;
	private float timer;
	/// <summary>
	/// Cap on shown lines: once this many exist, AddText removes the oldest before adding, so the
	/// list never grows past ten.
	/// </summary>
	const int maxCount = 10;
	/// <summary>
	/// Spawned line objects in arrival order, with the oldest at index 0, which is always the first
	/// one removed.
	/// </summary>
	private List<GameObject> items = new List<GameObject>();
	/// <summary>
	/// True while the input box is open: ClientUpdate counts down the hide timer only while this is
	/// false, and reads Tab and Enter only while it is true.
	/// </summary>
	internal bool isChatActive;
	/// <summary>
	/// Seconds the panel stays visible after the last added line while input is closed; AddText
	/// resets timer to this.
	/// </summary>
	const float hideInactiveChatTime = 8;

	/// <summary>
	/// Resolves children by fixed names; a missing Background, ChatList, InputField, ListBox/Grid,
	/// Scrollbar or ChatInput/Target makes the chained .gameObject or GetComponent throw, while
	/// Title is optional and titleText may stay null.
	/// </summary>
	protected virtual void OnAwake()
	{
		chatPanel = transform.Find("Background").gameObject;
		chatListBox = chatPanel.transform.Find("ChatList").gameObject;
		inputField = chatPanel.transform.Find("InputField").gameObject.GetComponent<InputField>();
		listBoxGrid = chatListBox.transform.Find("ListBox").transform.Find("Grid").gameObject;
		scrollbar = chatListBox.transform.Find("Scrollbar").gameObject;
		target = chatPanel.transform.Find("ChatInput").Find("Target").GetComponent<Text>();

		var clone = transform.Find("Title");
		if (clone)
		{
			titleText = clone.gameObject;
		}
	}

	void Start()
	{
	}

	protected virtual void OnDestroy()
	{
	}

	internal void OnChatMessageRecieved(PlayerId sender, string text, ChatType type, TeamId team, PlayerId target)
	{
		// System messages skip the chat-enabled and audience checks in AddChatText and are always
		// drawn in green.
		if (type == ChatType.System) 
		{
			AddSystemText(text, Color.green);
		}
		else
		{
			AddChatText(sender, text, type, team, target);
		}
	}

	internal void DisableChat()
	{
		// Hides both the log and the input; AddText and SetChatMode turn the panel back on.
		chatPanel.SetActive(false);
		inputField.gameObject.SetActive(false);
		
		if (titleText != null)
		{
			titleText.SetActive(false);
		}
	}
	
	internal void AddChatText(PlayerId sender, string text, ChatType type, TeamId team, PlayerId target)
	{
		// Every player message is dropped while chat is disabled in MetaGame.
		if (!MetaGameSingleton<MetaGame>.instance.chatEnabled) return;
        // All shows to everyone, Team only when the local player's lobby slot team equals team,
        // and Whisper only when the local player is the target; a Team message for Team2 is
        // ignored by a player seated on Team1.
        if (type == ChatType.All || (type == ChatType.Team && Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].team == team) || (type == ChatType.Whisper && Multiplayer.instance.localPlayerId == target))
        {			
			// Any type other than Team, Whisper included, takes the ChatAll label; teamChat is
			// true only for Team, which makes AddText tint the line.
			string typeName = ((type != ChatType.Team) ? MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatAll") : MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatTeam")) + " ";
            AddText(typeName + " " + Multiplayer.instance.GetPlayerName((int)sender) + ": " + text, type == ChatType.Team);
		}
        else if (type == ChatType.AI)
        {
            // AI lines carry the team label but no sender name.
            string typeName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatTeam");
            AddText(typeName +": " + text, type == ChatType.Team);
        }
        else if (type == ChatType.Ping)
        {
            Color32 color = new Color32();
            // The sender name uses the own-unit colour in four-colour mode and the per-player
            // colour otherwise.
            if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.FourColor)
            {
                color = (Color32)UIColorPalettes.OwnUnitColorFourCMP;
            }
            else
            {
                color = (Color32)UIColorPalettes.GetUnitColorNineCMP(sender);
            }

            // Colour becomes eight lowercase hex digits RRGGBBAA, so (255,128,0,255) yields
            // <color=#ff8000ff>.
            string colorString = "<color=#" + color.r.ToString("x2") + color.g.ToString("x2") + color.b.ToString("x2") + color.a.ToString("x2") + ">"+ Multiplayer.instance.GetPlayerName((int)sender) +"</color>";
            AddText(colorString + " <color=yellow>" + text + "</color>", false);
        }
	}
	
	/// <summary>
	/// Wraps the whole text in one colour tag with the same RRGGBBAA encoding; Color.green converts
	/// to 00ff00ff.
	/// </summary>
	internal void AddSystemText(string text, Color color)
	{
		var colorConversion = (Color32)color;
		text = "<color=#" + colorConversion.r.ToString("x2") + colorConversion.g.ToString("x2") + colorConversion.b.ToString("x2") + colorConversion.a.ToString("x2") + ">" + text + "</color>";
		AddText(text, false);
	}

	/// <summary>
	/// Destroys every line at once, oldest first, leaving items empty so AddText starts counting
	/// from zero.
	/// </summary>
	internal void ResetChat()
	{
		while (items.Count > 0)
		{
			DestroyImmediate(items[0].gameObject);
			items.RemoveAt(0);
		}
	}

	void AddText(string text, bool teamChat = false)
	{
		// Each new line restarts the countdown and shows the panel again, even after DisableChat.
		timer = hideInactiveChatTime;
		chatPanel.SetActive(true);

		GameObject item = null;
		// With ten lines shown, an eleventh destroys items[0] first, so the count stays at
		// maxCount.
		if (items.Count >= maxCount)
		{
			DestroyImmediate(items[0].gameObject);
			items.RemoveAt(0);
		}

		item = Instantiate(listBoxPrefab);
		// SetParent keeps the world transform, which can alter localScale; setting it to one makes
		// the line follow the grid's scale.
		item.transform.SetParent(listBoxGrid.transform);
		item.GetComponent<RectTransform>().localScale = new Vector3(1,1,1);
		item.GetComponent<Text>().text = text;
		if (teamChat)
		{
			item.GetComponent<Text>().color = new Color32(172, 225, 45, 255);
		}
		items.Add(item);

		// The scrollbar reset is deferred so the grid has laid out the new line first.
		StartCoroutine(InitNextFrame());
	}
	
	System.Collections.IEnumerator InitNextFrame()
    {
        // Two yielded frames pass before the scrollbar value is set to 0.
        yield return 0;
        yield return 0;
        scrollbar.GetComponentInChildren<Scrollbar>().value= 0;
    }

	/// <summary>
	/// Non-empty input goes to the network as All or Team when connected, and this method then
	/// shows nothing itself; offline it is shown at once through AddChatText.
	/// </summary>
	internal void SendMessage()
	{
		if ((inputField.text).Length > 0)
		{
			if (Multiplayer.instance.IsConnected)
			{
				if (currentChatType == ChatType.All)
				{
					Multiplayer.instance.SendChatClientMessage(inputField.text, ChatType.All, TeamId.Team1, PlayerId.Invalid);
				}
				else
				{
					Multiplayer.instance.SendChatClientMessage(inputField.text, ChatType.Team, Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].team, PlayerId.Invalid);
				}			
			}
			else
			{
				// The sender is the first slot among the first eight whose state is Local.
				var sender = -1;
				for (int i = 0; i < 8; i++)
				{
					if (Multiplayer.instance.lobbySettings.slots[i].state == LobbySlotState.Local)
					{
						sender = i;
						break;
					}
				}
				AddChatText((PlayerId)sender, inputField.text, currentChatType, Multiplayer.instance.lobbySettings.slots[sender].team, PlayerId.Player1);
			}
		}

		// With GameInput present, the input closes and GameInput is flagged to skip its next
		// update; without it, SetChatMode reopens an empty input in the same mode.
		if (MonoBehaviourSingleton<GameInput>.instance)
		{
			DeactivateinputField();
			MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;	
		}
		else
		{
			SetChatMode(currentChatType);
		}
		
	}

	internal void DeactivateinputField()
	{
		// Clearing this lets ClientUpdate resume the hide countdown.
		isChatActive = false;
		inputField.DeactivateInputField();
		inputField.interactable = false;
		ResetInput();
	}

	private void ResetInput()
	{
		inputField.text = string.Empty;
		// A blank target label is what ClientUpdate takes as input having been reset.
		target.text = string.Empty;
	}

	/// <summary>
	/// Starts as Team; SetChatType writes it and Tab toggles it.
	/// </summary>
	ChatType currentChatType = ChatType.Team;

	internal void SetChatType(ChatType type)
	{
		currentChatType = type;
		// The label shows ChatTeam for Team and ChatAll for any other type, followed by a colon.
		target.text = ((currentChatType != ChatType.Team) ? MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatAll") : MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatTeam")) + ":"; 
	}

	public void SetChatMode()
	{
		// The parameterless overload always opens input in Team mode.
		SetChatMode(ChatType.Team);
	}
	
	/// <summary>
	/// The parameter hides the field of the same name; SetChatType is what writes the field.
	/// </summary>
	public void SetChatMode(ChatType currentChatType)
	{
		// Nothing opens while chat is disabled.
		if (!MetaGameSingleton<MetaGame>.instance.chatEnabled) return;

		SetChatType(currentChatType);
		chatPanel.SetActive(true);
		isChatActive = true;
		inputField.text = string.Empty;
		inputField.gameObject.SetActive(true);
		inputField.interactable = true;
		inputField.ActivateInputField();
		inputField.Select();
	}

	internal void ClientUpdate()
	{
		// A visible chat is hidden as soon as chat becomes disabled.
		if (chatPanel.activeSelf && !MetaGameSingleton<MetaGame>.instance.chatEnabled) DisableChat();
		
		// In the main menu, once focus leaves the input field while the label is set, input and
		// label are cleared; checking the label length stops this repeating every frame.
		if (MonoBehaviourSingleton<MainMenuUI>.instance && MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject != inputField.gameObject && target.text.Length > 0)
		{
			ResetInput();
		}

		if (!isChatActive)
		{
			// The countdown runs only while a GameLogic instance exists, so otherwise the panel
			// stays up.
			if (timer > 0 && MonoBehaviourSingleton<GameLogic>.instance)
			{
				timer -= Time.deltaTime;
				if (timer <= 0)
				{
					chatPanel.SetActive(false);
					// Clamping to zero stops the countdown until AddText sets it again.
					timer = 0;
				}
			}
		}
		else
		{
			// Swap chat selection
			if (Input.GetKeyDown(KeyCode.Tab) && MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == inputField.gameObject)
			{
				// Tab toggles only while the input field holds focus.
				if (currentChatType == ChatType.All)
				{
					SetChatType(ChatType.Team);
				}
				else
				{
					SetChatType(ChatType.All);
				}
			}
			// Enter also fires on empty input, where SendMessage only closes or reopens the input.
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				SendMessage();
			}
		}
    }
}
