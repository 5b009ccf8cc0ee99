using System.Collections.Generic;

/// <summary>
/// A mission test's own selection of units, kept apart from the game's unit groups; a unit is in
/// it once at most.
/// </summary>
public class TestControlGroup
{
	internal List<ServerUnit> units = new List<ServerUnit>();

	internal void AddUnits(IEnumerable<ServerUnit> newUnits)
	{
		foreach (ServerUnit unit in newUnits)
		{
			if (!units.Contains(unit))
			{
				units.Add(unit);
			}
		}
	}

	internal void RemoveUnits(IEnumerable<ServerUnit> oldUnits)
	{
		foreach (ServerUnit unit in oldUnits)
		{
			units.Remove(unit);
		}
	}

	internal void ClearUnits()
	{
		units.Clear();
	}
}
