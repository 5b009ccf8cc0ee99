/*
 * Multiplayer mission logic for skirmish games in domination (GameType.Normal) or classic mode.
 * OnStart settles the game type, returns early on naval levels, and in classic mode names
 * reinforcement groups and zeppelins. It then gives computer players' groups to skirmish AIs,
 * turns the lobby's defeat time into frames and sets air support for the mode. Each team's defeat
 * timer is a start frame in teamDefeatTimers, with -1 meaning stopped. StartDefeatTimer and
 * StopDefeatTimer set and clear these and post events, and OnServerUpdate compares elapsed frames
 * with maxDefeatTime every frame to end the game.
 */
using UnityEngine;
using Kite;
using System.Collections.Generic;
using System.Linq;

public class MP : Mission
{
	internal override void OnStart()
	{
        // Both auto-test overrides run before gameType is cached, so every later branch sees the
        // forced type; when both apply, the skirmish test wins because it is checked last.
        if (MissionHelper.IsDominationBuyingLogicTest())
        {
            Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
        }
        if (MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest)
        {
            Multiplayer.instance.lobbySettings.gameType = SkirmishAutoTestManager.CurrentTest.GameType;
        }
        gameType = Multiplayer.instance.lobbySettings.gameType;
		// On naval levels only gameType is set and maxDefeatTime stays 0. StartDefeatTimer then
		// never starts a timer and StopDefeatTimer returns at once.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
		{
			return;
		}
		if (gameType == GameType.Classic)
		{
			this.InitZeppelinGroupNames();
		}
        MissionHelper.instance.InitMultiplayerGame();
        GameLogic.instance.skirmishEventManager = new SkirmishEventManager();
        // The static AI setting is copied from the public field before any classic AI is created
        // below.
        ClassicSkirmishAI.numberOfCapturerGroups = this.numOfCapturerGroupsInClassic;
        // Each computer player's groups go to the skirmish AI of its team (made for the first one).
        foreach (Player player in GameLogic.instance.players.Where(p => p.control == Player.ControlType.Computer))
        {
            List<UnitGroup> groups = GameLogic.instance.unitGroups.Values.Where(g => g.GetPlayerID() == player.ident).ToList();
            if (gameType == GameType.Classic) GameLogic.instance.GetCreateClassicSkirmishAI(player.team, groups);
            else GameLogic.instance.GetCreateNormalSkirmishAI(player.team, groups);
        }
        // The lobby's index selects a minute count, ×60 makes seconds and ×serverFPS makes frames;
        // for example 5 minutes at 20 frames per second gives 6000. A table entry of 0 leaves
        // maxDefeatTime 0, which turns the timers off.
        this.maxDefeatTime = (int)((float)(GameParams.multiplayerTimeUntilDefeat[(int)Multiplayer.instance.lobbySettings.timeUntilDefeat] * 60) * GameLogic.serverFPS);
		//<===========                   DOMINATION            ================>
		if (gameType == GameType.Normal)
		{
			// Only non-null, non-neutral slots count. With 4 such players each gets 480 / 4 = 120
			// units, and with none the limit is left as it was, which avoids dividing by zero.
			int playerCount = 0;
            for (int i = 0; i < GameLogic.instance.players.Count; i++)
            {
                if (GameLogic.instance.players[i] != null && GameLogic.instance.players[i].control != Player.ControlType.Neutral)
                {
                    playerCount++;
                }
            }
			if (playerCount > 0)
			{
                GameLogic.instance.unitCountLimit = 480 / playerCount;
			}
            // In domination all 8 slots, filled or empty, get zero of every aircraft type.
            for (int i = 0; i < 8; i++)
            {
                SetAirSupport((PlayerId)i, AircraftType.TacBomber, 0, 0);
                SetAirSupport((PlayerId)i, AircraftType.Recon, 0, 0);
                SetAirSupport((PlayerId)i, AircraftType.HeavyBomber, 0, 0);
                SetAirSupport((PlayerId)i, AircraftType.ParatrooperPlane, 0, 0);
            }
		}
		else //<===========                   CLASSIC            ================>
		{
            for (int i = 0; i < 8; i++)
            {
                // In classic only human or computer slots are set, and recon is the only type with
                // a nonzero allotment.
                if (Multiplayer.instance.lobbySettings.IsHuman(i) || Multiplayer.instance.lobbySettings.IsComputer(i))
                {
                    SetAirSupport((PlayerId)i, AircraftType.TacBomber, 0, 0);
                    SetAirSupport((PlayerId)i, AircraftType.Recon, 2, 2);
                    SetAirSupport((PlayerId)i, AircraftType.HeavyBomber, 0, 0);
                    SetAirSupport((PlayerId)i, AircraftType.ParatrooperPlane, 0, 0);
                }
            }
		}
		// Only classic starts both teams' timers here, and each call does nothing until the game's
		// start countdown has ended.
		if (gameType == GameType.Classic)
		{
			StartDefeatTimer(TeamId.Team1);
			StartDefeatTimer(TeamId.Team2);
		}
	}

