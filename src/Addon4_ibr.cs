/*
 * Sets up a seven-player campaign mission and, one second into the server's run, sends a named
 * unit group on an attack-move to a location. OnStart fixes teams, nations, countries and air
 * support. OnServerUpdate turns per-frame ticks into whole seconds using the two counters at the
 * end of the class.
 */
using UnityEngine;
using Kite;

public class Addon4_ibr : Mission
{
	internal override void OnStart()
	{
		// Marks the meta game as running the Addon4 campaign pack before any player is configured.
		MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.Addon4;
		Debug.Log(string.Format("<color=white>Script: '{0}', General: {1}, Challenge: {2}, Easy mode: {3}.</color>\n", new object[]
		{
			this,
			MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral(),
			MetaGameSingleton<MetaGame>.instance.currentChallenge,
			GameLogic.instance.isEasyMode
		}));
		// Player2 is alone on Team2, while Players 1 and 3 to 7 share Team1.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player6, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player7, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.Russian);
		SetPlayerNation(PlayerId.Player4, Nation.Russian);
		SetPlayerNation(PlayerId.Player5, Nation.Russian);
		SetPlayerNation(PlayerId.Player6, Nation.Russian);
		SetPlayerNation(PlayerId.Player7, Nation.Russian);
		SetPlayerCountry(PlayerId.Player1, Country.Italy);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player4, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player5, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player6, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player7, Country.SovietUnion);
		// Players 1 and 2 get the same two numbers for all four aircraft types, and Players 3 to 7
		// get no air support call here.
		SetAirSupport(PlayerId.Player1, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 10);
		SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 10, 10);
		SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 10, 10);
		SetAirSupport(PlayerId.Player2, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 10);
		SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 10, 10);
		SetAirSupport(PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 10);
	}

	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1UL;
		// serverFrameCount counts up to GameLogic.serverFPS and resets, so missionTimerSec rises
		// once per serverFPS frames; if serverFPS were 20, frame 20 makes it 1 and frame 40 makes
		// it 2.
		if (this.serverFrameCount % GameLogic.serverFPS == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
			// The attack-move fires once, on the first second tick; every later second passes this
			// check without acting.
			if (this.missionTimerSec == 1UL)
			{
				AttackMoveToLocation("G_jp_szuronyosok", "L_dest", MoveMode.Normal, null);
			}
		}
	}

	private ulong serverFrameCount;

	private ulong missionTimerSec;
}
