/// <summary>
/// The names of the analytics events the game sends.
/// </summary>
public enum AnalyticsType
{
	General,
	system,
	GameStat,
	MissionStarted,
	MissionVictory,
	MissionDefeat,
	MultiplayerStarted,
	MultiplayerNormal,
	MultiplayerClassic,
	MultiplayerDebug,
	MultiplayerError,
	MultiplayerInconsistency
}
