/*
 * One-player test mission that makes Player1 Allied, grants tactical-bomber air support and logs a
 * line when OnAirstrikeComplete is called. Its other mission event handlers are overridden with
 * empty bodies.
 */
using UnityEngine;
using Kite;

public class DinoTest : Mission
{
	public DinoTest()
	{
	}

	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 20);
	}

	internal override void OnUnitDied(ServerUnit unit)
	{
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
	}

	internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
	}

	protected override void OnServerUpdate()
	{
	}

	protected void OnAirstrikeComplete(ServerUnit executor, UnitCommand cmd)
	{
		Debug.Log("Mission: Airstrike Complete\n");
	}
}
