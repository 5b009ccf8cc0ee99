/// <summary>
/// How a multiplayer game ended, as reported to analytics.
/// </summary>
public enum AnalyticsMultiplayerFinished
{
	Victory,
	Defeat,
	Inconsistency,
	ApplicationQuit
}
