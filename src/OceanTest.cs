/*
 * Test mission that makes Player2 German with a very large tactical-bomber allotment. It calls
 * CallAirStrike five times at start, again each time OnAirstrikeComplete runs, and whenever a unit
 * that is an airborne aircraft dies.
 */
using UnityEngine;
using Kite;

public class OceanTest : Mission
{
	internal override void OnStart()
	{
		SetPlayerNation(PlayerId.Player2, Nation.German);
		
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1000, 1000);
		SetAirSupport(PlayerId.Player2, AircraftType.Recon, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 20);
		
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
	}
	
	protected override void OnServerUpdate() {}
	
	protected void OnAirstrikeComplete(ServerUnit executor, UnitCommand cmd)
	{
		CallAirStrike();
	}

	internal override void OnUnitDied(ServerUnit unit)
	{
		if (unit.IsAirborneAircraft())
		{
			CallAirStrike();
		}
	}
	
	private void CallAirStrike()
	{
	}
}
