/*
 * Two-player battle test that puts German Player1 and Allied Player2 on opposite teams. It then
 * orders the "Axis" and "Allied" groups to attack-move to the same location, so the two sides meet
 * there.
 */
using UnityEngine;
using Kite;

public class BattleTest : Mission
{
	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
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
