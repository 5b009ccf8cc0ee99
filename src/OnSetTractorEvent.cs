/// <summary>
/// The unit was hitched to a tractor (null when unhitched).
/// </summary>
class OnSetTractorEvent : ServerUnitEvent
{
	ServerUnit tractor;

	internal OnSetTractorEvent(ServerUnit tractor)
	{
		this.tractor = tractor;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.SetTractor(tractor == null ? null : tractor.clientUnit);
	}
}
