/*
 * Drives the objective of blowing up two bridges. On start it hands six paratrooper groups and the
 * officer to Player1, stops them and marks both bridges. OnUnitDied counts each bridge once and
 * sends in a group per bridge, and it succeeds when both are down. OnChatterEnded then plays two
 * commander lines one step at a time and hands over to AL01_Obj3. Every 20 frames OnServerUpdate
 * checks Player1's explosives, and a shortage warning makes the next ended chatter a defeat while
 * stateObj2 is still 1.
 */
using System;
using UnityEngine;

[Serializable]
public class AL01_Obj2 : ObjectiveLogic
{
	/// <summary>
	/// Stage of the objective: 1 while active, 2 and 3 while the two success lines play, and 4 once
	/// AL01_Obj3 exists.
	/// </summary>
	private int stateObj2;

	private Marker markerObj2A;

	private Marker markerObj2B;

	private bool bridge1Done;

	private bool bridge2Done;

	/// <summary>
	/// Number of destroyed bridges, from 0 to 2, shown in the objective text as "bCount of 2".
	/// </summary>
	private int bCount;

	private bool justEnoughChatterTold;

	/// <summary>
	/// Set once the shortage warning has played. While stateObj2 is 1, it makes OnChatterEnded fail
	/// the mission.
	/// </summary>
	private bool notEnoughTold;

	private AL01 m;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		stateObj2 = 1;
		IncreaseLevelLimits();
		markerObj2A = objective.AddMarker("L_bridge1", MarkerType.Destroy, MarkerSize.Small);
		markerObj2B = objective.AddMarker("L_bridge2", MarkerType.Destroy, MarkerSize.Small);
		// Groups G_f1 to G_f6 match m.paraGr[1] to m.paraGr[6]. Index 0 is not touched here.
		for (int i = 1; i <= 6; i++)
		{
			SetPlayerForUnitGroup("G_f" + i, PlayerId.Player1);
			foreach (ServerUnit unit in m.paraGr[i].units)
			{
				unit.state.controlGroupID = ControlGroupID.Group1;
				StopUnit(unit);
			}
		}
		SetPlayerForUnitGroup("G_officer", PlayerId.Player1);
		m.officerP1.state.controlGroupID = ControlGroupID.Group1;
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.TNTPlaced);
		m.ChangeToNextWeather(100f);
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// The done flags let each bridge count only once, so bCount stays at most 2.
		if (!bridge1Done && unit.prototype == m.bridge1Proto)
		{
			markerObj2A.Destroy();
			bridge1Done = true;
			bCount++;
			UpdateObjectiveText("al01_obj2b", bCount, 2);
			ShowUnitGroup("G_comeIn1", true);
			MoveOnPath("G_comeIn1", "P_comeIn1", MoveMode.EdgeWalk);
		}
		if (!bridge2Done && unit.prototype == m.bridge2Proto)
		{
			markerObj2B.Destroy();
			bridge2Done = true;
			bCount++;
			UpdateObjectiveText("al01_obj2b", bCount, 2);
			ShowUnitGroup("G_comeIn2", true);
			MoveOnPath("G_comeIn2", "P_comeIn2", MoveMode.EdgeWalk);
		}
		// This check runs after both bridge branches, so one death event can finish the objective.
		// The stage guard makes success fire only once.
		if (stateObj2 == 1 && bridge1Done && bridge2Done)
		{
			stateObj2 = 2;
			SetObjectiveSuccess();
			MissionChatter(Portrait.US_Commander, "al01_cmdr02");
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (!bridge1Done && unitgroup.name == "G_bridgeDef1")
		{
			MissionChatter(Portrait.US_AirbSld, "al01_soldier03");
			// firstWipeProgress lives on the shared mission object. Only 0 is raised to 1, so a
			// later wipe never lowers a higher value.
			if (m.firstWipeProgress == 0)
			{
				m.firstWipeProgress = 1;
			}
		}
		else if (!bridge2Done && unitgroup.name == "G_bridgeDef2")
		{
			MissionChatter(Portrait.US_AirbSld, "al01_soldier04");
			if (m.firstWipeProgress == 0)
			{
				m.firstWipeProgress = 1;
			}
		}
	}

	public override void OnChatterEnded()
	{
		// Each ended chatter moves one step on: the end of cmdr02 plays cmdr02a, and the end of
		// that line creates AL01_Obj3 and removes this objective.
		if (stateObj2 == 2)
		{
			stateObj2 = 3;
			MissionChatter(Portrait.US_Commander, "al01_cmdr02a");
		}
		else if (stateObj2 == 3)
		{
			stateObj2 = 4;
			CreateObjective<AL01_Obj3>("al01_obj3");
			DestroyObjective();
		}
		// This runs for any chatter that ends while the objective is still active, not only for
		// the shortage warning.
		if (stateObj2 == 1 && notEnoughTold)
		{
			SetObjectiveFailed();
			Defeat();
		}
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0 && stateObj2 == 1)
		{
			int explosivesNeeded = 2;
			int carriedTnt = 0;
			int placedCharges = 0;
			if (bridge1Done)
			{
				// explosivesNeeded is the explosives still needed: 2 minus destroyed bridges, e.g. one bridge
				// down leaves 1.
				explosivesNeeded--;
			}
			if (bridge2Done)
			{
				explosivesNeeded--;
			}
			int i = 0;
			for (int count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < count; i++)
			{
				ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
				if (serverUnit.state.player == PlayerId.Player1 && !serverUnit.isDead && !serverUnit.isDestroyed)
				{
					// Adds up the TNT carried by living Player1 units and counts placed charges,
					// which are Player1 units of tntProto. For example, one carrier holding 1 TNT
					// plus one placed charge gives 2.
					carriedTnt += serverUnit.state.resources.tnt;
					if (serverUnit.prototype == m.tntProto)
					{
						placedCharges++;
					}
				}
			}
			int availableTnt = carriedTnt + placedCharges;
			// With one bridge down, 0 available plays the warning and 1 plays the just-enough
			// line. Each line plays at most once.
			if (availableTnt < explosivesNeeded && !notEnoughTold)
			{
				notEnoughTold = true;
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_noTNT");
			}
			else if (availableTnt == explosivesNeeded && !justEnoughChatterTold)
			{
				justEnoughChatterTold = true;
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_justEnoughTNT");
			}
		}
	}
}
