using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Play test of Saipan: the core group, and the paratroopers and Shermans as they land, attack
/// the newest objective marker; landed infantry uses its medkits.
/// </summary>
public class Addon2_US03_Saipan_MissionTest : MissionTest
{
	private TestControlGroup attackers;

	private Vector3? target;

	protected override void OnServerStart()
	{
		attackers = CreateTestControlGroup();
		attackers.AddUnits(GetUnitGroup("G_player1_Core").units);
		AddMedkitUsers(GetInfantryFromList(attackers.units));
	}

	internal void OnParatrooperLanded(ServerUnit unit)
	{
		Join(unit);
		AddMedkitUsers(new List<ServerUnit> { unit });
	}

	internal void OnShermanLanded(ServerUnit unit)
	{
		Join(unit);
	}

	private void Join(ServerUnit unit)
	{
		attackers.AddUnits(new List<ServerUnit> { unit });
		if (target.HasValue)
		{
			AttackMoveToPoint(unit, target.Value, false);
		}
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		target = marker.position;
		AttackMoveToPoint(attackers.units.Where(u => !u.isDead).ToList(), marker.position, false);
	}
}
