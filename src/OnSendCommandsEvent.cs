/// <summary>
/// The local player's commands of a frame, sent to the other players once the frame is done.
/// </summary>
class OnSendCommandsEvent : ServerEvent
{
	Packet packet;
	int frameCount;

	internal OnSendCommandsEvent(Packet packet, int frameCount)
	{
		this.packet = packet;
		this.frameCount = frameCount;
	}

	internal override void Dispatch()
	{
		Multiplayer.instance.SendGameMessageToAll(frameCount, packet);
	}
}
