/// <summary>
/// The unit's remains fade away for good.
/// </summary>
class OnUnitFadeOutPermanently : ServerUnitEvent
{
	internal OnUnitFadeOutPermanently()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.FadeOutPermanently();
	}
}
