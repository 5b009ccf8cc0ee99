/// <summary>
/// Towing modes numbered from zero, so an unset field holds None.
/// </summary>
public enum TowingMode
{
	None,
	NoTowing,
	Normal,
	Lead,
	Cascade,
	PassiveReverse,
	Rescue,
	Misc
}
