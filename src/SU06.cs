using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Soviet mission by the lake: hold both fronts against the waves (SU06_Obj2), scout the houses
/// (SU06_Obj3) and clear the beach and the middle village (SU06_Obj4).
/// </summary>
public class SU06 : Mission
{
	internal List<UnitGroup> obj2LeftWaves = new List<UnitGroup>();

	internal List<UnitGroup> obj2RightWaves = new List<UnitGroup>();

	internal List<UnitGroup> obj4balatonBeach = new List<UnitGroup>();

	internal List<UnitGroup> obj4middleVillage = new List<UnitGroup>();

	/// <summary>
	/// The houses scout_1 to scout_3; each is removed once it is crewed.
	/// </summary>
	internal List<ServerUnit> scoutHouses = new List<ServerUnit>();

	internal ServerUnit rightTrench;

	internal ServerUnit mudTeam2;

	internal ServerUnit mudTeam3;

	internal ServerUnit mudTeam4;

	internal ServerUnit mudTeam5;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		foreach (UnitGroup unitGroup in logic.unitGroups.Values)
		{
			AddByName(unitGroup, "G_obj2_leftWave_", obj2LeftWaves);
			AddByName(unitGroup, "G_obj2_rightWave_", obj2RightWaves);
			AddByName(unitGroup, "G_obj4_balatonBeach_", obj4balatonBeach);
			AddByName(unitGroup, "G_obj4_middleVillage_", obj4middleVillage);
		}
		foreach (UnitGroup unitGroup in obj4balatonBeach)
		{
			unitGroup.ShowUnitGroup(false);
		}
		foreach (UnitGroup unitGroup in obj4middleVillage)
		{
			unitGroup.ShowUnitGroup(false);
		}
		for (int i = 1; i <= 3; i++)
		{
			ServerUnit house = GetUnitByName("scout_" + i);
			house.state.isInvulnerable = true;
			scoutHouses.Add(house);
		}
		rightTrench = GetUnitByName("Trench_right");
		mudTeam2 = GetUnitByName("mudTeam_2");
		mudTeam3 = GetUnitByName("mudTeam_3");
		mudTeam4 = GetUnitByName("mudTeam_4");
		mudTeam5 = GetUnitByName("mudTeam_5");
		CreateObjective<SU06_Obj2>("su06_obj02");
	}

	private static void AddByName(UnitGroup unitGroup, string prefix, List<UnitGroup> list)
	{
		if (unitGroup.name.StartsWith(prefix))
		{
			list.Add(unitGroup);
		}
	}

	/// <summary>
	/// A mud team that has reached the end of its path stops and waits there.
	/// </summary>
	internal void OnMudTeamFinishedMovement(ServerUnit unit, UnitCommand command)
	{
		StopUnit(unit);
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % GameLogic.serverFPS == 0)
		{
			missionTimerSec++;
		}
	}
}
