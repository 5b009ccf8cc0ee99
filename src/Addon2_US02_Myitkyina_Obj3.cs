using System;
using System.Collections.Generic;

/// <summary>
/// Last stage: take the airport. Its defence and helper groups, hidden since the start, are
/// shown; when both are wiped out the objective succeeds and the mission is won after the
/// closing line.
/// </summary>
[Serializable]
public class Addon2_US02_Myitkyina_Obj3 : ObjectiveLogic
{
	private bool obj3Success;

	private List<UnitGroup> obj3CheckGroups = new List<UnitGroup>();

	public override void OnStart()
	{
		this.IncreaseLevelLimits();
		this.ShowUnitGroup("G_P2_Obj3_AirportDefenses", true);
		this.ShowUnitGroup("G_P2_Obj3_AirportHelper", true);
		this.obj3CheckGroups.Add(this.GetUnitGroup("G_P2_Obj3_AirportDefenses"));
		this.obj3CheckGroups.Add(this.GetUnitGroup("G_P2_Obj3_AirportHelper"));
		this.objective.AddMarker(MissionHelper.GetUnitGroupsCenter(this.obj3CheckGroups), MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		this.obj3CheckGroups.Remove(wipedGroup);
		if (this.obj3CheckGroups.Count <= 0 && !this.obj3Success)
		{
			this.obj3Success = true;
			this.SetObjectiveSuccess();
			this.objective.RemoveMarkers();
			this.MissionChatter(Portrait.USMC_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		if (this.obj3Success && MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "cmd_generic03")
		{
			this.DestroyObjective();
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
