using System;

/// <summary>
/// Objective 3: wipe out the enemy groups of this stage (named with "obj3"); with the last one
/// gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj3 : WipeOutGroupsObjective
{
	private Addon2_US03_Saipan m;

	internal override string groupNameFilter { get { return "obj3"; } }

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.thirdObjective = objective;
		base.OnStart();
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}
}
