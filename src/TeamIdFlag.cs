using System;

/// <summary>
/// A set of teams: team n is bit n (UnitProximitySystem.TeamIdToFlag).
/// </summary>
[Flags]
public enum TeamIdFlag
{
	None = 0,
	Team0 = 1 << TeamId.Team0,
	Team1 = 1 << TeamId.Team1,
	Team2 = 1 << TeamId.Team2,
	Team3 = 1 << TeamId.Team3
}
