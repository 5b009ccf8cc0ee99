/*
 * Attack on the first town. OnStart places the marker, turns player defeat back on and sends a
 * patrol along its path. When a Player1 unit enters either cave-unload location, both locations
 * are switched off and caves 0, 1, 2, 7 and 8 unload their crews, which attack along the path tied
 * to the location that was entered. Entering the ambush location sends three ambush groups onto
 * it. Wiping out the town guards makes the objective succeed, and the end of cmdr06 creates Obj2.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Addon2_US02_Myitkyina_Obj1 : ObjectiveLogic
{
	private Addon2_US02_Myitkyina m;

	private Marker obj1Marker;

	private UnitGroup ob1Patrol1;

	public override void OnStart()
	{
		this.m = (Addon2_US02_Myitkyina)MonoBehaviourSingleton<Mission>.instance;
		this.obj1Marker = this.objective.AddMarker("Loc_Town_1", MarkerType.Attack, MarkerSize.Large);
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		this.ob1Patrol1 = this.GetUnitGroup("G_P2_Obj1_Patrol_1");
		this.AttackMoveOnPath(this.ob1Patrol1, "P_P2_Obj1_Patrol", MoveMode.Patrol, null);
	}

	/// <summary>
	/// c indexes hiddenCaveList. UnloadAllUnit fills the local list, and the delayed delegate
	/// captures that list, so 3 seconds later each cave's own crew is sent attack-moving along the
	/// spline named by path.
	/// </summary>
	public void SendUnitsFromCaveToLocationOnPath(int c, string path)
	{
		List<ServerUnit> list = new List<ServerUnit>();
		this.m.hiddenCaveList[c].crewManager.UnloadAllUnit(list, UnitState.Stance.Standing);
		base.StartTimer("DelayCall_X", 3f, delegate
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(list, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines[path], MoveMode.Normal, null, null));
		});
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Units of other players that belong to no group do not trigger anything here.
		if (unit.unitGroup == null && unit.state.player != PlayerId.Player1)
		{
			return;
		}
		if (unit.state.player == PlayerId.Player1)
		{
			if (locationName == "Loc_UnLoadCaves_1A" || locationName == "Loc_UnLoadCaves_1B")
			{
				string path;
				if (locationName == "Loc_UnLoadCaves_1A")
				{
					path = "P_P2_Obj1_Attack_1A";
				}
				else
				{
					path = "P_P2_Obj1_Attack_1B";
				}
				// Both locations are switched off whichever one was entered, and both lead to the
				// same unload of five caves.
				this.GetLocation("Loc_UnLoadCaves_1A").activeLocation = false;
				this.GetLocation("Loc_UnLoadCaves_1B").activeLocation = false;
				this.SendUnitsFromCaveToLocationOnPath(0, path);
				this.SendUnitsFromCaveToLocationOnPath(1, path);
				this.SendUnitsFromCaveToLocationOnPath(2, path);
				this.SendUnitsFromCaveToLocationOnPath(7, path);
				this.SendUnitsFromCaveToLocationOnPath(8, path);
			}
		}
		// The three ambush groups attack-move onto the ambush location itself.
		if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Ambush_1")
		{
			this.AttackMoveToLocation("G_P2_Obj1_Ambush1", "Loc_Ambush_1", MoveMode.Normal, null);
			this.AttackMoveToLocation("G_P2_Obj1_Ambush2", "Loc_Ambush_1", MoveMode.Normal, null);
			this.AttackMoveToLocation("G_P2_Obj1_Ambush3", "Loc_Ambush_1", MoveMode.Normal, null);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// No flag guards this, so each wipe-out of the town guards group repeats the success
		// steps.
		if (wipedGroup.name == "G_P2_Obj1_TownGuards")
		{
			this.SetObjectiveSuccess();
			this.obj1Marker.Destroy();
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		// Only cmdr06 ends the objective. The cmdr07 line queued after it is left to play on.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr06")
		{
			this.CreateObjective<Addon2_US02_Myitkyina_Obj2>("a2_us02_obj2", new object[0]);
			this.DestroyObjective();
		}
	}
}
