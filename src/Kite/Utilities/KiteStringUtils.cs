namespace Kite.Utilities
{
	/// <summary>
	/// String helpers. ServerUnit.MovementGroupAndCommandQueue.cs imports this class's members (`using static`) but calls none of
	/// them, so it holds none yet.
	/// </summary>
	internal static class KiteStringUtils
	{
	}
}
