/*
 * Runs a five-wave defence timed by 20-frame ticks. Each wave is a pair of groups taken from the
 * mission object and sent to two target locations, and the Defend marker moves forward at ticks
 * 140 and 280. When the five primary groups, not the B groups, are wiped out in state 1, the
 * objective succeeds and an end cutscene begins. Each chatter end moves the state from 2 to 5, and
 * after that a chain of named timers drives camera moves, air strikes, plane takeoffs and an enemy
 * band's retreat. The victory speech sets state 6, and its chatter end starts the timer that calls
 * ratings and victory. If a Player2 unit enters L_obj7_fail in state 1, defeat follows after its
 * chatter.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon2_US01_Guadalcanal_Obj7 : ObjectiveLogic
{

	private Addon2_US01_Guadalcanal m;

	/// <summary>
	/// Phase: 1 defending, 2 to 5 cutscene dialogue steps, 6 victory speech playing, 7 victory
	/// timer running, 10 lost and waiting for chatter, 11 failed.
	/// </summary>
	private int stateObj7;

	private Marker markerObj7;

	private bool attack1Wiped;

	private bool attack2Wiped;

	private bool attack3Wiped;

	private bool attack4Wiped;

	private bool attack5Wiped;

	/// <summary>
	/// Tick counter. When it is 0 the wave schedule stops, so OnStart sets it to 1 and tick 280
	/// sets it back to 0.
	/// </summary>
	private int timerObj7;

	/// <summary>
	/// Tick of the second wave. Starting from 1, it comes after 69 increments, which is 1380 server
	/// frames.
	/// </summary>
	private const int WaitUnit = 70;

	/// <summary>
	/// The three planes are looked up by name in the state 2 chatter step. The takeoff timers use
	/// them, and moveCamUp removes them.
	/// </summary>
	private ServerUnit plane1;

	private ServerUnit plane2;

	private ServerUnit plane3;

	public override void OnStart()
	{
		this.stateObj7 = 1;
		this.m = (Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance;
		this.markerObj7 = this.objective.AddMarker("L_obj71mark", MarkerType.Defend, MarkerSize.Large);
		this.SetPlayerForUnitGroup("G_allyObj71", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_allyObj72", PlayerId.Player1);
		this.timerObj7 = 1;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20uL == 0uL && 0 < this.timerObj7)
		{
			this.timerObj7++;
			// The first wave comes at tick 3, two increments or 40 frames after start. This test
			// is separate from the chain below, but no later tick can equal 3.
			if (this.timerObj7 == 3)
			{
				this.ShowUnitGroup(this.m.obj7Att1, true);
				this.ShowUnitGroup(this.m.obj7Att1B, true);
				this.AttackMoveToLocation(this.m.obj7Att1, "L_obj71", MoveMode.EdgeWalk, null);
				this.AttackMoveToLocation(this.m.obj7Att1B, "L_obj71b", MoveMode.EdgeWalk, null);
			}
			if (this.timerObj7 == WaitUnit)
			{
				this.ShowUnitGroup(this.m.obj7Att2, true);
				this.ShowUnitGroup(this.m.obj7Att2B, true);
				this.AttackMoveToLocation(this.m.obj7Att2, "L_obj71", MoveMode.EdgeWalk, null);
				this.AttackMoveToLocation(this.m.obj7Att2B, "L_obj71b", MoveMode.EdgeWalk, null);
			}
			else if (this.timerObj7 == 140)
			{
				this.ShowUnitGroup(this.m.obj7Att3, true);
				this.ShowUnitGroup(this.m.obj7Att3B, true);
				this.AttackMoveToLocation(this.m.obj7Att3, "L_obj72", MoveMode.EdgeWalk, null);
				this.AttackMoveToLocation(this.m.obj7Att3B, "L_obj72b", MoveMode.EdgeWalk, null);
				// From the third wave on, the Defend marker moves to the second position.
				this.markerObj7.Destroy();
				this.markerObj7 = this.objective.AddMarker("L_obj72mark", MarkerType.Defend, MarkerSize.Large);
			}
			else if (this.timerObj7 == 210)
			{
				this.ShowUnitGroup(this.m.obj7Att4, true);
				this.ShowUnitGroup(this.m.obj7Att4B, true);
				this.AttackMoveToLocation(this.m.obj7Att4, "L_obj72", MoveMode.EdgeWalk, null);
				this.AttackMoveToLocation(this.m.obj7Att4B, "L_obj72b", MoveMode.EdgeWalk, null);
			}
			else if (this.timerObj7 == 280)
			{
				// Setting the counter to 0 fails the 0 < timerObj7 test, so this last wave fires
				// only once.
				this.timerObj7 = 0;
				this.markerObj7.Destroy();
				this.markerObj7 = this.objective.AddMarker("L_obj73mark", MarkerType.Defend, MarkerSize.Large);
				this.ShowUnitGroup(this.m.obj7Att5, true);
				this.ShowUnitGroup(this.m.obj7Att5B, true);
				this.AttackMoveToLocation(this.m.obj7Att5, "L_obj73", MoveMode.EdgeWalk, null);
				this.AttackMoveToLocation(this.m.obj7Att5B, "L_obj73b", MoveMode.EdgeWalk, null);
				this.MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_05", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt08", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player2 && locationName == "L_obj7_fail" && this.stateObj7 == 1)
		{
			this.stateObj7 = 10;
			this.MissionChatter(Portrait.USMC_Commander, "a2_cmd_generic19", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// The else-if chain sets at most one flag per event. B-group wipe-outs match no branch and
		// never count toward success.
		if (!this.attack1Wiped && wipedGroup == this.m.obj7Att1)
		{
			this.attack1Wiped = true;
		}
		else if (!this.attack2Wiped && wipedGroup == this.m.obj7Att2)
		{
			this.attack2Wiped = true;
		}
		else if (!this.attack3Wiped && wipedGroup == this.m.obj7Att3)
		{
			this.attack3Wiped = true;
		}
		else if (!this.attack4Wiped && wipedGroup == this.m.obj7Att4)
		{
			this.attack4Wiped = true;
		}
		else if (!this.attack5Wiped && wipedGroup == this.m.obj7Att5)
		{
			this.attack5Wiped = true;
		}
		if (this.stateObj7 == 1 && this.attack1Wiped && this.attack2Wiped && this.attack3Wiped && this.attack4Wiped && this.attack5Wiped)
		{
			this.StartingEndCutscene();
		}
	}

	/// <summary>
	/// Sets state 2 before queuing chatter, so that chatter's end runs the first dialogue step. The
	/// camera then shows all enemy units and areas beyond the level limits, and startCamMoves
	/// begins the camera moves 2 seconds later.
	/// </summary>
	private void StartingEndCutscene()
	{
		this.stateObj7 = 2;
		this.markerObj7.Destroy();
		this.SetObjectiveSuccess();
		this.MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_06", 0f, 2f, MissionVoiceMode.Normal);
		this.m.EnableCameraCutsceneMode();
		this.m.cutsceneCamera.isAllEnemyUnitVisible = true;
		this.m.cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
		base.StartTimer("startCamMoves", 2f, null);
	}

	public override void OnChatterEnded()
	{
		// Each dialogue branch moves the state forward and queues one line, so the end of that
		// line runs the next branch. The chain is redneck_06, then sgt09, then redneck_07, then
		// the state 4 clean-up, which hands off to timers.
		if (this.stateObj7 == 2)
		{
			this.stateObj7 = 3;
			this.MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt09", 0f, 2f, MissionVoiceMode.Normal);
			this.ShowUnitGroup("G_airplanes_onGround", true);
			List<ServerUnit> units = this.GetUnitGroup("G_airplanes_onGround").units;
			using (List<ServerUnit>.Enumerator enumerator = units.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					current.Teleport(current.ServerPosition, false);
				}
			}
			this.plane1 = this.GetUnitByName("US_SBD3_t1");
			this.plane2 = this.GetUnitByName("US_SBD3_t2");
			this.plane3 = this.GetUnitByName("US_SBD3_t3");
		}
		else if (this.stateObj7 == 3)
		{
			this.stateObj7 = 4;
			this.MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_07", 0f, 2f, MissionVoiceMode.Normal);
			this.SetAirSupport(PlayerId.Player3, AircraftType.TacBomber, 30, 30);
		}
		else if (this.stateObj7 == 4)
		{
			this.stateObj7 = 5;
			// Removes every unit inside L_endRemoveOthers that is not Player4's and is a vehicle,
			// infantry, or armor other than a sandbag installation. The location test skips
			// removal when the lookup gives no live object.
			Location location = GetLocation("L_endRemoveOthers");
			using (List<ServerUnit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					if (current != null)
					{
						if (current.state.player != PlayerId.Player4)
						{
							if (current.prototype.type == UnitType.Vehicle || current.prototype.type == UnitType.Infantry || (current.prototype.type == UnitType.Armor && current.prototype.subtype != Subtype.SandbagInstallation))
							{
								Vector3 serverPosition = current.ServerPosition;
								if (location && location.IsInLocation(serverPosition))
								{
									this.RemoveUnit(current);
								}
							}
						}
					}
				}
			}
			// Worked timeline from here: cutsceneEnabledWait at 2s, toAttackers at 6s, svenkEnded
			// at 16s, and victorySpeech at 33s.
			base.StartTimer("tacbomb1", 1.5f, null);
			base.StartTimer("cutsceneEnabledWait", 2f, null);
		}
		else if (this.stateObj7 == 6)
		{
			// Reached when the victory speech set in the victorySpeech timer ends. The 3-second
			// victory timer then finishes the mission.
			this.stateObj7 = 7;
			base.StartTimer("victory", 3f, null);
		}
		else if (this.stateObj7 == 10)
		{
			this.stateObj7 = 11;
			this.SetObjectiveFailed();
			this.Defeat();
		}
	}

	/// <summary>
	/// Each named timer runs one cutscene step and often starts the next ones. The startCamMoves
	/// and startTurn pair runs on its own track, starting 2 seconds after success.
	/// </summary>
	public override void OnTimerEnded(string timerString)
	{
		if (timerString == "startCamMoves")
		{
			this.m.cutsceneCamera.TeleportTo(GetLocation("L_cam00").position, new float?(-15f), new float?(1f), null);
			base.StartTimer("startTurn", 2.1f, null);
		}
		else if (timerString == "startTurn")
		{
			this.m.cutsceneCamera.TurnTo(15f, 9f, null);
		}
		else if (timerString == "tacbomb1")
		{
			base.CallAirStrike(AircraftType.TacBomber, GetLocation("L_tac_target3").position, -90f, PlayerId.Player3, null, null, null, null);
		}
		else if (timerString == "cutsceneEnabledWait")
		{
			this.m.cutsceneCamera.TeleportTo(GetLocation("L_endCam1").position, new float?(-25f), new float?(0.5f), null);
			this.MissionChatter(Portrait.Narration, "a2_us01_narr01", 0f, 7f, MissionVoiceMode.Normal);
			base.StartTimer("tacbomb2", 2f, null);
			base.StartTimer("timer_takeoff1", 3.5f, null);
			base.StartTimer("toAttackers", 4f, null);
		}
		else if (timerString == "tacbomb2")
		{
			base.CallAirStrike(AircraftType.TacBomber, GetLocation("L_tac_target2").position, -90f, PlayerId.Player3, null, null, null, null);
		}
		else if (timerString == "timer_takeoff1")
		{
			// Needs plane1 to have been set in the state 2 dialogue step, which always comes
			// before this timer is started.
			this.plane1.ExecuteCommand(this.m.cmdFspline1, true);
		}
		else if (timerString == "toAttackers")
		{
			this.m.cutsceneCamera.MoveToPoint(GetLocation("L_endCam2").position, 10f, null);
			this.ShowUnitGroup("G_JP_endBand", true);
			this.MoveToLocation("G_JP_endBand", "L_endBandDest", MoveMode.EdgeWalk, null, -1);
			base.StartTimer("tacbomb3", 1f, null);
			base.StartTimer("timer_takeoff2", 3f, null);
			base.StartTimer("svenkEnded", 10f, null);
		}
		else if (timerString == "tacbomb3")
		{
			base.CallAirStrike(AircraftType.TacBomber, GetLocation("L_tac_target1").position, -90f, PlayerId.Player3, null, null, null, null);
		}
		else if (timerString == "timer_takeoff2")
		{
			this.plane2.ExecuteCommand(this.m.cmdFspline2, true);
			// The third plane takes off 3.5 seconds after the second, which is 6.5 seconds after
			// toAttackers.
			base.StartTimer("timer_takeoff3", 3.5f, null);
		}
		else if (timerString == "timer_takeoff3")
		{
			this.plane3.ExecuteCommand(this.m.cmdFspline3, true);
		}
		else if (timerString == "svenkEnded")
		{
			this.m.cutsceneCamera.TeleportTo(GetLocation("L_camStartMove").position, new float?(0f), new float?(1f), null);
			base.StartTimer("moveCamUp", 4f, null);
			base.StartTimer("japsOut", 11f, null);
			base.StartTimer("victorySpeech", 17f, null);
		}
		else if (timerString == "moveCamUp")
		{
			this.m.cutsceneCamera.MoveToPoint(GetLocation("L_camEndMove").position, 4f, null);
			// The planes are removed while the camera moves up.
			this.RemoveUnit(this.plane1);
			this.RemoveUnit(this.plane2);
			this.RemoveUnit(this.plane3);
		}
		else if (timerString == "japsOut")
		{
			this.MoveToLocation("G_JP_endBand", "L_endBandDest2", MoveMode.EdgeWalk, null, -1);
		}
		else if (timerString == "victorySpeech")
		{
			// State 6 is set before the commander line, so that line's end starts the victory
			// timer.
			this.stateObj7 = 6;
			this.MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr06", 0f, 2f, MissionVoiceMode.Radio);
		}
		else if (timerString == "victory")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
