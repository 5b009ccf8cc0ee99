/// <summary>
/// The server unit was switched on or off; the client unit follows.
/// </summary>
class OnSetActiveEvent : ServerUnitEvent
{
	bool active;

	internal OnSetActiveEvent(bool active)
	{
		this.active = active;
	}

	internal override void Dispatch()
	{
		Unit clientUnit = unit.clientUnit;
		if (!clientUnit)
			return;
		clientUnit.gameObject.SetActive(active);
		if (active)
		{
			GameLogic.instance.OnClientUnitActivated(clientUnit);
			clientUnit.feedback.OnActivated();
		}
		else
		{
			GameLogic.instance.OnClientUnitDeactivated(clientUnit);
			clientUnit.feedback.OnDeactivated();
		}
	}
}
