/*
 * Marks the depot. When G_depoDefenders is wiped, it succeeds, sets m.obj5Completed on the shared
 * mission and removes itself.
 */
using System;

[Serializable]
public class AL01_Obj5 : ObjectiveLogic
{
	private AL01 m;

	private Marker markerObj5;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		markerObj5 = objective.AddMarker("L_OBJ_depot", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (unitgroup.name == "G_depoDefenders")
		{
			markerObj5.Destroy();
			SetObjectiveSuccess();
			m.obj5Completed = true;
			DestroyObjective();
		}
	}
}
