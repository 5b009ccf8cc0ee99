/// <summary>
/// The unit died. atBuildingWindow: it died at a window of a building (other than a trench).
/// </summary>
class OnDieEvent : ServerUnitEvent
{
	internal bool atBuildingWindow;

	internal OnDieEvent(bool atBuildingWindow)
	{
		this.atBuildingWindow = atBuildingWindow;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnDie(this);
	}
}
