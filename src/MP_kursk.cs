using UnityEngine;

/// <summary>
/// Soviet defence and counter-attack: the defend stages (MP_kursk_Obj2 to MP_kursk_Obj4), the
/// attack on L_obj5 (MP_kursk_Obj5) and the three targets L_obj6a to L_obj6c (MP_kursk_Obj6). A
/// target counts as taken once the enemy has no unit left in it and the player has.
/// </summary>
public class MP_kursk : Mission
{
	internal bool obj5groupWiped;

	internal bool obj6completedA;

	internal bool obj6completedB;

	internal bool obj6completedC;

	internal ulong serverFrameCount;

	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		CreateObjective<MP_kursk_Obj2>("su04_obj2");
	}

	private bool IsTaken(string locationName)
	{
		return GetPlayerUnitCount(PlayerId.Player2, locationName) == 0 && GetPlayerUnitCount(PlayerId.Player1, locationName) > 0;
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % 20 != 0)
		{
			return;
		}
		foreach (ObjectiveLogic objective in objectives)
		{
			if (objective is MP_kursk_Obj5)
			{
				obj5groupWiped |= IsTaken("L_obj5");
			}
			else if (objective is MP_kursk_Obj6)
			{
				obj6completedA |= IsTaken("L_obj6a");
				obj6completedB |= IsTaken("L_obj6b");
				obj6completedC |= IsTaken("L_obj6c");
			}
		}
	}
}
