using System;
using System.Collections.Generic;

/// <summary>
/// Repair the escape tank: done once the tank is whole again; losing the repair vehicle before that fails it.
/// </summary>
[Serializable]
public class B02_BEL_RepairTank : ObjectiveLogic
{
	private B02_BEL m;

	private int frameCount;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.repairTank = objective;
		objective.AddMarker(m.escapeTank.ServerPosition, MarkerType.Move, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		if (++frameCount % 20 == 0 && m.repairTank == objective && m.escapeTank.state.hp >= 1f)
		{
			m.OnObjectiveCompleted(objective);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit == m.repairVehicleSouth && m.repairTank == objective)
		{
			m.OnObjectiveFailed(objective);
		}
	}
}
