/// <summary>
/// Reads a unit's sink state for the interface.
/// </summary>
internal static class SinkStateHelper
{
	/// <summary>
	/// True when the unit stands on firm ground: not warned, immersed or sinking.
	/// </summary>
	internal static bool IsNormal(UnitState.SinkState sinkState)
	{
		return sinkState == UnitState.SinkState.None;
	}
}
