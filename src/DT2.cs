using UnityEngine;
using Kite;

/// <summary>
/// Test mission with a German Player1 and Player3 against an Allied Player2, each with 4 tactical
/// bombers.
/// </summary>
public class DT2 : Mission
{
	public DT2()
	{
	}

	internal override void OnStart()
	{
		Mission.SetPlayerTeam(Mission.PlayerId.Player1, Mission.TeamId.Team1);
		Mission.SetPlayerTeam(Mission.PlayerId.Player2, Mission.TeamId.Team2);
		Mission.SetPlayerTeam(Mission.PlayerId.Player3, Mission.TeamId.Team1);
		Mission.SetPlayerNation(Mission.PlayerId.Player1, Nation.German);
		Mission.SetPlayerNation(Mission.PlayerId.Player2, Nation.Allied);
		Mission.SetPlayerNation(Mission.PlayerId.Player3, Nation.German);
        SetAirSupport(Mission.PlayerId.Player1, AircraftType.TacBomber, 4, 4);
        SetAirSupport(Mission.PlayerId.Player2, AircraftType.TacBomber, 4, 4);
        SetAirSupport(Mission.PlayerId.Player3, AircraftType.TacBomber, 4, 4);
        // Creates one objective with this text.
        CreateObjective<DT2_Obj1>("obj1 szövege");
	}
}
