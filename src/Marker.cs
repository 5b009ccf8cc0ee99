/*
 * Holds one objective marker's data. Destroy detaches it from its owning Objective, which posts
 * the removal event, and tells the mission test harness when auto-testing is on.
 */
using UnityEngine;
using Kite;

public class Marker
{
	public void Destroy()
	{
        if (objective != null)
        {
    		objective.RemoveMarker(this);
        }
        if (GameLogic.instance.autotestEnabled)
        {
            MonoBehaviourSingleton<MissionTest>.instance.OnMarkerDestroyed(this);
        }
	}

	internal Objective objective;

	internal MarkerType type;

	internal MarkerSize size;

	internal MarkerMode mode;

	internal Vector3 position;
}
