using UnityEngine;
using Steamworks;

/// <summary>
/// One Steam leaderboard; uploads are refused until the asynchronous find returns a handle.
/// </summary>
public class SteamLeaderboard {

    private SteamLeaderboard_t nativeSteamLeaderboard;
    private CallResult<LeaderboardFindResult_t> callResultFindLeaderboard = new CallResult<LeaderboardFindResult_t>();
    private CallResult<LeaderboardScoreUploaded_t> callResultUploadScore = new CallResult<LeaderboardScoreUploaded_t>();
    private Callback<PersonaStateChange_t>[] callResultPersonaDownloaded;

    /// <summary>
    /// Unused by the methods shown; UploadScore takes its method from the caller.
    /// </summary>
    private const ELeaderboardUploadScoreMethod leaderboardUploadMethod = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;

    private int intLeaderboardID;

    public SteamLeaderboard(LeaderboardID leaderBoardID)
    {
        intLeaderboardID = (int)leaderBoardID;
        string stringLeaderboardID = leaderBoardID.ToString();
        // Creates the board if absent with descending numeric sorting; its handle arrives through
        // the FindLeaderboard call result below.
        SteamUserStats.FindOrCreateLeaderboard(stringLeaderboardID, ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);

        SteamAPICall_t handle = SteamUserStats.FindLeaderboard(stringLeaderboardID);
        // Keeping the CallResult field alive is what lets the callback fire; a new Set replaces
        // any pending one.
        callResultFindLeaderboard.Set(handle, OnLeaderboardFindResult);
    }

    /// <param name="score">Score to be uploaded</param>
    /// <param name="uploadType">whether forced update, or keep best</param>
    /// <returns>False if Leaderboard hasn't been downloaded, True if score upload submitted to Steam</returns>
    public bool UploadScore(int score, ELeaderboardUploadScoreMethod uploadType)
    {
        // Zero means OnLeaderboardFindResult has not yet stored a handle, whether still pending or
        // failed.
        if (nativeSteamLeaderboard.m_SteamLeaderboard == 0) 
            return false;

        // Sends no extra detail data, hence the null array and zero count.
        SteamAPICall_t handle = SteamUserStats.UploadLeaderboardScore(nativeSteamLeaderboard, uploadType, score, null, 0);
        // Only one upload callback is tracked; a second upload before the first returns replaces
        // its callback.
        callResultUploadScore.Set(handle, OnLeaderboardScoreUploadedResult);
        return true;
    }

    /// <param name="startInd">startInd : 1 = for global highest-ranked players, or the positive rank of the first item you wish to retrieve</param>
    /// <param name="endInd">endInd  : 10 = for global highest-ranked players, or 1 more than the index of the last item you wish to retrieve</param>
    public bool Download(ELeaderboardDataRequest steamDownloadType = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, int startInd = 1, int endInd = 10) 
    {
            // Requests nothing and reports success no matter which arguments are passed.
            return true;
    }

    private void OnLeaderboardFindResult(LeaderboardFindResult_t pCallback, bool bIOFailure)
    {
        // On failure the handle stays zero, so every later UploadScore returns false.
        if (pCallback.m_bLeaderboardFound != 1 || bIOFailure)
        {
            Debug.Log("SteamLeaderboard: There was an error retrieving the Leaderboard.");
        }
        else
        {
            nativeSteamLeaderboard = pCallback.m_hSteamLeaderboard;
        }
    }
    
    //For Uploading Score
    private void OnLeaderboardScoreUploadedResult(LeaderboardScoreUploaded_t pCallback, bool failure)
    {
        Debug.Log("SteamLeaderboard: Score upload completed\nfailure - " + failure + " Completed - " + pCallback.m_bSuccess + " NewScore: " + pCallback.m_nGlobalRankNew + " Score " + pCallback.m_nScore + " HasChanged - " +  pCallback.m_bScoreChanged);
        // Only a successful upload leads to the follow-up download, with default global ranks 1 to
        // 10.
        if (pCallback.m_bSuccess == 1)
            Download();
    }
}
