/// <summary>
/// Names for the states of a unit group as the minimap reads them.
/// </summary>
internal static class UnitGroupState
{
	internal static class Reinforcement
	{
		/// <summary>
		/// A group that calls no reinforcement.
		/// </summary>
		internal const ReinforcementType NotAvailable = ReinforcementType.None;
	}
}
