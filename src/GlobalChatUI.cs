/*
 * Runs the global chat panel: a scrolling message list capped at maxCount entries, a user list,
 * and an input field that sends through GlobalChat. Start subscribes to the GlobalChat message and
 * user-list events, and OnDisable unsubscribes from them. SetActive fades the panel in or out.
 * ClientUpdate is called by external code each frame; it shows the waiting animation and sends on
 * Enter. The message and user rows are instances of listBoxPrefab, tracked in items and
 * userGameObjects.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class GlobalChatUI : MonoBehaviourSingleton<GlobalChatUI>
{
    /// <summary>
    /// Above this many lines, AddText removes the oldest line before adding a new one.
    /// </summary>
    const int maxCount = 100;

    public GameObject listBoxPrefab;

    internal bool isChatActive = false;

    GameObject chatPanel;
    GameObject titleText;
    GameObject listBoxGrid;
    GameObject scrollbar;
    GameObject userListBoxGrid;

    InputField inputField;
    Text target;

    GameObject anim;

    /// <summary>
    /// Tracks the fade state set by SetActive; isChatActive instead tracks whether the input field
    /// is in use.
    /// </summary>
    bool isActive = false;

    List<GameObject> items = new List<GameObject>();
    List<GameObject> userGameObjects = new List<GameObject>();

    protected override void OnAwake()
    {
        // All child paths are looked up by name, so renaming any of these objects in the prefab
        // causes an exception here.
        chatPanel = transform.Find("Background").gameObject;

        var titleTransf = transform.Find("Title");
        if (titleTransf)
        {
            titleText = titleTransf.gameObject;
        }

        var chat = chatPanel.transform.Find("ChatList").gameObject;
        // Both lists are switched on here, whatever their state in the prefab.
        chat.SetActive(true);
        listBoxGrid = chat.transform.Find("ListBox").transform.Find("Grid").gameObject;
        scrollbar = chat.transform.Find("Scrollbar").gameObject;

        var users = chatPanel.transform.Find("UserList").gameObject;
        users.SetActive(true);
        userListBoxGrid = users.transform.Find("ListBox").transform.Find("Grid").gameObject;

        target = chatPanel.transform.Find("ChatInput").Find("Target").GetComponent<Text>();
        inputField = chatPanel.transform.Find("InputField").gameObject.GetComponent<InputField>();

        anim = transform.Find("Anim").gameObject;
    }

    internal void Start()
    {
        GlobalChat.instance.globalChatMessage += OnGlobalMessageRecieved;
        GlobalChat.instance.globalChatUpdateUsers += OnUserListUpdated;
    }

    private void OnDisable()
    {
        GlobalChat.instance.globalChatMessage -= OnGlobalMessageRecieved;
        GlobalChat.instance.globalChatUpdateUsers -= OnUserListUpdated;
    }

    internal void SetActive(bool state)
    {
        if (!MetaGameSingleton<MetaGame>.instance.chatEnabled)
        {
            return;
        }

        // Repeated calls with the same state do nothing, so a fade animation is not restarted.
        if (isActive == state)
        {
            return;
        }

        isActive = state;

        if (state)
        {
            // The user rows are destroyed when the panel opens, so the list stays empty until the
            // next OnUserListUpdated.
            ResetUserList();

            GetComponent<Animator>().Play("FadeIn");
        }
        else
        {
            GetComponent<Animator>().Play("FadeOut");

            DeactivateinputField();
        }
    }

    internal void OnGlobalMessageRecieved(string text)
    {
        // Unity's overloaded equality reports a destroyed component as null, so events arriving
        // after the panel is destroyed are ignored.
        if (this == null)
        {
            return;
        }

        AddText(text);
    }

    internal void OnUserListUpdated(List<string> users)
    {
        if (this == null)
        {
            return;
        }

        GameObject item = null;

        // Rows are only added, never destroyed, here; the pool grows to the largest list seen, and
        // surplus rows are hidden below.
        if (userGameObjects.Count < users.Count)
        {
            for (int i = userGameObjects.Count, count = users.Count; i < count; i++)
            {
                item = GameObject.Instantiate<GameObject>(listBoxPrefab);
                item.transform.SetParent(userListBoxGrid.transform);
                item.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);

                userGameObjects.Add(item);
            }
        }

        for (int i = 0, count = userGameObjects.Count; i < count; i++)
        {
            if (i >= users.Count)
            {
                userGameObjects[i].gameObject.SetActive(false);
            }
            else
            {
                var userName = users[i];

                // The leading prefix is stripped; names with nickPrefix turn white, names with
                // nickAwayPrefix turn gray, and any other name keeps the colour its row had
                // before.
                if (userName.StartsWith(IRCClient.nickPrefix))
                {
                    userName = userName.Remove(0, IRCClient.nickPrefix.Length);
                    userGameObjects[i].GetComponent<Text>().color = Color.white;
                }
                else if (userName.StartsWith(IRCClient.nickAwayPrefix))
                {
                    userName = userName.Remove(0, IRCClient.nickAwayPrefix.Length);
                    userGameObjects[i].GetComponent<Text>().color = Color.gray;
                }

                userGameObjects[i].GetComponent<Text>().text = userName;
                userGameObjects[i].gameObject.SetActive(true);
            }
        }
    }

    internal void DisableChat()
    {
        chatPanel.SetActive(false);
        inputField.gameObject.SetActive(false);

        if (titleText)
        {
            titleText.SetActive(false);
        }
    }

    internal void AddSystemText(string text, Color color)
    {
        // Builds a rich text colour tag from the RGBA bytes; for example, opaque red (1, 0, 0, 1)
        // becomes bytes 255, 0, 0, 255 and the tag "<color=#ff0000ff>".
        Color32 c = color;
        text = "<color=#" + c.r.ToString("x2") + c.g.ToString("x2") + c.b.ToString("x2") + c.a.ToString("x2") + ">" + text + "</color>";

        AddText(text);
    }

    internal void AddPrivateChat(string text)
    {
        AddText(text);
    }

    internal void ResetChat()
    {
        // When global chat is disabled, the existing lines are kept.
        if (!GlobalChat.instance.isGlobalChatEnabled)
        {
            return;
        }

        while (items.Count > 0)
        {
            DestroyImmediate(items[0].gameObject);
            items.RemoveAt(0);
        }
    }

    internal void ResetUserList()
    {
        while (userGameObjects.Count > 0)
        {
            DestroyImmediate(userGameObjects[0].gameObject);
            userGameObjects.RemoveAt(0);
        }
    }

    void AddText(string text, bool teamChat = false)
    {
        GameObject item = null;

        // At the cap, the oldest line is removed first, so the list never exceeds maxCount.
        if (items.Count >= maxCount)
        {
            DestroyImmediate(items[0].gameObject);
            items.RemoveAt(0);
        }

        item = GameObject.Instantiate<GameObject>(listBoxPrefab);
        item.transform.SetParent(listBoxGrid.transform);
        item.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);

        item.GetComponent<Text>().text = text;

        // Team lines get a fixed green colour; other lines keep the prefab's colour.
        if (teamChat)
        {
            item.GetComponent<Text>().color = new Color32(172, 225, 45, 255);
        }

        items.Add(item);

        StartCoroutine(InitNextFrame());
    }

    /// <summary>
    /// Waits two frames before setting the scrollbar value to 0, so the reset applies after the new
    /// line has been laid out.
    /// </summary>
    IEnumerator InitNextFrame()
    {
        yield return 0;
        yield return 0;
        scrollbar.GetComponentInChildren<Scrollbar>().value = 0;
    }

    internal void SendMessage()
    {
        // Empty input is not sent, but SetChatMode still clears and refocuses the field.
        if (inputField.text.Length > 0)
        {
            GlobalChat.instance.SendGlobalChat(inputField.text);
        }

        SetChatMode();
    }

    internal void DeactivateinputField()
    {
        isChatActive = false;
        inputField.DeactivateInputField();
        inputField.interactable = false;
        ResetInput();
    }

    private void ResetInput()
    {
        inputField.text = string.Empty;
        target.text = string.Empty;
    }

    public void SetChatMode()
    {
        if (!MetaGameSingleton<MetaGame>.instance.chatEnabled)
        {
            return;
        }

        // Shows the panel again even if DisableChat hid it, then gives the input field focus.
        chatPanel.SetActive(true);

        isChatActive = true;
        inputField.text = string.Empty;
        inputField.interactable = true;
        inputField.ActivateInputField();
        inputField.Select();
    }

    internal void ClientUpdate()
    {
        if (!GlobalChat.instance.isGlobalChatEnabled || !isActive)
        {
            return;
        }

        // Hides the panel as soon as chat is turned off in MetaGame.
        if (chatPanel.activeSelf && !MetaGameSingleton<MetaGame>.instance.chatEnabled)
        {
            DisableChat();
        }

        // In the main menu, when focus leaves the input field, any text in it and in the target
        // label is cleared.
        if (MonoBehaviourSingleton<MainMenuUI>.instance && MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject != inputField.gameObject && target.text.Length > 0)
        {
            ResetInput();
        }

        // The waiting animation shows while chat is not connected or no user rows exist.
        bool e = (!GlobalChat.instance.IsGlobalChatConnected() || userGameObjects.Count == 0);
        if (anim.activeSelf != e)
        {
            anim.SetActive(e);
        }

        // Enter sends whatever is in the field, even when the field does not have focus.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            SendMessage();
        }
    }
}
