/// <summary>
/// Which part of a leaderboard a download asks for: the top of the global board, or the places
/// around the user.
/// </summary>
public enum LeaderboardDownloadType
{
	global,
	aroundUser,
}
