using System;
using System.Collections.Generic;

/// <summary>
/// Free the prisoners: done once no enemy is left at the prison and a man of the squad stands in the rescue zone.
/// </summary>
[Serializable]
public class B02_BEL_Prisoners : ObjectiveLogic
{
	private B02_BEL m;

	private int frameCount;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.prisoners = objective;
		objective.AddMarker("L_Prisoners_RescueZone", MarkerType.Move, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		if (++frameCount % 20 != 0 || m.prisoners != objective)
		{
			return;
		}
		if (GetPlayerUnitCount(PlayerId.Player2, "L_Prisoners_Player2Count") == 0 && GetPlayerUnitCount(PlayerId.Player1, "L_Prisoners_RescueZone") > 0)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
