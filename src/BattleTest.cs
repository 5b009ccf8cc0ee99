using UnityEngine;
using Kite;

/// <summary>
/// Test mission: both sides attack-move to the same location so they meet.
/// </summary>
public class BattleTest : Mission
{
	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
        SetPlayerTeam(Mission.PlayerId.Player1, Mission.TeamId.Team1);
        SetPlayerTeam(Mission.PlayerId.Player2, Mission.TeamId.Team2);
        Mission.SetPlayerNation(Mission.PlayerId.Player1, Nation.German);
        Mission.SetPlayerNation(Mission.PlayerId.Player2, Nation.Allied);
        // The first arguments are the group names.
        AttackMoveToLocation("Axis", "L_attack", MoveMode.Normal, null);
        AttackMoveToLocation("Allied", "L_attack", MoveMode.Normal, null);
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
	}

	protected override void OnServerUpdate()
	{
	}
}
