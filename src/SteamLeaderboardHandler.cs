/*
 * Creates one Steam leaderboard wrapper per leaderboard ID when enabled and routes download and
 * upload requests to them. OnEnable fills the array only when Steam is initialized and the app ID
 * is not 480, then flags the leaderboard system as initialized. The request methods translate the
 * game's download and upload types into Steam enums and then call the wrapper at the index equal
 * to the leaderboard ID.
 */
using UnityEngine;
using Steamworks;

public class SteamLeaderboardHandler : MonoBehaviour {

    internal enum LeaderboardMethodType { download, upload };

    /// <summary>
    /// Indexed by the integer value of LeaderboardID; entries stay null until OnEnable completes
    /// without an early return.
    /// </summary>
    public SteamLeaderboard[] steamLeaderboards = new SteamLeaderboard[80];

    // Use this for initialization
    void OnEnable()
    {
        if (!SteamManager.Initialized) 
        {
            Debug.LogWarning("SteamLeaderboardHandler: SteamManager not initialized.");
            return;
        }

        // App ID 480 is the Spacewar ID, as the warning says; in that case no leaderboards are
        // created and the system is not flagged as initialized.
        if ((uint)MetaGameSingleton<Platform>.instance.SteamAppID == 480)
        {
            Debug.LogWarning("SteamLeaderboardHandler: GameID is the ID of Spacewar (480).");
            return;
        }

        for (int i = 0; i < steamLeaderboards.Length; i++)
        {
            // Index i becomes the ID, so slot 3 holds the leaderboard created from
            // (LeaderboardID)3.
            steamLeaderboards[i] = new SteamLeaderboard((LeaderboardID)i);
        }

        // Set only after all 80 wrappers exist, so this flag signals that the array is filled.
        MetaGameSingleton<LeaderboardSystem>.instance.initialized = true;
    }


    public void RequestDownloadLeaderboard(LeaderboardID leaderboardID, LeaderboardDownloadType downloadType, int startInd = 1, int endInd = 10)
    {
        

        // An unrecognised download type logs a warning and keeps this Global default.
        ELeaderboardDataRequest steamDownloadType = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal;
        switch (downloadType) {
            case LeaderboardDownloadType.global:
                steamDownloadType = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal;
                break;
            case LeaderboardDownloadType.aroundUser:
                steamDownloadType = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser;
                break;
            default:
                Debug.LogWarning("SteamLeaderboardHandler: no such download type");
                break;
        }

        // The ID must be from 0 to 79 and OnEnable must have filled the array; otherwise indexing
        // throws.
        steamLeaderboards[(int)leaderboardID].Download(steamDownloadType, startInd, endInd);
    }
    
    public void RequestUploadScoreToLeaderboard(LeaderboardID leaderboardID, int scoreToUpload, LeaderboardUploadType uploadType)
    {

        // An unrecognised upload type logs a warning and keeps this KeepBest default.
        ELeaderboardUploadScoreMethod steamUploadType = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;
        switch (uploadType)
        {
            case LeaderboardUploadType.keepBest:
                steamUploadType = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;
                break;
            case LeaderboardUploadType.forceUpload:
                steamUploadType = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate;
                break;
            default:
                Debug.LogWarning("SteamLeaderboardHandler: no such upload type");
                break;
        }

        // The returned bool, false while Steam has not yet found the leaderboard, is discarded
        // here.
        steamLeaderboards[(int)leaderboardID].UploadScore(scoreToUpload, steamUploadType);
    }
}
