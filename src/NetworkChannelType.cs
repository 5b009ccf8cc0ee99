/// <summary>
/// How a message travels: on the reliable channel, in order, or on the unreliable one.
/// </summary>
public enum NetworkChannelType
{
	ReliableSequenced,
	Unreliable
}
