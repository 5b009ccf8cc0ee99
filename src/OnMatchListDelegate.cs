using System.Collections.Generic;

/// <summary>
/// Called by a searching matchmaker each time its list of open matches changes.
/// </summary>
public delegate void OnMatchListDelegate(CommunicationResult result, List<MatchInfo> matchList);
