using System.Collections.Generic;

/// <summary>
/// The movement of the units that landing craft unload onto the shore.
/// </summary>
internal static class LandingGroup
{
	/// <summary>
	/// Ghosts of the units the landing craft carry, as they would stand after the unload order;
	/// craft that carry nothing stand for themselves.
	/// </summary>
	internal static MovementGroup CreateLandingGhosts(List<ServerUnit> landingCraft, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		List<int> members = new List<int>();
		foreach (ServerUnit craft in landingCraft)
		{
			bool carries = false;
			foreach (UnitState.CrewManagerState seat in craft.state.crewState)
			{
				if (seat.unit >= 0)
				{
					members.Add(seat.unit);
					carries = true;
				}
			}
			if (!carries)
			{
				members.Add((int)craft.unitIdx);
			}
		}
		return MovementGroup.CreateGhosts(members, command, dynamicBlockMapToCheck);
	}
}
