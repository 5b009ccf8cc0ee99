/// <summary>
/// The unit leaves the selection (it was unloaded into a place the player does not steer).
/// </summary>
class OnDeselectUnit : ServerUnitEvent
{
	internal OnDeselectUnit()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && unit.clientUnit.isSelected)
			unit.clientUnit.isSelected = false;
	}
}
