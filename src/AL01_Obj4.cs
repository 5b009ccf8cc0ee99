/*
 * Drives the search for a hidden artillery position. One of four places is picked at random, the
 * support group and both guns are teleported there, and the guns shell the matching ground point;
 * all four candidate places are marked. Entering a wrong place removes its marker and plays a
 * soldier line, while entering the right place removes all four markers. When all three groups are
 * wiped, the ended chatter reveals the next defender groups and starts the landing. Ten mission
 * seconds later, OnServerUpdate moves the camera and removes the objective.
 */
using System;
using System.Linq;

[Serializable]
public class AL01_Obj4 : ObjectiveLogic
{
	private int stateObj4;

	private AL01 m;

	/// <summary>
	/// Suffix of the chosen place, which the location handler checks as 0 to 3. For example, 2
	/// selects L_artiSupport2, L_artiA2, L_artiB2 and L_AG2.
	/// </summary>
	private int randomPlace;

	private Marker marker0Obj3;

	private Marker marker1Obj3;

	private Marker marker2Obj3;

	private Marker marker3Obj3;

	private bool wipedSupport;

	private bool wipedArti1;

	private bool wipedArti2;

	/// <summary>
	/// Mission second at which the landing started. OnServerUpdate compares it against StartDelay.
	/// </summary>
	private ulong startTime;

	private const ulong StartDelay = 10uL;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		stateObj4 = 1;
		IncreaseLevelLimits();
		m.ChangeToNextWeather(100f);
		marker0Obj3 = objective.AddMarker("L_artiSupport0", MarkerType.Examine, MarkerSize.Large);
		marker1Obj3 = objective.AddMarker("L_artiSupport1", MarkerType.Examine, MarkerSize.Large);
		marker2Obj3 = objective.AddMarker("L_artiSupport2", MarkerType.Examine, MarkerSize.Large);
		marker3Obj3 = objective.AddMarker("L_artiSupport3", MarkerType.Examine, MarkerSize.Large);
		randomPlace = Kite.ServerRandom.Range(0, 4);
		ShowUnitGroup("G_artiSupport", true);
		ShowUnitGroup("G_arti1", true);
		ShowUnitGroup("G_arti2", true);
		TeleportGroupInFormation("G_artiSupport", "L_artiSupport" + randomPlace);
		TeleportGroupInFormation("G_arti1", "L_artiA" + randomPlace);
		TeleportGroupInFormation("G_arti2", "L_artiB" + randomPlace);
		AttackGroundToLocation(m.arti1, "L_AG" + randomPlace);
		AttackGroundToLocation(m.arti2, "L_AG" + randomPlace);
		// Outside the first challenge, two paratrooper planes are added, and their actions are
		// reported to m.ParaLanded.
		if (m.GetCurrentChallenge() != ChallengeType.First)
		{
			MissionChatter(Portrait.US_Commander, "al01_cmdr04a");
			AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 2, 2);
			SetAircraftActionListener(m.ParaLanded);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (!wipedSupport && unitgroup.name == "G_artiSupport")
		{
			wipedSupport = true;
		}
		if (!wipedArti1 && unitgroup.name == "G_arti1")
		{
			wipedArti1 = true;
		}
		if (!wipedArti2 && unitgroup.name == "G_arti2")
		{
			wipedArti2 = true;
		}
		if (stateObj4 == 1 && wipedSupport && wipedArti1 && wipedArti2)
		{
			stateObj4 = 2;
			SetObjectiveSuccess();
			MissionChatter(Portrait.US_Commander, "cmd_generic03");
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj4 == 2)
		{
			stateObj4 = 3;
			// The limits are raised a second time here, before the depot, HQ and radar defenders
			// appear.
			IncreaseLevelLimits();
			ShowUnitGroup("G_depoDefenders", true);
			ShowUnitGroup("G_hqDefenders", true);
			ShowUnitGroup("G_radarDefenders", true);
			AttackMoveOnPath("G_patrolVehicle1", "P_patrol1");
			AttackMoveOnPath("G_patrolVehicle2", "P_patrol2");
			m.StartLanding();
			startTime = m.missionTimerSec;
		}
	}

	public override void OnServerUpdate()
	{
		// The work below runs only on frames that are multiples of GameLogic.serverFPS.
		if (m.serverFrameCount % GameLogic.serverFPS != 0L)
		{
			return;
		}
		// Keeps HE ammo at 0.2 or more so the guns keep firing. The ground attack is reissued on
		// each tick while a gun's group survives.
		if (m.arti1.state.resources.ammoHE < 0.2f)
		{
			m.arti1.state.resources.ammoHE = 0.2f;
		}
		if (m.arti2.state.resources.ammoHE < 0.2f)
		{
			m.arti2.state.resources.ammoHE = 0.2f;
		}
		if (!wipedArti1)
		{
			AttackGroundToLocation(m.arti1, "L_AG" + randomPlace);
		}
		if (!wipedArti2)
		{
			AttackGroundToLocation(m.arti2, "L_AG" + randomPlace);
		}
		// Fires only when the timer reads exactly startTime plus 10. For example, a start at 300
		// ends at 310.
		if (stateObj4 == 3 && startTime + StartDelay == m.missionTimerSec)
		{
			stateObj4 = 4;
			MoveCameraToLocation("L_camToLanding");
			DestroyObjective();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Airplanes and units of other players are ignored, so only Player1 ground units reveal
		// places.
		if (unit.prototype.subtype == Subtype.Airplane || unit.state.player != PlayerId.Player1)
		{
			return;
		}
		// Each place is disabled on first entry so that it reacts only once.
		if (locationName == "L_artiSupport0")
		{
			DisableLocation("L_artiSupport0");
			marker0Obj3.Destroy();
			if (randomPlace != 0)
			{
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_not0");
				return;
			}
			marker1Obj3.Destroy();
			marker2Obj3.Destroy();
			marker3Obj3.Destroy();
			return;
		}
		if (locationName == "L_artiSupport1")
		{
			DisableLocation("L_artiSupport1");
			marker1Obj3.Destroy();
			if (randomPlace != 1)
			{
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_not1");
			}
			else
			{
				marker0Obj3.Destroy();
				marker2Obj3.Destroy();
				marker3Obj3.Destroy();
			}
			return;
		}
		if (locationName == "L_artiSupport2")
		{
			DisableLocation("L_artiSupport2");
			marker2Obj3.Destroy();
			if (randomPlace != 2)
			{
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_not2");
				return;
			}
			marker0Obj3.Destroy();
			marker1Obj3.Destroy();
			marker3Obj3.Destroy();
			return;
		}
		if (locationName == "L_artiSupport3")
		{
			DisableLocation("L_artiSupport3");
			marker3Obj3.Destroy();
			if (randomPlace != 3)
			{
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_not3");
				return;
			}
			marker0Obj3.Destroy();
			marker1Obj3.Destroy();
			marker2Obj3.Destroy();
		}
	}
}
