/*
 * Wraps the Steam layer: it reads the player's persona name and app ID at start, reports the game
 * language, logs the overlay opening and closing, and checks the IP country against a restriction
 * list. It also handles a user signing out and back in: sign-out pauses a running game, records
 * the user id and shows a yes/no dialog that keeps being reopened while that id is pending. A
 * different user signing in quits to the title screen, while the same user clears the dialog and
 * resumes the game if this class paused it. Without Steam, the name, language and region checks
 * fall back to local defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;

public class Platform : MetaGameSingleton<Platform>
{
	/// <summary>
	/// Kept in a field so the Steam callback registration stays referenced for as long as this
	/// component lives.
	/// </summary>
	protected Callback<GameOverlayActivated_t> gameOverlayActivated;

	private bool didPauseGameWhenUserSignedOut;
	private string[] restrictedCountries = {"CN"}; //Country codes https://partner.steamgames.com/doc/store/pricing/europe

	/// <summary>
	/// -1 means no signed-out user is pending.
	/// </summary>
	private int signedOutUserId = -1;


	private void OnGameOverlayActivated(GameOverlayActivated_t callback)
	{
		// m_bActive is nonzero while the overlay is shown.
		if (callback.m_bActive != 0)
		{
			Debug.Log("Steam Overlay has been activated");
		}
		else
		{
			Debug.Log("Steam Overlay has been closed");
		}
	}

	protected override void OnAwake()
	{
	}

	public override void DestroyImmediate()
	{
		base.DestroyImmediate();
	}

	// Use this for initialization
	void Start()
	{
        // The callback runs before GetPlayerNameAsync returns, so PlayerName is set before Start
        // continues.
        GetPlayerNameAsync(SetPlayerName);

		if (SteamManager.Initialized)
		{
			SteamAppID = SteamUtils.GetAppID();
		}
	}

	void SetPlayerName(string name)
	{
		PlayerName = name;
		PlayerNameInitialized = true;
		Debug.Log("Platform: PlayerName: " + PlayerName);
	}

	public void GetPlayerNameAsync(PlayerNameDelegate callback)
	{
		// Falls back to the operating-system user name, then to "Unknown" if that is empty; when
		// Steam is initialized, its persona name replaces both.
		string playerName = System.Environment.UserName;
		if (string.IsNullOrEmpty(playerName))
			playerName = "Unknown";

		bool result = false;

		if (SteamManager.Initialized)
		{
			playerName = SteamFriends.GetPersonaName();
        }
        else
        {
            Debug.LogError("GetPlayerNameAsync failed: SteamManager.Initialized == false");
        }
		
		if (result == false)
			callback(playerName);
	}

	private void OnEnable()
	{
		if (!SteamManager.Initialized)
		{
			return;
		}

		// Registers the overlay callback only when Steam is initialized, and each enable creates a
		// new registration.
		gameOverlayActivated = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
	}

	void Update()
	{
		// While a signed-out user is pending, the dialog is reopened one frame later whenever no
		// message box is showing, for example after another box has closed.
		if (signedOutUserId != -1)
		{
			if (MonoBehaviourSingleton<MessageBoxUI>.instance && !MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
				StartCoroutine(ShowCurrentUserSignedOutDialogNextFame());
		}
	}

    internal static string GetLanguage()
    {
        string language = "english";

        if (SteamManager.Initialized)
        {
            string currentLanguage = SteamApps.GetCurrentGameLanguage();
            // If Steam reports an empty language, the english default is kept.
            if (currentLanguage.Length > 0)
                language = currentLanguage;
        }

        return language;
    }

	public string PlayerName { get; private set; }
	public bool PlayerNameInitialized { get; set; }

	public AppId_t SteamAppID { get; private set; }

	#region Sign in/out
	void OnCurrentUserSignedOut(int userId)
	{
		if (!MetaGameSingleton<MetaGame>.instance || userId == -1)
		{
			return;
		}

		// Pauses only a running, unpaused game outside the loading screen, and records that it did
		// so, so that OnSignInComplete undoes only a pause it caused.
		if (MonoBehaviourSingleton<GameLogic>.instance && !MetaGameSingleton<MetaGame>.instance.isPaused && !MonoBehaviourSingleton<LoadingUI>.instance)
		{
			MetaGameSingleton<MetaGame>.instance.PauseGame();
			didPauseGameWhenUserSignedOut = true;
		}

		signedOutUserId = userId;

		// If a message box is already open, a load is in progress or a multiplayer game of
		// multiplayer type is running, it quits to the title screen at end of frame instead of
		// asking.
		if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive || MonoBehaviourSingleton<LoadingUI>.instance || (Multiplayer.instance && Multiplayer.instance.IsMultiplayerGame && Multiplayer.instance.IsMultiplayerType))
		{
			StartQuitToTitleRoutine();
		}
		else
		{
            // When the multiplayer menus are open, it disconnects, stops matchmaking, resets the
            // game type and returns to the main menu before showing the dialog.
            if (MonoBehaviourSingleton<MultiplayerUI>.instance && MonoBehaviourSingleton<MultiplayerUI>.instance.state != MPUIState.Init)
            {
                if (Multiplayer.instance)
                {

                    Multiplayer.instance.Disconnect();
                    Multiplayer.instance.StopSearchingForMatches();
                    Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.Default);
                }
                MonoBehaviourSingleton<MultiplayerUI>.instance.BackToMainMenu();

                if (MonoBehaviourSingleton<MainMenuUI>.instance)
                {
                    MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
                }
            }

			ShowCurrentUserSignedOutDialog();
		}
	}

	void ShowCurrentUserSignedOutDialog()
	{
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo);
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetText(string.Format(MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("CurrentUserSignedOut"), PlayerName));
		// The select action reopens the dialog one frame later, so it stays up until sign-in; the
		// back action quits to the title screen.
		MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = delegate { StartCoroutine(ShowCurrentUserSignedOutDialogNextFame()); };
		MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = StartQuitToTitleRoutine;
	}

	IEnumerator ShowCurrentUserSignedOutDialogNextFame()
	{
		yield return 0;
		ShowCurrentUserSignedOutDialog();
	}

    void StartQuitToTitleRoutine()
    {
		StartCoroutine(MetaGame.QuitToTitleScreenOnFrameEnd());
    }

	void OnSignInComplete(int userId)
	{
		// A different user causes a quit to the title screen; in either case the pending id is
		// cleared, the dialog hidden and any pause taken at sign-out undone.
		if (MetaGameSingleton<MetaGame>.instance && signedOutUserId != -1 && userId != -1)
		{
			if (userId != signedOutUserId)
			{
				StartQuitToTitleRoutine();
			}
			signedOutUserId = -1;
			MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(false, MessageBoxUI.MessageBoxType.YesNo);
			if (didPauseGameWhenUserSignedOut)
			{
				if (MetaGameSingleton<MetaGame>.instance)
				{
					MetaGameSingleton<MetaGame>.instance.ResumeGame();
				}
				didPauseGameWhenUserSignedOut = false;
			}
		}
	}
	#endregion

	#region Region restriction
	public bool IsInRestrictedRegion()
	{
		return IsRegionRestricted(restrictedCountries);
	}
	/// <summary>
	/// Compares Steam's IP country code with each entry, ignoring case; returns false when Steam is
	/// not initialized or when no entry matches.
	/// </summary>
	public bool IsRegionRestricted(string[] restrictionList)
	{
		if (SteamManager.Initialized)
		{
			string countryCode = SteamUtils.GetIPCountry();
			foreach (string restrictedCountry in restrictionList)
			{
				if (restrictedCountry.Equals(countryCode, System.StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
		}
		return false;
	}
	#endregion

	public delegate void PlayerNameDelegate(string playerName);
}
