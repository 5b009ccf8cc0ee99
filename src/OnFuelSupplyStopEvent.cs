/// <summary>
/// The supply weapon stops handing fuel over.
/// </summary>
class OnFuelSupplyStopEvent : ServerUnitEvent
{
	int weaponId;

	internal OnFuelSupplyStopEvent(int weaponId)
	{
		this.weaponId = weaponId;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.GetWeapon(weaponId).OnFuelSupplyStop();
	}
}
