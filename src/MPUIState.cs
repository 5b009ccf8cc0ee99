/// <summary>
/// The screen the multiplayer menu shows; Init while it is closed and the main menu is shown.
/// </summary>
public enum MPUIState
{
	Init,
	SelectMap,
	LobbyMenu,
	CreateGame,
	Connecting,
	QuickMatch
}
