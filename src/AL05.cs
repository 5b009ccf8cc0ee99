using UnityEngine;

/// <summary>
/// Allied mission: the reinforcements take the gate and the ridge (AL05_Obj3, then AL05_Obj4).
/// Once a reinforcement group reaches the gate the ambush timer runs; when it is over, the
/// enemies around the objective strike at the gate.
/// </summary>
public class AL05 : Mission
{
	/// <summary>
	/// The mission second of the ambush; zero while no ambush is pending.
	/// </summary>
	internal ulong ambushTimer;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		CreateObjective<AL05_Obj3>("al05_obj3");
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % GameLogic.serverFPS != 0)
		{
			return;
		}
		missionTimerSec++;
		if (ambushTimer != 0 && missionTimerSec >= ambushTimer)
		{
			ambushTimer = 0;
			StartAmbush();
		}
	}

	private void StartAmbush()
	{
		Location objectiveArea = GetLocation("L_obj3");
		foreach (UnitGroup unitGroup in logic.unitGroups.Values)
		{
			if (unitGroup.GetPlayerID() == PlayerId.Player2 && !unitGroup.isWipedOut && unitGroup.units.Count > 0
				&& objectiveArea.IsInLocation(unitGroup.units[0].ServerPosition))
			{
				unitGroup.ShowUnitGroup(true);
				AttackMoveToLocation(unitGroup.name, "L_obj3_Gate", MoveMode.Normal);
			}
		}
	}
}
