/// <summary>
/// The unit rammed the target unit.
/// </summary>
class OnRamEvent : ServerUnitEvent
{
	ServerUnit targetUnit;

	internal OnRamEvent(ServerUnit targetUnit)
	{
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnRam(targetUnit == null ? null : targetUnit.clientUnit);
	}
}
