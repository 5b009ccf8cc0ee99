/// <summary>
/// What a client unit may do about being towed: nothing, or ask a selected unit to tow it.
/// </summary>
public enum GettingTowedPotential
{
	None,
	Towing
}
