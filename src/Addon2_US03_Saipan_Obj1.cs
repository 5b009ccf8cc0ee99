using System;

/// <summary>
/// Objective 1: wipe out the enemy groups of this stage (named with "obj1_Beach"); with the last one
/// gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj1 : WipeOutGroupsObjective
{
	private Addon2_US03_Saipan m;

	internal override string groupNameFilter { get { return "obj1_Beach"; } }

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.firstObjective = objective;
		m.playerStarterUnitCount = GetUnitGroup("G_player1_Core").GetActiveUnitCount(true, false);
		base.OnStart();
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}
}
