/// <summary>
/// Multiplayer errors shown in a message box; the name is the message's localization key.
/// </summary>
public enum MultiMessage
{
	NetworkError,
	FailedToCreateGame,
	HostLeftLobby,
	LobbyFull,
	KickedFromLobby
}
