/// <summary>
/// One frame's serialized commands of a player; only the first bufferLength bytes of buffer count.
/// </summary>
internal struct Packet
{
	internal byte[] buffer;
	internal int bufferLength;
}
