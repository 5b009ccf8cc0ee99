/// <summary>
/// The unit starts dying while still moving.
/// </summary>
class OnWalkingDieEvent : ServerUnitEvent
{
	internal OnWalkingDieEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnWalkingDie();
	}
}
