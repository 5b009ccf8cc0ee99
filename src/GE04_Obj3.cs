/*
 * Runs the third objective of the GE04 mission: it marks six platoon positions, tracks how many of
 * eight platoons have been wiped, and sends timed waves of reinforcements. OnServerUpdate drives
 * everything on a throttled tick. Each tick it refreshes the objective text, releases the player's
 * reserve groups, and spawns enemy streams while their platoon slot and the airfield and train
 * flags allow. Once eight platoons are wiped it reports success and plays chatter. OnChatterEnded
 * then sets the shared GE04 flag and removes the objective, so that hand-off depends on the
 * success chatter finishing.
 */
using UnityEngine;

[System.Serializable]
public class GE04_Obj3 : ObjectiveLogic
{
	/// <summary>
	/// Progress state: 1 while running, 2 after success while the closing chatter plays, 3 once the
	/// objective has been handed off.
	/// </summary>
	private int stateObj3;

	private GE04 m;

	/// <summary>
	/// Waves left in each stream; every wave decrements its count, and a stream stops for good at
	/// zero.
	/// </summary>
	private int infantryCount = 10;

	private int tankCount = 3;

	private int repairCount = 5;

	private int ammoCount = 5;

	private int artiCount = 2;

	private int hqCount = 6;

	private int trainCount = 4;

	private int airCount = 8;

	private int playerCount = 7;

	/// <summary>
	/// Each timer holds the missionTimerSec value at which its stream last fired.
	/// </summary>
	private ulong infantryReinfTimer;

	private ulong tankReinfTimer;

	private ulong repairReinfTimer;

	private ulong ammoReinfTimer;

	private ulong artiReinfTimer;

	private ulong hqReinftimer;

	private ulong trainReinfTimer;

	private ulong airReinfTimer;

	private ulong playerReinfTimer;

	/// <summary>
	/// Gap between waves of a stream, in the same units as missionTimerSec. A wave fires only once
	/// the timer strictly exceeds last + delay.
	/// </summary>
	private ulong infantryDELAY = 103uL;

	private ulong tankDELAY = 157uL;

	private ulong repairDELAY = 167uL;

	private ulong ammoDELAY = 161uL;

	private ulong artiDELAY = 173uL;

	private ulong hqDELAY = 53uL;

	private ulong trainDELAY = 149uL;

	private ulong airDELAY = 373uL;

	private ulong playerDELAY = 189uL;

	private string groupNameToCreateIn;

	private ServerUnit tempUnit;

	/// <summary>
	/// Last wipe count shown in the objective text, so the text is rewritten only when the count
	/// changes.
	/// </summary>
	private int lastKnownPtnWipeNumber;

	public override void OnStart()
	{
		stateObj3 = 1;
		m = (GE04)MonoBehaviourSingleton<Mission>.instance;
		// All timers are seeded with the current time, so each stream waits one full delay first.
		// For example, at missionTimerSec 30 with hqDELAY 53, the first HQ wave fires at 84.
		playerReinfTimer = (airReinfTimer = (trainReinfTimer = (hqReinftimer = (artiReinfTimer = (ammoReinfTimer = (repairReinfTimer = (tankReinfTimer = (infantryReinfTimer = m.missionTimerSec))))))));
		m.airMark = objective.AddMarker("L_airfield", MarkerType.Normal, MarkerSize.Large);
		m.trainMark = objective.AddMarker("L_train", MarkerType.Normal, MarkerSize.Large);
		// Slots 0 to 5 get one marker each, placed at the "L_rnd" location named by that platoon's
		// place number.
		for (int i = 0; i <= 5; i++)
		{
			m.ptnMark[i] = objective.AddMarker("L_rnd" + m.placeOfPlatoon[i], MarkerType.Normal, MarkerSize.Large);
		}
		// Seeding with the current count keeps the first tick from rewriting text that has not
		// changed.
		lastKnownPtnWipeNumber = m.wipedPtnCounter;
	}

