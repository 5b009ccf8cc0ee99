/*
 * Four-player mission with Players 1 and 3 against Players 2 and 4. At start it hides four Player1
 * command groups and records Player1's unit count. Player1 is defeated when the G_p1_HQ group is
 * wiped out or when Player1 has no units left; OnServerUpdate keeps a seconds counter.
 */
using UnityEngine;
using Kite;

public class nation_xx : Mission
{
	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);

		ShowUnitGroup("G_p1_cmdi", false);
		ShowUnitGroup("G_p1_cmdi_stg44", false);
		ShowUnitGroup("G_p1_cmdt", false);
		ShowUnitGroup("G_p1_cmdt_ace", false);

		// Only the first objective state is set at start; the other three stay at 0.
		this.obj1_state = 1U;

		p1_receivedUnits = GetPlayerUnitCount(PlayerId.Player1);
	}

	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_p1_HQ")
		{
			Defeat();
		}
	}

	internal override void OnUnitDied(ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1)
		{
			// The loss is counted first, and defeat follows when Player1's unit count reads zero
			// after this death.
			p1_lostUnits++;
			if (GetPlayerUnitCount(PlayerId.Player1) == 0)
			{
				Defeat();
			}
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
	}

	internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
	}
	
	internal ulong serverFrameCount;

	internal ulong missionTimerSec;
	
	internal uint obj1_state;

	internal uint obj2_state;

	internal uint obj3_state;

	internal uint obj4_state;

	internal int p1_receivedUnits;

	internal int p1_lostUnits;

	internal Marker[] obj1_marker = new Marker[3];

	internal Marker obj2_marker = new Marker();

	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1UL;
		// missionTimerSec rises by one every GameLogic.serverFPS frames, as serverFrameCount
		// resets each time it reaches that count.
		if (this.serverFrameCount % GameLogic.serverFPS == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
		}
	}
}
