/// <summary>
/// Answer to IMatchmakingManager.CreateMatch: the new match, or null when the result is not OK.
/// </summary>
public delegate void OnCreateMatchDelegate(CommunicationResult result, Match match);
