/// <summary>
/// The unit started changing its weapon.
/// </summary>
class OnWeaponChangeStartedEvent : ServerUnitEvent
{
	internal OnWeaponChangeStartedEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnWeaponChangeStarted();
	}
}
