/// <summary>
/// Multiplayer menu chat singleton; all of its behaviour comes from its generic base.
/// </summary>
public class MultiplayerMenuChatUI : MonoBehaviourChatUISingleton<MultiplayerMenuChatUI> {
}
