/// <summary>
/// Why a computer left or was sent away; it travels as one byte in the disconnect message. A
/// server whose connections are locked answers new peers with LobbyFull, which is the same reason.
/// </summary>
public enum DisconnectReason
{
	ConnectionLost,
	ServerIsFull,
	ConnectionsLocked,
	LobbyFull = ConnectionsLocked,
	KickedFromGame,
	OkToLeaveGame,
	InvalidCode
}
