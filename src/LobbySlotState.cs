/// <summary>
/// Lobby slot states by their older names. The local player's slot, in a game without a
/// connection, is the lobby's Human slot.
/// </summary>
internal static class LobbySlotState
{
	internal const MultiplayerLobby.SlotState Local = MultiplayerLobby.SlotState.Human;
}
