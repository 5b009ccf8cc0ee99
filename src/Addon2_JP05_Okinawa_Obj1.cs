using System;
using System.Collections.Generic;

/// <summary>
/// First objective: stop the American vanguard. A minute after the start its two follow-up
/// groups are shown and attack the hill; with all three groups wiped out the objective succeeds
/// and the mission is won after the closing line.
/// </summary>
[Serializable]
public class Addon2_JP05_Okinawa_Obj1 : ObjectiveLogic
{
	private Addon2_JP05_Okinawa m;

	private readonly List<UnitGroup> attackers = new List<UnitGroup>();

	private bool succeeded;

	public override void OnStart()
	{
		m = (Addon2_JP05_Okinawa)MonoBehaviourSingleton<Mission>.instance;
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		attackers.Add(m.usVanguardGroup);
		attackers.Add(m.add1Group);
		attackers.Add(m.add2Group);
		objective.AddMarker(MissionHelper.GetUnitsCenter(m.usVanguardGroup.units), MarkerType.Attack, MarkerSize.Large);
		StartTimer("obj1_addGroups", 60f);
	}

	public override void OnTimerEnded(string timerName)
	{
		if (timerName == "obj1_addGroups")
		{
			ShowUnitGroup(m.add1Group, true);
			ShowUnitGroup(m.add2Group, true);
			m.add1Group.AttackMoveToPoint(m.hillLoc.position);
			m.add2Group.AttackMoveToPoint(m.hillLoc.position);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (attackers.Remove(unitGroup) && attackers.Count == 0 && !succeeded)
		{
			succeeded = true;
			SetObjectiveSuccess();
			objective.RemoveMarkers();
			MissionChatter(Portrait.JP_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnChatterEnded()
	{
		if (succeeded && MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "cmd_generic03")
		{
			DestroyObjective();
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
