using System;
using System.IO;

/// <summary>
/// A kind of message registered with a connection manager: its id is the registration order,
/// which is the third byte of every packet, so every computer must register the same kinds in
/// the same order.
/// </summary>
public class NetworkMessageType
{
	public byte messageId;
	public string name;
	public NetworkChannelType channelType;
	// Called with the source peer, the target peer and a reader over the payload.
	public Action<PeerId, PeerId, BinaryReader> handleMessage;
}
