/// <summary>
/// The supply weapon starts handing fuel to the target unit.
/// </summary>
class OnFuelSupplyEvent : ServerUnitEvent
{
	int weaponId;
	ServerUnit targetUnit;

	internal OnFuelSupplyEvent(int weaponId, ServerUnit targetUnit)
	{
		this.weaponId = weaponId;
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		// The target may have no client unit (not created yet or destroyed); then no feedback.
		if (unit.clientUnit && targetUnit != null && targetUnit.clientUnit)
			unit.clientUnit.GetWeapon(weaponId).OnFuelSupply(targetUnit.clientUnit);
	}
}
