/*
 * Drives the town-capture objective. On start it marks the town, sends a patrol and an attack
 * group on their way, and starts a tutorial. The first Player1 unit to reach L_nearTown starts a
 * second tutorial. Wiping all three town defence groups succeeds, after which ended chatters step
 * through two commander lines and then hand over to AL01_Obj4.
 */
using System;

[Serializable]
public class AL01_Obj3 : ObjectiveLogic
{
	/// <summary>
	/// 1 while active, 2 to 4 while the closing lines play, and 5 after AL01_Obj4 is created.
	/// </summary>
	private int stateObj3;

	private Marker markerObj3;

	private bool steppedInTown;

	private bool wipedA;

	private bool wipedB;

	private bool wipedC;

	private AL01 m;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		stateObj3 = 1;
		IncreaseLevelLimits();
		markerObj3 = objective.AddMarker("L_town", MarkerType.Attack, MarkerSize.Large);
		m.ChangeToNextWeather(100f);
		AttackMoveOnPath("G_townDefC", "P_townPatLoop1", MoveMode.Patrol);
		ShowUnitGroup("G_southGeAttack", true);
		ShowUnitGroup("G_northParaSquad", true);
		ShowUnitGroup("G_southParaSquad", true);
		AttackMoveToLocation("G_southGeAttack", "L_southSquadFound");
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.LightVegetationMidcore);
	}

	/// <summary>
	/// Each path completion calls the other method, so G_townDefA keeps alternating between
	/// P_townPat1b and P_townPat1a.
	/// </summary>
	private void ThereDefA(UnitGroup unitGroup)
	{
		AttackMoveOnPath("G_townDefA", "P_townPat1b", MoveMode.Patrol, BackDefA);
	}

	private void BackDefA(UnitGroup unitGroup)
	{
		AttackMoveOnPath("G_townDefA", "P_townPat1a", MoveMode.Patrol, ThereDefA);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (!steppedInTown && unit.state.player == PlayerId.Player1 && locationName == "L_nearTown")
		{
			steppedInTown = true;
			// Disabling the location, together with steppedInTown, keeps the tutorial from
			// starting again.
			DisableLocation("L_nearTown");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (unitgroup.name == "G_townDefA")
		{
			wipedA = true;
		}
		if (unitgroup.name == "G_townDefB")
		{
			wipedB = true;
		}
		if (unitgroup.name == "G_townDefC")
		{
			wipedC = true;
		}
		// The flags persist, so the groups can be wiped in any order. The stage check stops
		// success from repeating.
		if (stateObj3 == 1 && wipedA && wipedB && wipedC)
		{
			stateObj3 = 2;
			markerObj3.Destroy();
			SetObjectiveSuccess();
			MissionChatter(Portrait.US_Commander, "cmd_generic04");
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj3 == 2)
		{
			stateObj3 = 3;
			MissionChatter(Portrait.US_Commander, "al01_cmdr03");
		}
		else if (stateObj3 == 3)
		{
			stateObj3 = 4;
			MissionChatter(Portrait.US_Commander, "al01_cmdr04");
		}
		else if (stateObj3 == 4)
		{
			stateObj3 = 5;
			CreateObjective<AL01_Obj4>("al01_obj4");
			DestroyObjective();
		}
	}
}
