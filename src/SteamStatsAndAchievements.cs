/*
 * Keeps the game's achievement flags and stat counters, held in the AchievementSystem singleton,
 * in step with Steam user stats. OnEnable registers three Steam callbacks and marks the
 * AchievementSystem initialized, but only when SteamManager is ready and the app ID is not 480.
 * Update then requests the current stats once. After OnUserStatsReceived has loaded Steam's values
 * into AchievementSystem and set statsValid, Update pushes every counter back to Steam whenever
 * storeStats is raised. UnlockAchievement and RequireStatStore raise that flag. The stored-stats
 * callback reloads everything from Steam when some values fail validation.
 */
using Steamworks;
using UnityEngine;

internal class SteamStatsAndAchievements : MonoBehaviour
{
	/// <summary>
	/// Becomes true once RequestCurrentStats accepts the request; while it is false, Update retries
	/// the request every frame. OnEnable resets it to false.
	/// </summary>
	private bool requestedStats;

	/// <summary>
	/// Set only by a successful OnUserStatsReceived. Update writes nothing to Steam until it is
	/// true, so local counters are not uploaded before Steam's values have been loaded into them.
	/// </summary>
	private bool statsValid;

	/// <summary>
	/// Pending-upload flag, raised by UnlockAchievement and RequireStatStore. It is cleared only
	/// when StoreStats returns true, so a failed store call is retried on the next frame.
	/// </summary>
	private bool storeStats;

	/// <summary>
	/// The three callback objects are kept in fields so the registrations made in OnEnable stay
	/// referenced for the component's lifetime.
	/// </summary>
	protected Callback<UserStatsReceived_t> userStatsReceivedCallback;

	protected Callback<UserStatsStored_t> userStatsStoredCallback;

	protected Callback<UserAchievementStored_t> userAchievementStoredCallback;

	/// <summary>
	/// Runs each time the component is enabled. In the two warning branches no callbacks are
	/// registered and the AchievementSystem flag is not set here, so whether Update and the public
	/// methods act depends on that flag's existing value.
	/// </summary>
	private void OnEnable()
	{
		if (!SteamManager.Initialized)
		{
			Debug.LogWarning("SteamStatsAndAchievements: SteamManager not initialized.");
		}
		else if ((uint)MetaGameSingleton<Platform>.instance.SteamAppID == 480)
		{
			Debug.LogWarning("SteamStatsAndAchievements: GameID is the ID of Spacewar (480).");
		}
		else
		{
			userStatsReceivedCallback = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
			userStatsStoredCallback = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
			userAchievementStoredCallback = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
			// Resetting both flags makes a re-enabled component request stats afresh and hold back
			// uploads until the new reply arrives.
			requestedStats = false;
			statsValid = false;
			// This flag gates Update, UnlockAchievement, ResetStatsAndAchievements and
			// OnUserStatsReceived. It is set only after the callbacks above exist.
			MetaGameSingleton<AchievementSystem>.instance.initialized = true;
		}
	}

