/// <summary>
/// Answer to IMatchmakingManager.JoinMatch: the joined match, or null when the result is not OK.
/// </summary>
public delegate void OnJoinMatchDelegate(CommunicationResult result, Match match);
