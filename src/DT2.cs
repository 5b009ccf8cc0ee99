/*
 * Sets up a three-player mission in which Players 1 and 3 are German teammates against Allied
 * Player2. Each of the three gets the same tactical-bomber allotment, and one DT2_Obj1 objective
 * is registered with its text.
 */
using UnityEngine;
using Kite;

public class DT2 : Mission
{
	public DT2()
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
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 4, 4);
        SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 4, 4);
        SetAirSupport(PlayerId.Player3, AircraftType.TacBomber, 4, 4);
        CreateObjective<DT2_Obj1>("obj1 szövege");
	}
}
