/// <summary>
/// The class of a ship. None (also named Not) is a unit that is no watercraft; the warships that
/// the prototype editor gives collision settings are 1 to 3, the carrier, which alone has naval
/// aircraft, being 3.
/// </summary>
public enum WatercraftType
{
	None = 0,
	Not = None,
	Destroyer = 1,
	Cruiser = 2,
	AircraftCarrier = 3,
	Light = 4,
	Standard = 5
}
