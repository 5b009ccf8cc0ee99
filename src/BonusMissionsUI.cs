/*
 * Shows a bonus-mission picker that lists every entry of GameParams.bonusMissions, shows the
 * chosen mission's minimap and localized texts, and launches it. Init resets shared UI state,
 * starts the background video, rebuilds the list and, two frames later, resets the scroll position
 * and may reselect the first item for controller mode. OnSelect turns a list index into the
 * current mission, and ClientUpdate refreshes the map, highlight and texts on each call and
 * handles Escape. StartGame applies the mission's bonus skill tree, sets mission and campaign, and
 * starts loading, while Back returns to the main menu and fades the video out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary> The class handles the logic for the bonus missions UI.  </summary>
public class BonusMissionsUI : MonoBehaviourSingleton<BonusMissionsUI>
{
    public GameObject startGameButton;
    public GameObject startGameButtonController;

    public GameObject back;
    public GameObject backContoller;
    public GameObject selectButtonController;

    public Text listBoxTitle;
    public Text topbarText;

    public GameObject listBoxGrid;
    public GameObject listBoxPrefab;

    public GameObject listBox;

    public Image map;
    /// <summary>
    /// Background video started by PlayVideo; StopRunningVideo fades it out and does nothing while
    /// it is still unset.
    /// </summary>
    private RectTransform currentMovie;

    /// <summary>
    /// Instantiated list entries, in the order of GameParams.bonusMissions, destroyed and rebuilt
    /// by GenerateListBoxItemsForMapSelect.
    /// </summary>
    List<GameObject> items = new List<GameObject>();

    /// <summary>
    /// Name of the mission whose minimap sprite is loaded, so Resources.Load runs only when the
    /// selection changes.
    /// </summary>
    private string currentMinimapIconsName;
    private Missions currentMission;

    public Text subTitle;
    public Text desc;

    public Text gameName;
    public Text gameDesc;

    /// <summary> Init the bonus missions </summary>
    public void Init(bool withoutFade = false)
    {
        // Bonus missions always run with the base-game campaign pack.
        MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.BaseGame;

        MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
        // While this flag is set, OnSelect returns at once, so selection events raised while the
        // panel opens do not change the mission.
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;

        if (withoutFade)
        {
            GetComponent<Animator>().Play("CampaignSetActive");
        }
        else
        {
            GetComponent<Animator>().Play("FadeIn");
        }

        // The background video is the main menu's backgroundGerman object, which keeps playing
        // under this panel.
        PlayVideo(MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.backgroundGerman.GetComponent<RectTransform>(), withoutFade);

        selectButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        // Reset here and again two frames later in InitNextFrame, after the new list items exist.
        listBox.GetComponentInChildren<Scrollbar>().value = 1;

        topbarText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("BonusMissions");
        gameName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Bonus_GameMode_Title");
        gameDesc.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Bonus_GameMode_Desc");

        // Cleared so the first UpdateSelectMap always loads a sprite, even for the mission shown
        // last time.
        currentMinimapIconsName = string.Empty;

        GenerateListBoxItemsForMapSelect();

        UpdateControllerState();

        StartCoroutine(InitNextFrame());  // Select the map on the second frame with the listbox

    }

    private void UpdateListBox()
    {
        // Only in controller mode with nothing selected: the first item is toggled off and on,
        // then selected, so navigation has a starting point.
        if(MonoBehaviourSingleton<Controller>.instance.isControllerMode && MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == null && items.Count > 0 && items[0].activeSelf)
        {
            items[0].SetActive(false);
            items[0].SetActive(true);
            items[0].GetComponent<Toggle>().Select();
        }
    }

    private IEnumerator InitNextFrame()
    {
        // Each yield waits one frame, so the code below runs on the second frame after Init.
        yield return 0;
        yield return 0;
        listBox.GetComponentInChildren<Scrollbar>().value = 1;
        UpdateListBox();
    }

    public void SelectMap()
    {
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();

        selectButtonController.SetActive(false);
    }

    public void Select()
    {
    }

    public void StartGame()
    {
        // Clicks are ignored while the start button is not interactable.
        if (!startGameButton.GetComponent<MenuButton>().interactable)
            return;
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();

        // The profile's skills are replaced with every skill of this mission's bonus skill tree.
        var skills = SkillSystemPrototype.instance.GetBonusMissionSkillTree(currentMission).GetAllSkills();

        MetaGameSingleton<PlayerProfile>.instance.SetSkills(skills);

        MetaGameSingleton<MetaGame>.instance.currentMission = currentMission;
        var currentCampaginRes = MetaGame.GetMissionCampaign(currentMission);
        // A mission with no campaign (null result) is loaded as Allied.
        MetaGameSingleton<MetaGame>.instance.currentCampagin = currentCampaginRes == null ? Campaign.Allied : currentCampaginRes.Value;
        MetaGameSingleton<MetaGame>.instance.StartLoading();
    }

    internal void OnSelect(int index)
    {
        if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
            return;
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;

        // The index equals the mission's enum value, because CreateListBoxItem receives
        // (int)mission as its index.
        currentMission = (Missions)index;
        UpdateSelectMap();
    }

    public void Back()
    {
        MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
        GetComponent<Animator>().Play("FadeOut");
        StopRunningVideo();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        // An open message box is detached from its parent when leaving the panel.
        if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
        {
            MonoBehaviourSingleton<MessageBoxUI>.instance.parent = null;
        }
    }

    public void PlayVideo(RectTransform rect, bool withoutFade)
    {
        currentMovie = rect;
        var player = rect.gameObject.GetComponent<VideoPlayer>();
        player.isLooping = true;
        player.Play();
        if (withoutFade) {
            rect.transform.GetComponent<Animator>().Play("GeneralSetActive");
        }
        else {
            rect.transform.GetComponent<Animator>().Play("FadeIn");
        }
    }

    public void StopRunningVideo()
    {        
        // Unity's object test: false while unset or after the object is destroyed.
        if (currentMovie)
            currentMovie.transform.GetComponent<Animator>().Play("FadeOut");
    }

    private string GetMissionTitle(Missions m)
    {
        // The key is the enum name plus "_Title"; UpdateSelectMap uses "_InGameTitle" and "_Desc"
        // the same way.
        return MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(m + "_Title");
    }

    /// <summary> Fill the mission listbox.  </summary>
    void GenerateListBoxItemsForMapSelect()
    {
        listBoxTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Maps");

        // Old entries are destroyed before rebuilding, so calling Init again does not duplicate
        // the list.
        for (int i = 0, c = items.Count; i < c; i++)
            Destroy(items[i]);
        items.Clear();

        for (int i = 0, c = GameParams.bonusMissions.Length; i < c; i++)
            CreateListBoxItem((int)GameParams.bonusMissions[i], GetMissionTitle(GameParams.bonusMissions[i]).ToUpper());

        // Requires at least one bonus mission; the first entry becomes both the selection and the
        // current mission.
        items[0].GetComponent<Toggle>().Select();
        currentMission = (Missions)items[0].GetComponent<LoadListItem>().index;
    }

    /// <summary>
    /// Previously created toggle, so each new toggle is linked to it through
    /// MenuButtonUI.SetNavigation.
    /// </summary>
    private Toggle lastCreated;

    /// <summary> Creates a single item in the missions listbox. </summary>
    void CreateListBoxItem(int index, string text)
    {
        var item = Instantiate(listBoxPrefab);
        item.transform.SetParent(listBoxGrid.transform);
        // Scale is reset to 1 after parenting under the grid.
        item.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
        item.GetComponent<LoadListItem>().Init(index, text, gameObject);
        items.Add(item);

        var toggle = item.GetComponent<Toggle>();
        MenuButtonUI.SetNavigation(lastCreated, toggle);
        lastCreated = toggle;

        // The child named "Text" shows the upper-cased title in white.
        var text2 = item.transform.Find("Text").GetComponent<Text>();
        text2.text = text;
        text2.color = Color.white;
    }

    private void UpdateSelectMap()
    {
        map.gameObject.SetActive(true);

        string name = currentMission.ToString();
        // For example, reselecting the same mission skips the reload, while switching missions
        // loads "UI/Minimaps/" plus the new mission's name.
        if (currentMinimapIconsName != name)
        {
            currentMinimapIconsName = name;

            map.sprite = Resources.Load<Sprite>("UI/Minimaps/" + name);
        }

        foreach (var item in items)
        {
            // Inactive entries are neither updated nor highlighted.
            if (!item.activeSelf)
                continue;
            item.GetComponent<LoadListItem>().ClientUpdate();
            // Only the entry whose index matches currentMission shows its "Selected" child.
            item.gameObject.transform.Find("Selected").gameObject.SetActive(item.GetComponent<LoadListItem>().index == (int)currentMission);
        }

        subTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(currentMission + "_InGameTitle");
        desc.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(currentMission + "_Desc");
    }

    internal void UpdateControllerState()
    {
        MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
        UpdateButtonts();
    }

    /// <summary> Hide or show buttons </summary>
    void UpdateButtonts()
    {
        // In controller mode the mouse buttons are hidden and their controller variants shown;
        // otherwise the reverse.
        startGameButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);        
        startGameButton.GetComponent<MenuButton>().SetNormal();
        startGameButton.GetComponent<MenuButton>().SetInteractable(true);
        startGameButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);   

        back.gameObject.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        backContoller.gameObject.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        selectButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
    }

    internal void ClientUpdate()
    {
        // While a message box is open, Escape and the map refresh are both suspended.
        if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
            return;

        if (Input.GetKeyDown(KeyCode.Escape))
            Back();

        // Runs on every call; the sprite cache keeps this cheap when the mission is unchanged.
        UpdateSelectMap();
    }
}