	/// <summary>
	/// Per-frame driver: it first gets the stats request accepted, then uploads pending changes
	/// once stats are valid.
	/// </summary>
	private void Update()
	{
		if (!SteamManager.Initialized || !MetaGameSingleton<AchievementSystem>.instance.initialized)
		{
			return;
		}
		if (!requestedStats)
		{
			if (!SteamManager.Initialized)
			{
				requestedStats = true;
				return;
			}
			// A false return means the request was not sent, so the flag stays false and the
			// request is tried again next frame. The reply comes later through
			// OnUserStatsReceived.
			requestedStats = SteamUserStats.RequestCurrentStats();
		}
		// Both conditions are needed: statsValid keeps unloaded values from overwriting Steam's,
		// and storeStats limits uploads to frames where something changed.
		if (statsValid && storeStats)
		{
			// The names and order here mirror the GetStat list in OnUserStatsReceived. A new stat
			// needs a line in both lists, with a name matching the stat registered on Steam.
			// SetStat only changes Steam's local copy; nothing is uploaded until StoreStats.
			SteamUserStats.SetStat("starsEarnedInTheGermanCampaign", MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheGermanCampaign);
			SteamUserStats.SetStat("starsEarnedInTheSovietCampaign", MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheSovietCampaign);
			SteamUserStats.SetStat("starsEarnedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheAlliedCampaign);
			SteamUserStats.SetStat("missionsCompletedInTheGermanCampaign", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheGermanCampaign);
			SteamUserStats.SetStat("missionsCompletedInTheSovietCampaign", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheSovietCampaign);
			SteamUserStats.SetStat("missionsCompletedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheAlliedCampaign);
			SteamUserStats.SetStat("missionsCompletedWithInfantryCommander", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithInfantryCommander);
			SteamUserStats.SetStat("missionsCompletedWithTankCommander", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithTankCommander);
			SteamUserStats.SetStat("missionsCompletedWithSupportCommander", MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithSupportCommander);
			SteamUserStats.SetStat("unitsDestroyed", MetaGameSingleton<AchievementSystem>.instance.unitsDestroyed);
			SteamUserStats.SetStat("achievementsCompleted", MetaGameSingleton<AchievementSystem>.instance.achievementsCompleted);
			SteamUserStats.SetStat("addon1StarsEarnedInTheGermanCampaign", MetaGameSingleton<AchievementSystem>.instance.addon1StarsEarnedInTheGermanCampaign);
			SteamUserStats.SetStat("addon1StarsEarnedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.addon1StarsEarnedInTheAlliedCampaign);
			SteamUserStats.SetStat("addon1MissionsCompletedInTheGermanCampaign", MetaGameSingleton<AchievementSystem>.instance.addon1MissionsCompletedInTheGermanCampaign);
			SteamUserStats.SetStat("addon1MissionsCompletedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.addon1MissionsCompletedInTheAlliedCampaign);
			SteamUserStats.SetStat("addon3StarsEarnedInTheFinnishCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3StarsEarnedInTheFinnishCampaign);
			SteamUserStats.SetStat("addon3StarsEarnedInTheSovietCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3StarsEarnedInTheSovietCampaign);
			SteamUserStats.SetStat("addon3MissionsCompletedInTheFinnishCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedInTheFinnishCampaign);
			SteamUserStats.SetStat("addon3MissionsCompletedOnNormalInTheFinnishCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedOnNormalInTheFinnishCampaign);
			SteamUserStats.SetStat("addon3MissionsCompletedInTheSovietCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedInTheSovietCampaign);
			SteamUserStats.SetStat("addon3MissionsCompletedOnNormalInTheSovietCampaign", MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedOnNormalInTheSovietCampaign);
			SteamUserStats.SetStat("addon4StarsEarnedInTheAxisCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4StarsEarnedInTheAxisCampaign);
			SteamUserStats.SetStat("addon4StarsEarnedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4StarsEarnedInTheAlliedCampaign);
			SteamUserStats.SetStat("addon4MissionsCompletedInTheAxisCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedInTheAxisCampaign);
			SteamUserStats.SetStat("addon4MissionsCompletedOnNormalInTheAxisCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedOnNormalInTheAxisCampaign);
			SteamUserStats.SetStat("addon4MissionsCompletedInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedInTheAlliedCampaign);
			SteamUserStats.SetStat("addon4MissionsCompletedOnNormalInTheAlliedCampaign", MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedOnNormalInTheAlliedCampaign);
			SteamUserStats.SetStat("addon2StarsEarnedInTheUSCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2StarsEarnedInTheUSCampaign);
			SteamUserStats.SetStat("addon2StarsEarnedInTheJapanieseCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2StarsEarnedInTheJapanieseCampaign);
			SteamUserStats.SetStat("addon2MissionsCompletedInTheUSCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedInTheUSCampaign);
			SteamUserStats.SetStat("addon2MissionsCompletedInTheJapanieseCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedInTheJapanieseCampaign);
			SteamUserStats.SetStat("addon2MissionsCompletedWithInfantryCommander", MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithInfantryCommander);
			SteamUserStats.SetStat("addon2MissionsCompletedWithTankCommander", MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithTankCommander);
			SteamUserStats.SetStat("addon2MissionsCompletedWithSupportCommander", MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithSupportCommander);
			SteamUserStats.SetStat("addon2ChallangeMissionsCompletedInTheUSCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2ChallangeMissionsCompletedInTheUSCampaign);
			SteamUserStats.SetStat("addon2ChallangeMissionsCompletedInTheJapanieseCampaign", MetaGameSingleton<AchievementSystem>.instance.addon2ChallangeMissionsCompletedInTheJapanieseCampaign);
			// StoreStats returning true clears the flag; returning false keeps it set for a retry.
			// The server's verdict arrives later in OnUserStatsStored.
			storeStats = !SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Uses the achievement's id enum name as the Steam API name and raises storeStats, so Update
	/// uploads it on the first frame where statsValid is true. The call is ignored while Steam or
	/// the AchievementSystem is not initialized.
	/// </summary>
	internal void UnlockAchievement(AchievementSystem.Achievement achievement)
	{
		if (SteamManager.Initialized && MetaGameSingleton<AchievementSystem>.instance.initialized)
		{
			SteamUserStats.SetAchievement(achievement.id.ToString());
			storeStats = true;
		}
	}

	/// <summary>
	/// Has no guard of its own, but Update's checks still decide when the upload actually happens.
	/// </summary>
	internal void RequireStatStore()
	{
		storeStats = true;
	}

	/// <summary>
	/// Clears every stat and, because bAchievementsToo is true, every achievement. It then
	/// re-requests stats so OnUserStatsReceived reloads the zeroed values into AchievementSystem.
	/// </summary>
	internal void ResetStatsAndAchievements()
	{
		if (SteamManager.Initialized && MetaGameSingleton<AchievementSystem>.instance.initialized)
		{
			bool flag = SteamUserStats.ResetAllStats(bAchievementsToo: true);
			// The same flag carries the reset result into the request step, so the success message
			// appears only when both calls return true. Failures are not logged.
			if (flag)
			{
				flag = SteamUserStats.RequestCurrentStats();
			}
			if (flag)
			{
				Debug.Log("Stats and achievements successfully reset");
			}
		}
	}

	/// <summary>
	/// Ignores replies whose game ID differs from this app's ID. The app ID is cast to uint before
	/// it is compared with m_nGameID.
	/// </summary>
	private void OnUserStatsReceived(UserStatsReceived_t pCallback)
	{
		if (!SteamManager.Initialized || !MetaGameSingleton<AchievementSystem>.instance.initialized || (uint)MetaGameSingleton<Platform>.instance.SteamAppID != pCallback.m_nGameID)
		{
			return;
		}
		// On success, each achievement's state and display text are read into the
		// AchievementSystem list, and then every counter is overwritten with Steam's value. Local
		// increments made before the reply arrives are therefore replaced.
		if (pCallback.m_eResult == EResult.k_EResultOK)
		{
			statsValid = true;
			foreach (AchievementSystem.Achievement achievement in MetaGameSingleton<AchievementSystem>.instance.achievements)
			{
				// The out argument writes straight into the achieved field of each listed
				// achievement object. Name and description are refreshed only when that read
				// succeeds.
				if (SteamUserStats.GetAchievement(achievement.id.ToString(), out achievement.achieved))
				{
					achievement.name = SteamUserStats.GetAchievementDisplayAttribute(achievement.id.ToString(), "name");
					achievement.description = SteamUserStats.GetAchievementDisplayAttribute(achievement.id.ToString(), "desc");
				}
				else
				{
					Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + achievement.id + "\nIs it registered in the Steam Partner site?");
				}
			}
			// GetStat return values are not checked here, unlike the achievement reads above.
			SteamUserStats.GetStat("starsEarnedInTheGermanCampaign", out MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheGermanCampaign);
			SteamUserStats.GetStat("starsEarnedInTheSovietCampaign", out MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheSovietCampaign);
			SteamUserStats.GetStat("starsEarnedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.starsEarnedInTheAlliedCampaign);
			SteamUserStats.GetStat("missionsCompletedInTheGermanCampaign", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheGermanCampaign);
			SteamUserStats.GetStat("missionsCompletedInTheSovietCampaign", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheSovietCampaign);
			SteamUserStats.GetStat("missionsCompletedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheAlliedCampaign);
			SteamUserStats.GetStat("missionsCompletedWithInfantryCommander", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithInfantryCommander);
			SteamUserStats.GetStat("missionsCompletedWithTankCommander", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithTankCommander);
			SteamUserStats.GetStat("missionsCompletedWithSupportCommander", out MetaGameSingleton<AchievementSystem>.instance.missionsCompletedWithSupportCommander);
			SteamUserStats.GetStat("unitsDestroyed", out MetaGameSingleton<AchievementSystem>.instance.unitsDestroyed);
			SteamUserStats.GetStat("achievementsCompleted", out MetaGameSingleton<AchievementSystem>.instance.achievementsCompleted);
			SteamUserStats.GetStat("addon1StarsEarnedInTheGermanCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon1StarsEarnedInTheGermanCampaign);
			SteamUserStats.GetStat("addon1StarsEarnedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon1StarsEarnedInTheAlliedCampaign);
			SteamUserStats.GetStat("addon1MissionsCompletedInTheGermanCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon1MissionsCompletedInTheGermanCampaign);
			SteamUserStats.GetStat("addon1MissionsCompletedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon1MissionsCompletedInTheAlliedCampaign);
			SteamUserStats.GetStat("addon3StarsEarnedInTheFinnishCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3StarsEarnedInTheFinnishCampaign);
			SteamUserStats.GetStat("addon3StarsEarnedInTheSovietCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3StarsEarnedInTheSovietCampaign);
			SteamUserStats.GetStat("addon3MissionsCompletedInTheFinnishCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedInTheFinnishCampaign);
			SteamUserStats.GetStat("addon3MissionsCompletedOnNormalInTheFinnishCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedOnNormalInTheFinnishCampaign);
			SteamUserStats.GetStat("addon3MissionsCompletedInTheSovietCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedInTheSovietCampaign);
			SteamUserStats.GetStat("addon3MissionsCompletedOnNormalInTheSovietCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon3MissionsCompletedOnNormalInTheSovietCampaign);
			SteamUserStats.GetStat("addon4StarsEarnedInTheAxisCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4StarsEarnedInTheAxisCampaign);
			SteamUserStats.GetStat("addon4StarsEarnedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4StarsEarnedInTheAlliedCampaign);
			SteamUserStats.GetStat("addon4MissionsCompletedInTheAxisCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedInTheAxisCampaign);
			SteamUserStats.GetStat("addon4MissionsCompletedOnNormalInTheAxisCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedOnNormalInTheAxisCampaign);
			SteamUserStats.GetStat("addon4MissionsCompletedInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedInTheAlliedCampaign);
			SteamUserStats.GetStat("addon4MissionsCompletedOnNormalInTheAlliedCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon4MissionsCompletedOnNormalInTheAlliedCampaign);
			SteamUserStats.GetStat("addon2StarsEarnedInTheUSCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2StarsEarnedInTheUSCampaign);
			SteamUserStats.GetStat("addon2StarsEarnedInTheJapanieseCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2StarsEarnedInTheJapanieseCampaign);
			SteamUserStats.GetStat("addon2MissionsCompletedInTheUSCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedInTheUSCampaign);
			SteamUserStats.GetStat("addon2MissionsCompletedInTheJapanieseCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedInTheJapanieseCampaign);
			SteamUserStats.GetStat("addon2MissionsCompletedWithInfantryCommander", out MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithInfantryCommander);
			SteamUserStats.GetStat("addon2MissionsCompletedWithTankCommander", out MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithTankCommander);
			SteamUserStats.GetStat("addon2MissionsCompletedWithSupportCommander", out MetaGameSingleton<AchievementSystem>.instance.addon2MissionsCompletedWithSupportCommander);
			SteamUserStats.GetStat("addon2ChallangeMissionsCompletedInTheUSCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2ChallangeMissionsCompletedInTheUSCampaign);
			SteamUserStats.GetStat("addon2ChallangeMissionsCompletedInTheJapanieseCampaign", out MetaGameSingleton<AchievementSystem>.instance.addon2ChallangeMissionsCompletedInTheJapanieseCampaign);
		}
		else
		{
			// statsValid is left as it was and requestedStats stays true, so no new request is
			// made automatically after a failed reply.
			Debug.LogWarning("RequestStats - failed, " + pCallback.m_eResult);
		}
	}

	/// <summary>
	/// Fills the AchievementUI arrays by index. Indices 0–60 are cast to AchievementID and 0–35 to
	/// StatsID, and each enum name is used as the Steam API name. For example, i = 5 reads the
	/// achievement whose AchievementID value is 5 into achievements[5]. An index with no enum
	/// member turns into its digits through ToString. There is no initialized guard here.
	/// </summary>
	internal void DebugFillAchievementsAndStats()
	{
		for (int i = 0; i < 61; i++)
		{
			string pchName = ((AchievementSystem.AchievementID)i).ToString();
			if (!SteamUserStats.GetAchievement(pchName, out MetaGameSingleton<AchievementUI>.instance.achievements[i].achieved))
			{
				Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + pchName + "\nIs it registered in the Steam Partner site?");
			}
		}
		// This stat loop works like the achievement loop, writing each value into stats[j] of the
		// AchievementUI singleton.
		for (int j = 0; j < 36; j++)
		{
			string pchName2 = ((AchievementSystem.StatsID)j).ToString();
			if (!SteamUserStats.GetStat(pchName2, out MetaGameSingleton<AchievementUI>.instance.stats[j]))
			{
				Debug.LogWarning("SteamUserStats.GetStat failed for Stat " + pchName2 + "\nIs it registered in the Steam Partner site?");
			}
		}
	}

	/// <summary>
	/// Handles the server's response to StoreStats. OK needs no action.
	/// </summary>
	private void OnUserStatsStored(UserStatsStored_t pCallback)
	{
		if ((uint)MetaGameSingleton<Platform>.instance.SteamAppID != pCallback.m_nGameID)
		{
			return;
		}
		if (pCallback.m_eResult == EResult.k_EResultOK)
		{
			return;
		}
		// InvalidParam means some values were rejected. A synthetic successful received-stats
		// callback carrying this app's ID is built and passed to OnUserStatsReceived, which
		// re-reads every achievement and stat from Steam so AchievementSystem matches what Steam
		// kept.
		if (pCallback.m_eResult == EResult.k_EResultInvalidParam)
		{
			Debug.Log("StoreStats - some failed to validate");
			UserStatsReceived_t pCallback2 = default(UserStatsReceived_t);
			pCallback2.m_eResult = EResult.k_EResultOK;
			pCallback2.m_nGameID = (uint)MetaGameSingleton<Platform>.instance.SteamAppID;
			OnUserStatsReceived(pCallback2);
		}
		else
		{
			// Other failures are only logged. storeStats was already cleared in Update, so no
			// retry happens until something raises it again.
			Debug.LogWarning("StoreStats - failed, " + pCallback.m_eResult);
		}
	}

	/// <summary>
	/// A maximum progress of zero marks a plain unlock rather than a progress notification, so only
	/// progress updates such as (3,10) are logged.
	/// </summary>
	private void OnAchievementStored(UserAchievementStored_t pCallback)
	{
		if ((uint)MetaGameSingleton<Platform>.instance.SteamAppID != pCallback.m_nGameID || pCallback.m_nMaxProgress == 0)
		{
			return;
		}
		Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
	}

	/// <summary>
	/// Does the same work as DebugFillAchievementsAndStats, filling the AchievementUI achievements
	/// and stats arrays by enum index with the same warnings.
	/// </summary>
	internal void DebugFillAchievementUIData()
	{
		for (int i = 0; i < 61; i++)
		{
			string pchName = ((AchievementSystem.AchievementID)i).ToString();
			if (!SteamUserStats.GetAchievement(pchName, out MetaGameSingleton<AchievementUI>.instance.achievements[i].achieved))
			{
				Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + pchName + "\nIs it registered in the Steam Partner site?");
			}
		}
		for (int j = 0; j < 36; j++)
		{
			string pchName2 = ((AchievementSystem.StatsID)j).ToString();
			if (!SteamUserStats.GetStat(pchName2, out MetaGameSingleton<AchievementUI>.instance.stats[j]))
			{
				Debug.LogWarning("SteamUserStats.GetStat failed for Stat " + pchName2 + "\nIs it registered in the Steam Partner site?");
			}
		}
	}
}
