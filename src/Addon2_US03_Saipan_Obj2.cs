using System;

/// <summary>
/// Objective 2: wipe out the enemy groups of this stage (named with "obj2"); with the last one
/// gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj2 : WipeOutGroupsObjective
{
	private Addon2_US03_Saipan m;

	internal override string groupNameFilter { get { return "obj2"; } }

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.secondObjective = objective;
		base.OnStart();
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}
}
