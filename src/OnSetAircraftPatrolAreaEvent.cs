/// <summary>
/// The aircraft entered (true) or left its patrol area.
/// </summary>
class OnSetAircraftPatrolAreaEvent : ServerUnitEvent
{
	bool inPatrolArea;

	internal OnSetAircraftPatrolAreaEvent(bool inPatrolArea)
	{
		this.inPatrolArea = inPatrolArea;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.SetAircraftPatrolArea(inPatrolArea);
	}
}
