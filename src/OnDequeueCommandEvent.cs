/// <summary>
/// The first queued command was taken up; its waypoint goes from the view.
/// </summary>
class OnDequeueCommandEvent : ServerUnitEvent
{
	internal OnDequeueCommandEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.DequeueCommandQueuePosition();
	}
}
