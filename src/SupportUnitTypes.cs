/// <summary>
/// What a skirmish support unit provides: repair trucks repair, supply trucks give fuel and ammo.
/// </summary>
public enum SupportUnitTypes
{
	None,
	Repair,
	Supply
}
