/// <summary>
/// A way of finding and making matches (LAN broadcast, the online relay, or several at once).
/// Update is called every frame while it is the current matchmaker.
/// </summary>
public interface IMatchmakingManager
{
	void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch);
	void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate);
	void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate);
	void StopSearchingForMatches();
	void Update();
}
