/*
 * Runs the train-station objective: every unit group whose name contains trainStation must be
 * wiped out. A hidden train group is brought in by rail at most once, guarded by trainCalled. The
 * trigger is either the station staying in combat through 15 checks or three or fewer station
 * groups remaining. After two air support calls from station groups, their help types are narrowed
 * to Support.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

[Serializable]
public class Addon3_SU03_Mannerheim_OBJ2 : ObjectiveLogic
{
	private Marker railWayMarker;
	private List<UnitGroup> trainStationGroups;
	private Addon3_SU03_Mannerheim m;

	public override void OnStart()
	{
		m = (Addon3_SU03_Mannerheim) MonoBehaviourSingleton<Mission>.instance;
		trainStationGroups = new List<UnitGroup>();
		// The hidden train group's name also matches this filter, so it counts among the groups to
		// wipe out.
		trainStationGroups.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("trainStation")).ToList());
		railWayMarker = objective.AddMarker("L_obj2_trainStation", MarkerType.Attack, MarkerSize.Large);
		var trainGroup = GetUnitGroup("G_obj2_trainStation_4");
		trainGroup.ShowUnitGroup(false);
	}

	private bool trainCalled;
	private bool trainStationGotInCombat;
	private int trainStationInCombatTimer;
	private	int airSupportCounter;

	public override void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
	{
		// Only the first two calls from station groups are counted. On the second call, every
		// station group's help type is limited to Support.
		if (airSupportCounter < 2 && trainStationGroups.Contains(callerGroup))
		{
			airSupportCounter++;
			if (airSupportCounter == 2)
			{
				foreach (var unitGroup in trainStationGroups)
				{
					unitGroup.possibleHelpTypes = UnitGroup.HelpType.Support;
				}
				Debug.Log("Calling airsupport has been disabled for the train station");
			}
		}
	}

	public override void OnServerUpdate()
	{		
		// Checks run every 20 server frames, so 15 in-combat checks in a row take 300 frames.
		if (m.serverFrameCount % 20 == 0)
		{
			if (trainStationGotInCombat && !trainCalled)
			{
				bool isInCombat = false;			
				foreach (var unitGroup in trainStationGroups)
				{
					if (unitGroup.isGroupInCombat)
					{
						isInCombat = true;
						break;
					}
				}

				if (isInCombat)
				{
					trainStationInCombatTimer++;
					if (trainStationInCombatTimer == 15)
					{
						// call in train support
						CallInTrainSupport();
					}
				}
				else
				{
					// A single check that finds no station group in combat resets the count.
					// OnUnitGotInCombat must then set the flag again before counting restarts.
					trainStationGotInCombat = false;
					trainStationInCombatTimer = 0;
				}
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (trainStationGroups.Contains(unitGroup))
		{
			trainStationGroups.Remove(unitGroup);
			// With three or fewer groups left, the train is called at once, whatever the combat
			// timer shows.
			if (trainStationGroups.Count <= 3 && !trainCalled)
			{
				CallInTrainSupport();
			}
			
			if (trainStationGroups.Count <= 0)
			{
				// objective completed
				railWayMarker.Destroy();
				OnObjectiveCompleted();
			}
		}
	}

	private void OnObjectiveCompleted()
	{
		SetObjectiveSuccess();
		m.OnObjectiveCompleted(objective);
		DestroyObjective();
	}

	private void CallInTrainSupport()
	{
		Debug.Log("Train support has been called in!");
		trainCalled = true;
		var trainGroup = GetUnitGroup("G_obj2_trainStation_4");
		trainGroup.ShowUnitGroup(true);
		// The callback passed as the last argument switches the train group to Defender and sends
		// it to L_obj2_trainTeamPos.
		CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player2, trainGroup.units, Player.DeliveryFlags.DestroyOnDone, null, (a, b) =>
		{
			trainGroup.type = UnitGroup.UnitGroupType.Defender;	// do not remove - is causing issues with the kills
			AttackMoveToLocation(trainGroup.name, "L_obj2_trainTeamPos", MoveMode.Normal);
		});
	}
	
	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (!trainCalled && !trainStationGotInCombat)
		{
			if (unit.unitGroup && unit.unitGroup.name.Contains("obj2_trainStation"))
			{
				trainStationGotInCombat = true;
			}
		}
	}
	
	public override void OnSkipObjective()
	{
		
		// Acts only when exactly one objective has been completed. The station groups are revealed
		// before the wipe.
		if (m.objectivesCompleted == 1)
		{
			foreach (var unitGroup in trainStationGroups)
			{
				unitGroup.ShowUnitGroup(true);
			}
			
			MissionHelper.WipeUnitGroups(trainStationGroups);
		}
	}
}
