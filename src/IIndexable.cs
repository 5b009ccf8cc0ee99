/// <summary>
/// An item that knows its slot in the array of a Kite.PriorityQueue, so the queue can find it
/// again when its cost changes.
/// </summary>
internal interface IIndexable
{
	int Index { get; set; }
}
