using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Play test of the Guadalcanal landing: once the main force has left its boats, the landed
/// units are split into infantry and vehicles, and each objective marker that appears is
/// attacked by both, nearest marker first.
/// </summary>
public class Addon2_US01_Guadalcanal_MissionTest : MissionTest
{
	private TestControlGroup infantry;

	private TestControlGroup vehicles;

	private readonly List<Marker> markers = new List<Marker>();

	private bool mainForceLanded;

	protected override void OnServerStart()
	{
		infantry = CreateTestControlGroup();
		vehicles = CreateTestControlGroup();
	}

	internal void OnMainForceArrivedAtBeach(List<ServerUnit> landedUnits)
	{
		mainForceLanded = true;
		infantry.AddUnits(GetInfantryFromList(landedUnits));
		vehicles.AddUnits(GetCombatVehiclesFromList(landedUnits));
		AddMedkitUsers(infantry.units);
		AttackNearestMarker();
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		markers.Add(marker);
		AttackNearestMarker();
	}

	internal override void OnMarkerDestroyed(Marker marker)
	{
		markers.Remove(marker);
		AttackNearestMarker();
	}

	private void AttackNearestMarker()
	{
		if (!mainForceLanded || markers.Count == 0)
		{
			return;
		}
		List<ServerUnit> units = infantry.units.Concat(vehicles.units).Where(u => !u.isDead).ToList();
		if (units.Count == 0)
		{
			return;
		}
		Vector3 center = GetUnitListCenter(units);
		Marker target = markers.OrderBy(m => (m.position - center).sqrMagnitude).First();
		AttackMoveToPoint(infantry.units, target.position, false);
		AttackMoveToPoint(vehicles.units, target.position, false);
	}
}
