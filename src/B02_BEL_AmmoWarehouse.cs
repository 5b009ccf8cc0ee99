using System;
using System.Collections.Generic;

/// <summary>
/// Blow up the ammunition warehouse: done when the main warehouse is destroyed.
/// </summary>
[Serializable]
public class B02_BEL_AmmoWarehouse : ObjectiveLogic
{
	private B02_BEL m;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.blowUpWarehouse = objective;
		objective.AddMarker(m.mainWarehouse.ServerPosition, MarkerType.Destroy, MarkerSize.Large);
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit == m.mainWarehouse && m.blowUpWarehouse == objective)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
