/// <summary>
/// Secondary attack table choice: none, or soldiers, vehicles, armor, towed units, or aircraft.
/// </summary>
public enum SecondaryAttackTableType
{
	None,
	Soldiers,
	Vehicles,
	Armor,
	TowedUnits,
	Aircraft
}
