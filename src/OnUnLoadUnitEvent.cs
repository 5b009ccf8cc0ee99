using UnityEngine;

/// <summary>
/// A crew member or passenger left the unit at position; selectCrew keeps it selected when the
/// unit was.
/// </summary>
class OnUnLoadUnitEvent : ServerUnitEvent
{
	ServerUnit crewMember;
	Vector3 position;
	bool selectCrew;

	internal OnUnLoadUnitEvent(ServerUnit crewMember, Vector3 position, bool selectCrew)
	{
		this.crewMember = crewMember;
		this.position = position;
		this.selectCrew = selectCrew;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit && crewMember.clientUnit)
			unit.clientUnit.feedback.OnUnLoadUnit(crewMember.clientUnit, position, selectCrew, true);
	}
}