	public override void OnServerUpdate()
	{
		// The rest of the update runs only on frames that are a multiple of GameLogic.serverFPS,
		// so every timer check below runs at that rate.
		if (m.serverFrameCount % GameLogic.serverFPS != 0)
		{
			return;
		}
		if (lastKnownPtnWipeNumber != m.wipedPtnCounter)
		{
			UpdateObjectiveText("ge04_obj03", m.wipedPtnCounter, 8);
			lastKnownPtnWipeNumber = m.wipedPtnCounter;
			// Bomber support is granted only on the update where the count changes to exactly 4,
			// and never on the First challenge.
			if (m.wipedPtnCounter == 4 && m.GetCurrentChallenge() != ChallengeType.First)
			{
				AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
				MissionChatter(Portrait.GE_Commander, "cmd_generic07");
			}
		}
		// The count is decremented before it is used in the names, so the seven player waves
		// reveal G_playerReinf6 down to G_playerReinf0.
		if (0 < playerCount && playerReinfTimer + playerDELAY < m.missionTimerSec)
		{
			playerCount--;
			playerReinfTimer = m.missionTimerSec;
			ShowUnitGroup("G_playerReinf" + playerCount);
			AttackMoveToLocation("G_playerReinf" + playerCount, "L_reinf_target" + playerCount, MoveMode.EdgeWalk);
			if (m.GetCurrentChallenge() != ChallengeType.First)
			{
				AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
				MissionChatter(Portrait.GE_Commander, "cmd_reinf");
			}
		}
		// A placeOfPlatoon entry of -1 stops its stream. Slot 5 feeds HQ units, 4 artillery, 3
		// ammo, 2 repair, 1 tanks and 0 infantry.
		if (m.placeOfPlatoon[5] != -1 && 0 < hqCount && hqReinftimer + hqDELAY < m.missionTimerSec)
		{
			hqCount--;
			hqReinftimer = m.missionTimerSec;
			foreach (UnitPrototype hqUnitType in m.hqSpawn)
			{
				tempUnit = CreateUnit(hqUnitType, "L_spawn1", PlayerId.Player2);
				AttackMoveToLocation(tempUnit, "L_reserve", MoveMode.EdgeWalk);
			}
		}
		if (m.placeOfPlatoon[4] != -1 && 0 < artiCount && artiReinfTimer + artiDELAY < m.missionTimerSec)
		{
			artiCount--;
			artiReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype artiUnitType in m.artiSpawn)
			{
				tempUnit = CreateUnit(artiUnitType, "L_spawn1", PlayerId.Player2);
				// Artillery, ammo and repair units attack-move to the marker of the platoon slot
				// they feed.
				AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[4], MoveMode.EdgeWalk);
			}
		}
		if (m.placeOfPlatoon[3] != -1 && 0 < ammoCount && ammoReinfTimer + ammoDELAY < m.missionTimerSec)
		{
			ammoCount--;
			ammoReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype ammoUnitType in m.ammoSpawn)
			{
				tempUnit = CreateUnit(ammoUnitType, "L_spawn3", PlayerId.Player2);
				AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[3], MoveMode.EdgeWalk);
			}
		}
		if (m.placeOfPlatoon[2] != -1 && 0 < repairCount && repairReinfTimer + repairDELAY < m.missionTimerSec)
		{
			repairCount--;
			repairReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype repairUnitType in m.repairSpawn)
			{
				// Repair units are created into group G_pt2 instead of a wave-specific group.
				tempUnit = CreateUnit(repairUnitType, "L_spawn3", PlayerId.Player2, "G_pt2", Mission.CreateUnitFlags.None);
				AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[2], MoveMode.EdgeWalk);
			}
		}
		if (m.placeOfPlatoon[1] != -1 && 0 < tankCount && tankReinfTimer + tankDELAY < m.missionTimerSec)
		{
			tankCount--;
			// Names run from G_tankSpawn2 down to G_tankSpawn0 because the count drops first.
			groupNameToCreateIn = "G_tankSpawn" + tankCount;
			tankReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype tankUnitType in m.tankSpawn)
			{
				CreateUnit(tankUnitType, "L_spawn2", PlayerId.Player2, groupNameToCreateIn, Mission.CreateUnitFlags.None);
			}
			GetUnitGroup(groupNameToCreateIn).type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup(groupNameToCreateIn).helpGivingRadius = 500f;
			// The target is the position of a random player core unit taken once at spawn time.
			AttackMoveToPoint(groupNameToCreateIn, MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition, MoveMode.EdgeWalk);
		}
		if (m.placeOfPlatoon[0] != -1 && 0 < infantryCount && infantryReinfTimer + infantryDELAY < m.missionTimerSec)
		{
			infantryCount--;
			groupNameToCreateIn = "G_infantrySpawn" + infantryCount;
			infantryReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype infantryUnitType in m.infSpawn)
			{
				CreateUnit(infantryUnitType, "L_spawn2", PlayerId.Player2, groupNameToCreateIn, Mission.CreateUnitFlags.None);
			}
			GetUnitGroup(groupNameToCreateIn).type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup(groupNameToCreateIn).helpGivingRadius = 500f;
			AttackMoveToPoint(groupNameToCreateIn, MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition, MoveMode.EdgeWalk);
		}
		// Train and air waves depend on GE04's alive flags rather than on a platoon slot.
		if (m.trainAlive && 0 < trainCount && trainReinfTimer + trainDELAY < m.missionTimerSec)
		{
			trainCount--;
			trainReinfTimer = m.missionTimerSec;
			foreach (UnitPrototype trainUnitType in m.trainSpawn)
			{
				tempUnit = CreateUnit(trainUnitType, "L_spawn1", PlayerId.Player2);
				AttackMoveToLocation(tempUnit, "L_reserve", MoveMode.EdgeWalk);
			}
		}
		if (m.airAlive && 0 < airCount && airReinfTimer + airDELAY < m.missionTimerSec)
		{
			airCount--;
			airReinfTimer = m.missionTimerSec;
			Vector3 serverPosition = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition;
			// The bomber strike is centred on a random player core unit, with a spread of 120.
			int strikeSpreading = 120;
			CallAirStrike(AircraftType.TacBomber, serverPosition, strikeSpreading, PlayerId.Player2);
		}
		// Checking for state 1 makes success and its chatter happen only once.
		if (stateObj3 == 1 && m.wipedPtnCounter == 8)
		{
			SetObjectiveSuccess();
			stateObj3 = 2;
			MissionChatter(Portrait.GE_Commander, "cmd_generic04");
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj3 == 2)
		{
			// Setting state 3 before DestroyObjective keeps a later chatter end from repeating the
			// hand-off.
			stateObj3 = 3;
			m.platoonsWiped = true;
			DestroyObjective();
		}
	}
}
