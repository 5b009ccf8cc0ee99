/*
 * Runs the first objective, destroying the seven DefenseGroup_N camps. OnStart gathers each camp
 * from the GameLogic unit-group table, adds extra equipment to some groups, and places an attack
 * marker on every camp. It also sets up Player1 with its starting groups, air support and patrols.
 * OnUnitGroupWipedOut shrinks each camp's list as groups are wiped out. An emptied camp loses its
 * marker, updates the counter and may trigger Player2 air support or send a reinforcement group,
 * and clearing every camp completes the objective.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Addon3_SU03_Mannerheim_OBJ1 : ObjectiveLogic
{
	private Addon3_SU03_Mannerheim m;
	/// <summary>
	/// Maps each camp's list to its marker. The keys compare by reference, so a lookup must use the
	/// same list instance OnStart built, which is what GetDefenseGroupOfWipedGroup returns.
	/// </summary>
	private Dictionary<List<UnitGroup>, Marker> defenseGroups;

	public override void OnStart()
	{
		m = (Addon3_SU03_Mannerheim) MonoBehaviourSingleton<Mission>.instance;
		
		// Each camp is a fresh list copied from the name-filtered query, so removals made later
		// change only this objective's list and not the GameLogic table.
		var defenseGroup1 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_1")).ToList());
		var defenseGroup2 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_2")).ToList());
		var defenseGroup3 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_3")).ToList());
		var defenseGroup4 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_4")).ToList());
		var defenseGroup5 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_5")).ToList());
		var defenseGroup6 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_6")).ToList());
		var defenseGroup7 = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_7")).ToList());

		// Only camps 4 to 7 and the groups whose names contain trainStation get extra equipment;
		// camps 1 to 3 keep their default loadout.
		foreach (var unitGroup in defenseGroup4)
		{
			m.SetExtraEquipmentForUnitGroup(unitGroup);
		}
		foreach (var unitGroup in defenseGroup5)
		{
			m.SetExtraEquipmentForUnitGroup(unitGroup);
		}
		foreach (var unitGroup in defenseGroup6)
		{
			m.SetExtraEquipmentForUnitGroup(unitGroup);
		}
		foreach (var unitGroup in defenseGroup7)
		{
			m.SetExtraEquipmentForUnitGroup(unitGroup);
		}
		foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("trainStation"))
			{
				m.SetExtraEquipmentForUnitGroup(unitGroup);
			}
		}

		defenseGroups = new Dictionary<List<UnitGroup>, Marker>
		{
			{
				defenseGroup1,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup1), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup2,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup2), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup3,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup3), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup4,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup4), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup5,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup5), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup6,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup6), MarkerType.Attack, MarkerSize.Large)
			},
			{
				defenseGroup7,
				objective.AddMarker(MissionHelper.GetUnitGroupsCenter(defenseGroup7), MarkerType.Attack, MarkerSize.Large)
			},
		};
		
		// numberOfCamps keeps the starting camp count and is the baseline for the milestone
		// checks. Here diff is 0, so with seven camps the counter shows 7 with the plural text
		// key.
		numberOfCamps = defenseGroups.Count;
		var diff = numberOfCamps - defenseGroups.Count;		
		var objectiveText = defenseGroups.Count - diff >= 2 ? "addon3_su03_obj1_counter_plural" : "addon3_su03_obj1_counter_singular";
		UpdateObjectiveText(objectiveText, defenseGroups.Count - diff);
		
		
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_Other", PlayerId.Player1);		
		AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);		
		AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);		
		AttackMoveOnPath("G_forestPatrol_1", "P_patrolPath_1", MoveMode.Patrol);	
		AttackMoveOnPath("G_forestPatrol_2", "P_patrolPath_3", MoveMode.Patrol);	

		m.mineOperation1.StartMineOperation();
		m.mineOperation2.StartMineOperation();
	}
	
	private int numberOfCamps;
	
	/// <summary>
	/// Searches the camps one by one for the list holding wipedGroup and returns that exact list,
	/// or null for any group outside the camps.
	/// </summary>
	private List<UnitGroup> GetDefenseGroupOfWipedGroup(UnitGroup wipedGroup)
	{
		foreach (var defenseGroupKeyValuePair in defenseGroups)
		{
			var defenseGroup = defenseGroupKeyValuePair.Key;
			if (defenseGroup.Contains(wipedGroup))
			{
				return defenseGroup;
			}
		}

		return null;
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only units still owned by Player3 that enter the sensor location count. The two
		// reinforcement groups sent out by the milestones in OnUnitGroupWipedOut are handed to
		// Player1 here, and each brings its own air support.
		if (unit.unitGroup && unit.state.player == PlayerId.Player3  && locationName == "L_obj1_reinforcementSensor")
		{
			if (unit.unitGroup.name == "G_player1_Reinforcement_1")
			{
				SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
				m.actualReinforcementUnits = unit.unitGroup;
				AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
				AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
				MissionChatter(Portrait.SU_Commander, "cmd_reinf");
			}
			else if (unit.unitGroup.name == "G_player1_Reinforcement_2")
			{
				SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
				m.actualReinforcementUnits = unit.unitGroup;
				AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 2, 2);
				MissionChatter(Portrait.SU_Commander, "cmd_reinf");
			}
		}
		
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		var defenseGroup = GetDefenseGroupOfWipedGroup(unitGroup);		

		if (defenseGroup != null)
		{
			// A camp counts as cleared only when its last group is removed and its list becomes
			// empty.
			defenseGroup.Remove(unitGroup);
			if (defenseGroup.Count <= 0)
			{
				var marker = defenseGroups[defenseGroup];
				marker.Destroy();
				defenseGroups.Remove(defenseGroup);
				// The wiped group was the last one left in its camp, so this tests whether camp 1
				// has just fallen.
				if (unitGroup.name.Contains("DefenseGroup_1"))
				{
					DisableLocation("L_obj1_recoveryOperation");
				}
				// numberOfCamps - diff1 equals the number of camps left. With 7 camps and 2
				// cleared, diff1 is 2 and the counter shows 5 with the plural key; with 1 left it
				// switches to the singular key.
				var diff1 = numberOfCamps - defenseGroups.Count;
				var objectiveText = numberOfCamps - diff1 >= 2 ? "addon3_su03_obj1_counter_plural" : "addon3_su03_obj1_counter_singular";
				UpdateObjectiveText(objectiveText, numberOfCamps - diff1);
				
				// Handle air support arrangement
				if (defenseGroups.Count == numberOfCamps - 2)
				{
					MissionChatter(Portrait.SU_Sergeant, "addon3_su03_srgnt03");
					AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 2, 2);
					
					var reinforcement1 = GetUnitGroup("G_player1_Reinforcement_1");
					// The group is revealed before it moves toward L_obj1_starterLoc; it changes
					// owner only later, in OnUnitEnteredLocation.
					reinforcement1.ShowUnitGroup(true);					
					MoveToLocation(reinforcement1.name, "L_obj1_starterLoc", MoveMode.Directional | MoveMode.EdgeWalk);
				}
				else if (defenseGroups.Count == numberOfCamps - 4)
				{
					AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 2, 2);
				}
				else if (defenseGroups.Count == numberOfCamps - 5)
				{
					AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 3, 3);
					
					var reinforcement2 = GetUnitGroup("G_player1_Reinforcement_2");
					reinforcement2.ShowUnitGroup(true);					
					MoveToLocation(reinforcement2.name, "L_obj1_starterLoc", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				// This check runs after the milestone checks for the same wipe, so the last camp
				// can still trigger its milestone first.
				if (defenseGroups.Count <= 0)
				{
					OnObjectiveCompleted();
				}
			}
		}
	}

	private void OnObjectiveCompleted()
	{
		UpdateObjectiveText("addon3_su03_obj1");
		SetObjectiveSuccess();
		m.OnObjectiveCompleted(objective);
		DestroyObjective();
	}

	public override void OnSkipObjective()
	{
		// Acts only while the mission's completed-objective count is 0. Every group left in every
		// camp is revealed and then wiped.
		if (m.objectivesCompleted == 0)
		{
			foreach (var defenseGroup in defenseGroups.Keys)
			{
				foreach (var unitGroup in defenseGroup)
				{
					unitGroup.ShowUnitGroup(true);
					MissionHelper.WipeUnitGroup(unitGroup);
				}
			}
		}
	}
}
