/// <summary>
/// A unit left the unit's cargo; selectCargo selects it for its owner.
/// </summary>
class OnUnStoreUnit : ServerUnitEvent
{
	ServerUnit cargo;
	bool selectCargo;

	internal OnUnStoreUnit(ServerUnit cargo, bool selectCargo)
	{
		this.cargo = cargo;
		this.selectCargo = selectCargo;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && cargo.clientUnit)
			unit.clientUnit.feedback.OnUnStoreUnit(cargo.clientUnit, selectCargo);
	}
}
