/*
 * Test mission with Germany (Players 1 and 3) against Great Britain (Player2). After initializing
 * skills it seeds the server random generator with 0. One second later it launches a single
 * tactical-bomber strike for Player2 at L_Airstrike and keeps the returned aircraft in
 * monitoredAircraft.
 */
using UnityEngine;
using Kite;

public class ZalsanexTest : Mission
{
	public ZalsanexTest()
	{
	}
	
	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerCountry(PlayerId.Player1, Country.Germany);
		SetPlayerCountry(PlayerId.Player2, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player3, Country.Germany);
		
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		ServerRandom.SetSeed(0);
		
		DelayCall(1f, () =>
		{
			AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
			monitoredAircraft = CallAirStrike(AircraftType.TacBomber, "L_Airstrike", PlayerId.Player2, null, null);
			// Right after launch the aircraft's ammunition is changed: AP bombs are set to 0 and
			// HE to 0.05.
			monitoredAircraft.state.resources.ammoAPBomb = 0f;
			monitoredAircraft.state.resources.ammoHE = 0.05f;
		});
	}
	
	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % 20UL == 0UL)
		{
				
		}
	}

	internal override void OnUnitDied(ServerUnit unit)
	{
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
	}

	internal override void OnTimerEnded(string timerName)
	{
	}

	internal void OnObjectiveCompleted(Objective objective)
	{
	}

	private ulong serverFrameCount;

	private ServerUnit monitoredAircraft;
}
