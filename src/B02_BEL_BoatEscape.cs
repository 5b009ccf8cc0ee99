using System;
using System.Collections.Generic;

/// <summary>
/// Escape by boat: the text counts the squad's men at the boathouse against the whole squad; with all living men there the objective is done.
/// </summary>
[Serializable]
public class B02_BEL_BoatEscape : ObjectiveLogic
{
	private B02_BEL m;

	private int frameCount;

	private int lastCount;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.escapeInBoat = objective;
		objective.AddMarker("L_BoatHouse_TeleportTrigger", MarkerType.Move, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		if (++frameCount % 20 != 0 || m.escapeInBoat != objective)
		{
			return;
		}
		Location boatHouse = GetLocation("L_BoatHouse_TeleportTrigger");
		int alive = 0;
		int count = 0;
		foreach (ServerUnit unit in m.playerUnits)
		{
			if (unit.IsAlive())
			{
				alive++;
				if (boatHouse.IsInLocation(unit.ServerPosition))
				{
					count++;
				}
			}
		}
		if (count != lastCount)
		{
			lastCount = count;
			UpdateObjectiveText("b02_06_counter", count, m.playerUnits.Count);
		}
		if (alive > 0 && count == alive)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
