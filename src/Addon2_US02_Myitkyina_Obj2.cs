/*
 * Attack on the second town. OnStart widens the level limits, turns on two locations, sends
 * Player3's reinforcements along their path, reveals the four Obj2 enemy groups and sends the Obj1
 * ambush groups back to the first town. Success needs only the town defences and the two helper
 * groups to be wiped out, not the valley fort. When the reinforcements arrive they pass to
 * Player1. A Player1 unit entering the town releases the valley fort's fortified units and sends
 * the helpers in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Addon2_US02_Myitkyina_Obj2 : ObjectiveLogic
{
	private Marker obj2Marker;

	/// <summary>
	/// Stops success from running again when later wipe-outs leave the list empty.
	/// </summary>
	private bool obj2Success;

	/// <summary>
	/// Groups still standing that must fall for success; the valley fort is left out.
	/// </summary>
	private List<UnitGroup> obj2CheckGroups = new List<UnitGroup>();
	public override void OnStart()
	{
		this.IncreaseLevelLimits();
		this.obj2Marker = this.objective.AddMarker("Loc_Town_2", MarkerType.Attack, MarkerSize.Large);
		this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
		// These two locations drive OnUnitEnteredLocation below.
		this.GetLocation("Loc_Town_2").activeLocation = true;
		this.GetLocation("Loc_Player_Reinf_1").activeLocation = true;
		this.MoveOnPath("G_player1_Reinf_1", "P_Player_Reinf_1", MoveMode.EdgeWalk, null);
		this.ShowUnitGroup("G_P2_Obj2_ValleyFort", true);
		this.ShowUnitGroup("G_P2_Obj2_TownDefenses", true);
		this.ShowUnitGroup("G_P2_Obj2_TownHelper", true);
		this.ShowUnitGroup("G_P2_Obj2_TownHelper_2", true);
		this.AttackMoveToLocation("G_P2_Obj1_Ambush1", "Loc_Town_1", MoveMode.Normal, null);
		this.AttackMoveToLocation("G_P2_Obj1_Ambush2", "Loc_Town_1", MoveMode.Normal, null);
		this.AttackMoveToLocation("G_P2_Obj1_Ambush3", "Loc_Town_1", MoveMode.Normal, null);
		this.obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownDefenses"));
		this.obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownHelper"));
		this.obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownHelper_2"));
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Wipe-outs of other groups leave the list as it is but still reach the check below.
		if (this.obj2CheckGroups.Contains(wipedGroup))
		{
			this.obj2CheckGroups.Remove(wipedGroup);
		}
		// For example, after the third tracked group falls, Count drops from 3 to 0 and success
		// fires once.
		if (this.obj2CheckGroups.Count <= 0 && !this.obj2Success)
		{
			this.obj2Success = true;
			this.SetObjectiveSuccess();
			this.obj2Marker.Destroy();
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr09")
		{
			this.CreateObjective<Addon2_US02_Myitkyina_Obj3>("a2_us02_obj3", new object[0]);
			this.DestroyObjective();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.unitGroup == null && unit.state.player != PlayerId.Player1)
		{
			return;
		}
		// On arrival the reinforcement group passes from Player3 to Player1 and the location is
		// turned off, so this happens once.
		if (unit.state.player == PlayerId.Player3 && locationName == "Loc_Player_Reinf_1")
		{
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
			this.SetPlayerForUnitGroup("G_player1_Reinf_1", PlayerId.Player1);
			this.DisableLocation(locationName);
		}
		if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Town_2")
		{
			this.DisableLocation(locationName);
			// Only if the fort group still stands: each surviving named unit receives the same
			// ClearFortified command, and 8 seconds later the whole fort group attack-moves into
			// the town.
			if (!GetUnitGroup("G_P2_Obj2_ValleyFort").isWipedOut)
			{
				UnitCommand cmd = new UnitCommand(UnitCommandType.ClearFortified);
				if (!GetUnitByName("JP_Type97_Chi-Ha_fort").isDead)
				{
					GetUnitByName("JP_Type97_Chi-Ha_fort").ExecuteCommand(cmd, true);
				}
				if (!GetUnitByName("JP_47mm_Type1").isDead)
				{
					GetUnitByName("JP_47mm_Type1").ExecuteCommand(cmd, true);
				}
				DelayCall(8f, delegate
				{
					this.AttackMoveToLocation("G_P2_Obj2_ValleyFort", "Loc_Town_2", MoveMode.Normal, null);
				});
			}
			// The helper groups attack the town at once, whether or not the fort is still
			// standing.
			this.AttackMoveToLocation("G_P2_Obj2_TownHelper", "Loc_Town_2", MoveMode.Normal, null);
			this.AttackMoveToLocation("G_P2_Obj2_TownHelper_2", "Loc_Town_2", MoveMode.Normal, null);
		}
	}
}
