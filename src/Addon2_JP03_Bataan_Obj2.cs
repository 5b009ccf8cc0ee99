using System;

/// <summary>
/// Second objective: clear the enemy groups of objective 2 ("obj2" in their names), which the
/// mission hid at the start; with the last one gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj2 : WipeOutGroupsObjective
{
	private Addon2_JP03_Bataan m;

	internal override string groupNameFilter { get { return "obj2"; } }

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		m.secondObjective = objective;
		base.OnStart();
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}
}
