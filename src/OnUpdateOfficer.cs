/// <summary>
/// Shows or hides a vehicle's officer in its hatch on the client.
/// </summary>
class OnUpdateOfficer : ServerEvent
{
	internal enum Option
	{
		Reveal,
		RevealFromInit,
		Hide
	}

	ServerUnit unit;
	ServerUnit officer;
	Option option;

	internal OnUpdateOfficer(ServerUnit unit, ServerUnit officer, Option option)
	{
		this.unit = unit;
		this.officer = officer;
		this.option = option;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && officer != null)
		{
			unit.clientUnit.feedback.UpdateOfficer(officer.clientUnit, option);
		}
	}
}
