/// <summary>
/// What the connection manager knows of one computer of the match: its slot, how far its
/// connection has come, and its last round-trip time in milliseconds.
/// </summary>
public class PeerInfo
{
	public PeerId peerId = PeerId.Invalid;
	public ConnectionState connectionState;
	public int pingTime;

	public enum ConnectionState
	{
		// Known from the server's peer list but not connected to yet.
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		// This computer itself.
		Local = 3
	}
}
