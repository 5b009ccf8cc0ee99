/*
 * Marks the HQ. When G_hqDefenders is wiped, it succeeds, sets m.obj6Completed on the shared
 * mission and removes itself.
 */
using System;

[Serializable]
public class AL01_Obj6 : ObjectiveLogic
{
	private AL01 m;

	private Marker markerObj6;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		markerObj6 = objective.AddMarker("L_OBJ_hq", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (unitgroup.name == "G_hqDefenders")
		{
			markerObj6.Destroy();
			SetObjectiveSuccess();
			m.obj6Completed = true;
			DestroyObjective();
		}
	}
}
