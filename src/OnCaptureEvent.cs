/// <summary>
/// A held flag starts to be taken over (multiplayer): its owners are warned on the minimap as when
/// the unit is attacked.
/// </summary>
class OnCaptureEvent : ServerEvent
{
	ServerUnit flagUnit;
	TeamId team;

	internal OnCaptureEvent(ServerUnit flagUnit, TeamId team)
	{
		this.flagUnit = flagUnit;
		this.team = team;
	}

	internal override void Dispatch()
	{
		if (flagUnit.clientUnit && team == GameLogic.instance.GetLocalPlayerTeam())
			flagUnit.clientUnit.feedback.OnUnitAttacked();
	}
}
