/// <summary>
/// Something the server simulation tells the client side. GameLogic.AddEvent queues it in the
/// server state being written, and the client calls Dispatch when it reads that state.
/// </summary>
abstract class ServerEvent
{
	internal abstract void Dispatch();
}
