/// <summary>
/// A crew member or passenger boarded the unit.
/// </summary>
class OnLoadUnit : ServerUnitEvent
{
	ServerUnit crewMember;

	internal OnLoadUnit(ServerUnit crewMember)
	{
		this.crewMember = crewMember;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && crewMember.clientUnit)
			unit.clientUnit.feedback.OnLoadUnit(crewMember.clientUnit);
	}
}
