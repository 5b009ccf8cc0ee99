using System;

/// <summary>
/// The class of a ship, as flags; None (also named Not) is a unit that is no watercraft.
/// </summary>
[Flags]
public enum WatercraftType
{
	None = 0,
	Not = None,
	Light = 1,
	Standard = 2,
	Destroyer = 4,
	Cruiser = 8,
	AircraftCarrier = 16
}
