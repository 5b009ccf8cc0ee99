/// <summary>
/// The unit left its group. A unit that died out of its group leaves the selection.
/// </summary>
class OnRemoveUnitFromGroup : ServerUnitEvent
{
	internal OnRemoveUnitFromGroup()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && unit.clientUnit.isSelected && unit.isDead)
			unit.clientUnit.isSelected = false;
	}
}