	private void InitZeppelinGroupNames()
	{
        // Visits every unit group but renames only reinforcement groups.
        using (Dictionary<string, UnitGroup>.ValueCollection.Enumerator enumerator = GameLogic.instance.unitGroups.Values.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                UnitGroup unitGroup = enumerator.Current;
                if (unitGroup.reinforcement != ReinforcementType.None)
                {
                    string colourName = string.Empty;
                    int reinforcementGroupIndex = unitGroup.reinforcementGroupIndex;
                    // Indices 0 to 9 map to ten colour names. Any other index leaves colourName
                    // empty, so the group becomes "ZeppelinGroup_" and its zeppelins "Zeppelin__1"
                    // and so on.
                    switch (reinforcementGroupIndex)
                    {
                        case 0:
                            colourName = "Red";
                            break;
                        case 1:
                            colourName = "Green";
                            break;
                        case 2:
                            colourName = "Blue";
                            break;
                        case 3:
                            colourName = "Yellow";
                            break;
                        case 4:
                            colourName = "Purple";
                            break;
                        case 5:
                            colourName = "Cyan";
                            break;
                        case 6:
                            colourName = "Orange";
                            break;
                        case 7:
                            colourName = "White";
                            break;
                        case 8:
                            colourName = "Black";
                            break;
                        case 9:
                            colourName = "Brown";
                            break;
                    }
                    unitGroup.name = "ZeppelinGroup_" + colourName;
                    // Numbering restarts in each group and counts only ClassicZeppelin units, so a
                    // group at index 2 with two zeppelins yields Zeppelin_Blue_1 and
                    // Zeppelin_Blue_2.
                    int zeppelinNumber = 1;
                    using (List<ServerUnit>.Enumerator enumerator2 = unitGroup.units.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            ServerUnit current = enumerator2.Current;
                            if (current.prototype.type == UnitType.ClassicZeppelin)
                            {
                                current.name = string.Concat(new object[]
                        {
                            "Zeppelin_",
                            colourName,
                            "_",
                            zeppelinNumber
                        });
                                // The client-side unit gets the same name as the server unit.
                                current.clientUnit.name = current.name;
                                zeppelinNumber++;
                            }
                        }
                    }
                }
            }
        }
	}

	internal void StartDefeatTimer(TeamId id)
	{
		// Until the start countdown has ended, the call is ignored.
		if (!GameLogic.instance.countDownProecessEnded)
		{
			return;
		}
		if (gameType == GameType.Normal)
		{
			// In domination the start frame is overwritten even if a timer runs, restarting it;
			// with the time limit off (zero) no timer starts.
			if (this.maxDefeatTime > 0)
			{
				this.teamDefeatTimers[(int)id] = GameLogic.instance.frameCount;
				GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Start, id));
			}
		}
		else if (this.maxDefeatTime > 0 && this.teamDefeatTimers[(int)id] == -1)
		{
			// This branch is reached when the game is not domination, the limit is on and this
			// team's timer is stopped (-1), so a running classic countdown keeps its first start
			// frame.
			this.teamDefeatTimers[(int)id] = GameLogic.instance.frameCount;
			GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Start, id));
		}
	}

	internal void StopDefeatTimer()
	{
		// A maxDefeatTime of 0 means no timer could have started, so there is nothing to stop and
		// no event is posted.
		if (this.maxDefeatTime == 0)
		{
			return;
		}
		// Stops every running timer and posts one Stop event per team that was running; teams
		// already at -1 post nothing.
		for (int i = 0; i < this.teamDefeatTimers.Length; i++)
		{
			if (this.teamDefeatTimers[i] != -1)
			{
				this.teamDefeatTimers[i] = -1;
				GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Stop, (TeamId)i));
			}
		}
	}

	internal void StopDefeatTimer(TeamId id)
	{
		if (this.maxDefeatTime == 0)
		{
			return;
		}
		// Posts a Stop event only if this team's timer was running.
		if (this.teamDefeatTimers[(int)id] != -1)
		{
			this.teamDefeatTimers[(int)id] = -1;
			GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Stop, id));
		}
	}

	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % GameLogic.serverFPS == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
		}
		// A team is out of time once the frames since its start reach maxDefeatTime; a timer
		// started at frame 1000 with a limit of 6000 runs out at frame 7000.
		bool team1OutOfTime = false;
		bool team2OutOfTime = false;
		if (this.teamDefeatTimers[0] >= 0)
		{
			int team1Elapsed = GameLogic.instance.frameCount - this.teamDefeatTimers[0];
			if (this.maxDefeatTime - team1Elapsed <= 0)
			{
				team1OutOfTime = true;
			}
		}
		if (this.teamDefeatTimers[1] >= 0)
		{
			int team2Elapsed = GameLogic.instance.frameCount - this.teamDefeatTimers[1];
			if (this.maxDefeatTime - team2Elapsed <= 0)
			{
				team2OutOfTime = true;
			}
		}
		// If both teams run out in the same frame, Team1 is passed with true; otherwise the team
		// that ran out is passed with false.
		if (team1OutOfTime && team2OutOfTime)
		{
			this.MultiplayerGameEnd(TeamId.Team1, true);
		}
		else if (team1OutOfTime)
		{
			this.MultiplayerGameEnd(TeamId.Team1, false);
		}
		else if (team2OutOfTime)
		{
			this.MultiplayerGameEnd(TeamId.Team2, false);
		}
	}

	public int missionState;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	/// <summary>
	/// Indexed by (int)TeamId, so it holds only Team1 and Team2. Each entry is -1 when stopped, or
	/// the frame the countdown began.
	/// </summary>
	private int[] teamDefeatTimers = new int[]
	{
		-1,
		-1
	};

    private GameType gameType;

	/// <summary>
	/// Length of a defeat countdown in server frames; 0 disables the timers.
	/// </summary>
	private int maxDefeatTime;

	/// <summary>
	/// OnStart copies this into ClassicSkirmishAI.numberOfCapturerGroups, so later changes here do
	/// not reach the AI.
	/// </summary>
	public int numOfCapturerGroupsInClassic = 4;
}
