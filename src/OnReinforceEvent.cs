/*
 * Passes reinforcement requests, and changes to a zeppelin group's capture state, to ObjectiveUI
 * together with the group, team and state. The fields are internal, so other code in the assembly
 * can read them before dispatch.
 */
using UnityEngine;

class OnReinforcementRequestEvent : ServerEvent
{
	internal UnitGroup reinforcementGroup;
	internal TeamId reinforcedTeam;

	internal OnReinforcementRequestEvent(UnitGroup group, TeamId team)
	{
		reinforcementGroup = group;
		reinforcedTeam = team;
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.RequestClientReinforcement(reinforcementGroup, reinforcedTeam);
	}
}

class OnCaptureZeppelinGroupEvent : ServerEvent
{
	internal UnitGroup reinforcementGroup;
	internal TeamId reinforcedTeam;
	internal bool state;

	internal OnCaptureZeppelinGroupEvent(UnitGroup group, TeamId team, bool state)
	{
		reinforcementGroup = group;
		reinforcedTeam = team;
		this.state = state;
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.CaptureZeppelinGroupEvent(reinforcementGroup, reinforcedTeam, state);
	}
}
