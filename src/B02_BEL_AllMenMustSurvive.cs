using System;
using System.Collections.Generic;

/// <summary>
/// The squad must come through whole: the death of any of its men fails the objective (and with it the river crossing). It is completed together with the crossing.
/// </summary>
[Serializable]
public class B02_BEL_AllMenMustSurvive : ObjectiveLogic
{
	private B02_BEL m;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.allMenMustSurvive = objective;
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (m.allMenMustSurvive == objective && m.playerUnits.Contains(unit))
		{
			m.allMenMustSurvive = null;
			m.OnObjectiveFailed(objective);
		}
	}
}
