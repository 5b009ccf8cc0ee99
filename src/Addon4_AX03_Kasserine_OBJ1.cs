using System;

/// <summary>
/// The first objective: wipe out the enemy groups of objective 1 ("obj1" in their names); with
/// the last one gone, or on skipping, the mission completes the objective.
/// </summary>
[Serializable]
public class Addon4_AX03_Kasserine_OBJ1 : WipeOutGroupsObjective
{
	private Addon4_AX03_Kasserine m;

	internal override string groupNameFilter { get { return "obj1"; } }

	public override void OnStart()
	{
		m = (Addon4_AX03_Kasserine)MonoBehaviourSingleton<Mission>.instance;
		m.firstObjective = objective;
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
