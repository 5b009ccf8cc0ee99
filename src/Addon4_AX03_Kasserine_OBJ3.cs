using System;

/// <summary>
/// The third objective: wipe out the enemy groups of objective 3 ("obj3" in their names); with
/// the last one gone, or on skipping, the mission completes the objective.
/// </summary>
[Serializable]
public class Addon4_AX03_Kasserine_OBJ3 : WipeOutGroupsObjective
{
	private Addon4_AX03_Kasserine m;

	internal override string groupNameFilter { get { return "obj3"; } }

	public override void OnStart()
	{
		m = (Addon4_AX03_Kasserine)MonoBehaviourSingleton<Mission>.instance;
		m.thirdObjectvie = objective;
		base.OnStart();
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}

	public override void OnSkipObjective()
	{
		Complete();
	}
}
