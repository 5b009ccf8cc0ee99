using UnityEngine;

/// <summary>
/// The feedback of an aircraft; its beacon marks the plane while the player aims its order.
/// </summary>
public class AircraftFeedback : VehicleFeedback
{
	public GameObject beacon;

	internal void ShowBeacon(bool show)
	{
		if (beacon)
		{
			beacon.SetActive(show);
		}
	}
}
