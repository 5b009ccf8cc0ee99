/// <summary>
/// The kind of game the multiplayer menu set up; Default before any was chosen.
/// </summary>
public enum MultiplayerGameType
{
	Default,
	Skirmish,
	LAN,
	InternetMatch,
	QuickMatch
}
