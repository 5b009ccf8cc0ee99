/*
 * Marks the radar. When G_radarDefenders is wiped, it succeeds, sets m.obj7Completed on the shared
 * mission and removes itself.
 */
using System;

[Serializable]
public class AL01_Obj7 : ObjectiveLogic
{
	private AL01 m;

	private Marker markerObj7;

	public override void OnStart()
	{
		m = ((AL01)MonoBehaviourSingleton<Mission>.instance);
		markerObj7 = objective.AddMarker("L_OBJ_radar", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (unitgroup.name == "G_radarDefenders")
		{
			markerObj7.Destroy();
			SetObjectiveSuccess();
			m.obj7Completed = true;
			DestroyObjective();
		}
	}
}
