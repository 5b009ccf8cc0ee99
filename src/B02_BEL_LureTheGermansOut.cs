using System;
using System.Collections.Generic;

/// <summary>
/// Lure the Germans out of the town: done as soon as an enemy in the town comes under fire (the warehouse blast completes it too).
/// </summary>
[Serializable]
public class B02_BEL_LureTheGermansOut : ObjectiveLogic
{
	private B02_BEL m;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.lureOutGermans = objective;
		objective.AddMarker("L_TownTriggerZone_1", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (m.lureOutGermans == objective && unit.state.player == PlayerId.Player2
			&& (GetLocation("L_TownTriggerZone_1").IsInLocation(unit.ServerPosition) || GetLocation("L_TownTriggerZone_2").IsInLocation(unit.ServerPosition)))
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
