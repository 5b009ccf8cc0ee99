/// <summary>
/// A unit was stored as cargo in the unit.
/// </summary>
class OnStoreUnit : ServerUnitEvent
{
	ServerUnit cargo;

	internal OnStoreUnit(ServerUnit cargo)
	{
		this.cargo = cargo;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && cargo.clientUnit)
			unit.clientUnit.feedback.OnStoreUnit(cargo.clientUnit);
	}
}
