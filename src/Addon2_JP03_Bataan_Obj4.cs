using System;

/// <summary>
/// Fourth objective: destroy the enemy groups of objective 4; the text counts the destroyed
/// groups, and with the last one gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj4 : WipeOutGroupsObjective
{
	private Addon2_JP03_Bataan m;

	private int destroyedCount;

	internal override string groupNameFilter { get { return "obj4"; } }

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		m.fourthObjective = objective;
		base.OnStart();
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (m.fourthObjective == objective)
		{
			base.OnUnitGroupWipedOut(unitGroup);
		}
	}

	internal override void OnEnemyGroupWipedOut()
	{
		destroyedCount++;
		UpdateObjectiveText("a2_jp03_obj4", destroyedCount);
	}

	internal override void Complete()
	{
		m.OnObjectiveCompleted(objective);
	}
}
