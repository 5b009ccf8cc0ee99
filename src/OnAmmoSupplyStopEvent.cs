/// <summary>
/// The supply weapon stops handing ammo over.
/// </summary>
class OnAmmoSupplyStopEvent : ServerUnitEvent
{
	int weaponId;

	internal OnAmmoSupplyStopEvent(int weaponId)
	{
		this.weaponId = weaponId;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.GetWeapon(weaponId).OnAmmoSupplyStop();
	}
}
