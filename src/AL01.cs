using UnityEngine;

/// <summary>
/// Allied airborne mission: the paratroopers blow the two bridges (AL01_Obj2), then the chain of
/// objectives leads to the landing, after which the depot, headquarters and radar
/// (AL01_Obj5 to AL01_Obj7) are taken; with all three done the mission is won.
/// </summary>
public class AL01 : Mission
{
	public UnitPrototype bridge1Proto;

	public UnitPrototype bridge2Proto;

	public UnitPrototype tntProto;

	/// <summary>
	/// The paratrooper groups G_f1 to G_f6, at indexes 1 to 6.
	/// </summary>
	internal UnitGroup[] paraGr = new UnitGroup[7];

	internal ServerUnit officerP1;

	internal ServerUnit arti1;

	internal ServerUnit arti2;

	internal int firstWipeProgress;

	internal bool obj5Completed;

	internal bool obj6Completed;

	internal bool obj7Completed;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	private bool landingStarted;

	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		for (int i = 1; i < paraGr.Length; i++)
		{
			paraGr[i] = GetUnitGroup("G_f" + i);
		}
		officerP1 = GetUnitGroup("G_officer").units[0];
		arti1 = GetUnitGroup("G_arti1").units[0];
		arti2 = GetUnitGroup("G_arti2").units[0];
		CreateObjective<AL01_Obj2>("al01_obj2");
	}

	/// <summary>
	/// The landing opens the last stage: the three optional targets become objectives.
	/// </summary>
	internal void StartLanding()
	{
		if (landingStarted)
		{
			return;
		}
		landingStarted = true;
		CreateObjective<AL01_Obj5>("al01_obj5");
		CreateObjective<AL01_Obj6>("al01_obj6");
		CreateObjective<AL01_Obj7>("al01_obj7");
	}

	/// <summary>
	/// Landed paratroopers join the officer's group under the player's command.
	/// </summary>
	internal void ParaLanded(ServerUnit executor, UnitCommand command)
	{
		if (executor.state.player == PlayerId.Player1 && executor.unitGroup != officerP1.unitGroup)
		{
			SetUnitGroup(executor, officerP1.unitGroup);
		}
	}

	/// <summary>
	/// Counts whole seconds at 20 server frames per second; wins once the three last objectives
	/// are done.
	/// </summary>
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % GameLogic.serverFPS == 0)
		{
			missionTimerSec++;
			if (obj5Completed && obj6Completed && obj7Completed)
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			}
		}
	}
}
