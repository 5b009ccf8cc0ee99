using System;

/// <summary>
/// The second objective: wipe out the enemy groups of objective 2 ("obj2" in their names); with
/// the last one gone, or on skipping, the mission completes the objective.
/// </summary>
[Serializable]
public class Addon4_AX03_Kasserine_OBJ2 : WipeOutGroupsObjective
{
	private Addon4_AX03_Kasserine m;

	internal override string groupNameFilter { get { return "obj2"; } }

	public override void OnStart()
	{
		m = (Addon4_AX03_Kasserine)MonoBehaviourSingleton<Mission>.instance;
		m.secondObjective = objective;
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
