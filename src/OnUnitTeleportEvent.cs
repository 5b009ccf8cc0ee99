/// <summary>
/// The unit was moved without travelling; tracks restart where it is now.
/// </summary>
class OnUnitTeleportEvent : ServerUnitEvent
{
	internal OnUnitTeleportEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnUnitTeleportEvent();
	}
}
