/*
 * Drives the upsell panel for one campaign pack. Init stores the pack, loads its background and
 * text by name, fades in and makes the panel CommonUI's current panel, so CommonUI calls
 * ClientUpdate each frame. ClientUpdate handles back and buy input, rechecks addon availability
 * every five seconds, and closes the panel once the pack is playable.
 */
using UnityEngine;
using UnityEngine.UI;


public class SelectDLC : MonoBehaviourSingleton<SelectDLC>
{
	public Panel panel;
	internal bool isActive;
	/// <summary>
	/// Seconds since the last availability check.
	/// </summary>
	float addonsLastChecked = 0;

	[System.Serializable]
	public struct Panel
	{
		public GameObject panel;

		public Image 	background;
		public Button	backButton;
		public Button 	buyButton;
		public Button 	backButtonController;
		public Button 	buyButtonController;
		public Text 	text;
	}
	
    CampaignPack campaignPack;

	public void Init(CampaignPack campaignPack)
	{
        this.campaignPack = campaignPack;
		// CommonUI skips its next update, so this panel's ClientUpdate first runs a frame later.
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
		panel.backButton.Select();
		transform.GetComponent<Animator>().Play("FadeIn");
		SetActive(true);
        // Paths and keys come from the pack's enum name, so Addon1 loads
        // UI/MainMenuUI/DLC/Addon1Background and text key Addon1UpsellText.
        panel.background.sprite = Resources.Load<Sprite> ("UI/MainMenuUI/DLC/" + campaignPack.ToString() + "Background");
        panel.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(campaignPack.ToString() + "UpsellText");
		var buyStr = "Buy";
		buyStr = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(buyStr);
		panel.buyButton.		GetComponentInChildren<Text>().text = buyStr;
		panel.buyButtonController.	GetComponentInChildren<Text>().text = buyStr;
	}

	/// <summary>
	/// Taking or releasing CommonUI.currentPanel is what starts and stops ClientUpdate calls;
	/// closing also plays FadeOut.
	/// </summary>
	internal void SetActive(bool state)
	{
		isActive = state;
		
		if (isActive)
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = panel.panel;
		}
		else
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			transform.GetComponent<Animator>().Play("FadeOut");
		}
	}

	public void Buy()
	{
		// Each known pack opens its own store page; for any other pack no page opens, and
		// availability is refreshed afterwards in every case.
		try
		{
            switch (campaignPack)
			{
                case CampaignPack.Addon1: Application.OpenURL("steam://url/StoreAppPage/606080"); break;
                case CampaignPack.Addon2: Application.OpenURL("steam://url/StoreAppPage/873871"); break;
                case CampaignPack.Addon3: Application.OpenURL("steam://url/StoreAppPage/813390"); break;
                case CampaignPack.Addon4: Application.OpenURL("steam://url/StoreAppPage/873870"); break;
				default: throw new System.Exception("No such campaignpack defined");
			}
		}
		catch
		{
			
		}
		MetaGameSingleton<PlayerProfile>.instance.UpdateAddonAvailability();
	}

	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
	}
	
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		
		// Back sets the skip flag, so after Escape the controller checks below are skipped in the
		// same call.
		if (!MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent && MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
		{
			Back();
		}
		if (!MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent && MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button0Up())
		{
			Buy();
		}
		addonsLastChecked += Time.deltaTime;
		// Availability is polled at most once every five seconds rather than every frame.
		if (addonsLastChecked > 5)
		{
			addonsLastChecked = 0;
			MetaGameSingleton<PlayerProfile>.instance.UpdateAddonAvailability();
		}

		// A playable pack closes the panel and returns to the main submenu.
		if (MetaGameSingleton<PlayerProfile>.instance.GetAddonState((int)campaignPack) == PlayerProfile.AddonVisibilityState.Playable)
		{
			SetActive(false);
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
		}
	}
}
