/// <summary>
/// A computer in a match. Server is the host; peers count on from 1 up to the connection
/// manager's eight slots. Ids travel over the network as one byte, so Invalid is a byte value
/// that no slot uses.
/// </summary>
public enum PeerId
{
	Server = 0,
	Peer1 = 1,
	Invalid = 255
}
