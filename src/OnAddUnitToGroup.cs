/// <summary>
/// The unit joined a group. The client reads the membership from the unit's state; a selected
/// unit that joins a group its player does not command leaves the selection.
/// </summary>
class OnAddUnitToGroup : ServerUnitEvent
{
	UnitGroup group;

	internal OnAddUnitToGroup(UnitGroup group)
	{
		this.group = group;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && unit.clientUnit.isSelected && group.type == UnitGroup.UnitGroupType.AI)
			unit.clientUnit.isSelected = false;
	}
}
