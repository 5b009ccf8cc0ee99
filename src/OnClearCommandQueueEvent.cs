/// <summary>
/// The unit's queued commands were dropped; their waypoints go from the view.
/// </summary>
class OnClearCommandQueueEvent : ServerUnitEvent
{
	internal OnClearCommandQueueEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.ClearCommandQueuePosition();
	}
}
