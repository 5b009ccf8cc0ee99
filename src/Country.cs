/// <summary>
/// A player's country; indexes the mission's aircraft setups. COUNT and NONE are not countries.
/// </summary>
public enum Country
{
	Germany,
	SovietUnion,
	UnitedStates,
	GreatBritain,
	Japan,
	Italy,
	Finland,
	COUNT,
	NONE
}
