/*
 * Forwards leaderboard downloads and score uploads to a SteamLeaderboardHandler component that it
 * adds to its own game object, and turns game events into uploads. When a mission is completed, it
 * uploads the total score from StatisticsSystem to the leaderboard whose enum name matches the
 * current mission. When an enemy unit dies, it uploads the destroyed-unit count kept by
 * AchievementSystem. Each upload uses keepBest, and every event handler returns early until
 * Initialize has set initialized.
 */
using System;
using UnityEngine;
using Steamworks;

public class LeaderboardSystem : MetaGameSingleton<LeaderboardSystem>
{
	private SteamLeaderboardHandler steam;

	internal bool initialized;
	
	void OnEnable()
	{
		// A new handler component is added on every enable, and steam is pointed at the newest
		// one; if initialization has already happened, the leaderboards are set up again.
		steam = gameObject.AddComponent<SteamLeaderboardHandler>();

		if(initialized)
			InitializeLeaderboards();
	}
	internal void Initialize()
	{
		InitializeLeaderboards();
		initialized = true;
	}
	void InitializeLeaderboards()
	{
	}

	/// <summary>
	/// Compares enum names as strings: every Missions value with no LeaderboardID of the same name
	/// is appended with ", " to one string, and a single error then lists them all.
	/// </summary>
	void CheckIfAllMissionsHasLeaderBoardID()
	{
        string addMissings = string.Empty;
        foreach (Missions mission in Enum.GetValues(typeof(Missions)))
        {
            bool leadeboardFound = false;
            foreach (LeaderboardID leadeboardID in Enum.GetValues(typeof(LeaderboardID)))
            {
                if (mission.ToString() == leadeboardID.ToString())
                {
                    leadeboardFound = true;
                    break;
                }
            }
            if (leadeboardFound == false)
            {
                addMissings += mission.ToString() + ", ";
            }
        }

        if (string.IsNullOrEmpty(addMissings) == false)
        {
            Debug.LogError("Add all enum values from PlayerProfile.Missions enum to LeaderboardSystem.LeadeboardID enum \n" + "Add these enums: " + addMissings);
        }
    }
    public void RequestDownloadLeaderboard(LeaderboardID leaderboardID, LeaderboardDownloadType downloadType = LeaderboardDownloadType.global, int startInd = 1, int endInd = 10)
	{

		steam.RequestDownloadLeaderboard(leaderboardID, downloadType, startInd, endInd);
	}
	public void RequestUploadScoreToLeaderboard(LeaderboardID leaderboardID, int scoreToUpload, LeaderboardUploadType uploadType)
	{
		steam.RequestUploadScoreToLeaderboard(leaderboardID, scoreToUpload, uploadType);
	}


	internal void OnCampaignMissionCompleted()
	{
		if (initialized == false)
			return;

		// Enum.Parse throws if the current mission's name has no matching LeaderboardID member,
		// which is the mismatch CheckIfAllMissionsHasLeaderBoardID reports.
		LeaderboardID missionLeaderboardID = (LeaderboardID)Enum.Parse(typeof(LeaderboardID), MetaGameSingleton<MetaGame>.instance.currentMission.ToString()) ;
		RequestUploadScoreToLeaderboard(missionLeaderboardID, MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore(), LeaderboardUploadType.keepBest);
	}
	internal void OnMultiplayerMissionCompleted()
	{
		if (initialized == false)
			return;

			LeaderboardID missionLeaderboardID = (LeaderboardID)Enum.Parse(typeof(LeaderboardID), MetaGameSingleton<MetaGame>.instance.currentMission.ToString());
		RequestUploadScoreToLeaderboard(missionLeaderboardID, MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore(), LeaderboardUploadType.keepBest);
	}

	internal void OnUnitDied(Unit attacker, Unit unit)
	{
		if (initialized == false)
			return;

		// Only deaths of units owned by a player who is not an ally of the local player count; the
		// uploaded value is AchievementSystem's running total, not this single kill.
		if (unit && !MonoBehaviourSingleton<GameLogic>.instance.IsAlly(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, unit.state.player))	
		{		
			int unitsDestroyed = MetaGameSingleton<AchievementSystem>.instance.unitsDestroyed;
		   RequestUploadScoreToLeaderboard(LeaderboardID.unitsDestroyed, unitsDestroyed, LeaderboardUploadType.keepBest);
		}		
	}
}
/// <summary>
/// One row of a downloaded leaderboard: the rank, display name and score as received.
/// </summary>
[Serializable]
public class GeneralLeaderboardEntry
{
	public int rank;
	public string name;			
	public int score;

	public GeneralLeaderboardEntry(int rank, string name, int score)
	{
		this.rank = rank;
		this.name = name;
		this.score = score;
	}
}
