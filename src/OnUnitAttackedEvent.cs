/// <summary>
/// The unit was attacked; unseen units show it on the minimap.
/// </summary>
class OnUnitAttackedEvent : ServerUnitEvent
{
	internal OnUnitAttackedEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnUnitAttacked();
	}
}
