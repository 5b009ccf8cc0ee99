/*
 * Mission-flow events: voice lines, support and artillery grants, unit creation and death, badges,
 * minimap warnings and the end-of-mission results screen. Most of them store their arguments and
 * forward them to a single client singleton, reading ServerUnit.clientUnit at dispatch time.
 * OnShowResultMenuEvent does more. It ends the level and, in multiplayer, settles the outcome from
 * the local player's view. It then reports progress, achievements, leaderboards and analytics
 * before showing the results menu.
 */
using UnityEngine;
using System.Collections.Generic;

class OnMissionChatterEvent : ServerEvent
{
	Portrait portrait;
	string vo;
	MissionVoiceMode voiceMode;
	float preDelay;
	float postDelay;
	bool lastChatter;

	/// <summary>
	/// Callers pass lastChatter before postDelay, and Dispatch forwards the values in that same
	/// order.
	/// </summary>
	public OnMissionChatterEvent(Portrait portrait, string vo, MissionVoiceMode voiceMode, float preDelay, bool lastChatter, float postDelay)
	{
		this.portrait = portrait;
		this.vo = vo;
		this.voiceMode = voiceMode;
		this.lastChatter = lastChatter;
		this.preDelay = preDelay;
		this.postDelay = postDelay;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.MissionChatter(portrait, vo, voiceMode, preDelay, lastChatter, postDelay);
	}
}

class OnShout : ServerEvent
{
	string vo;
	MissionVoiceMode voiceMode;

	public OnShout(string vo, MissionVoiceMode voiceMode)
	{
		this.vo = vo;
		this.voiceMode = voiceMode;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.OnShout(vo, voiceMode);
	}
}

class OnAddAirSupportEvent : ServerEvent
{	
	AircraftType type;
	PlayerId player;

	public OnAddAirSupportEvent(AircraftType type, PlayerId player)
	{
		this.type = type;
		this.player = player;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.OnAddAirSupportEvent(type, player);
	}
}

class OnAddExternalSupportEvent : ServerEvent
{
	int type;
	PlayerId player;

	public OnAddExternalSupportEvent(int type, PlayerId player)
	{
		this.type = type;
		this.player = player;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.OnAddExternalSupportEvent(type, player);
	}
}

class OnAddArtilleryUnitEvent : ServerEvent
{
	PlayerId player;
	ServerUnit unit;

	public OnAddArtilleryUnitEvent(PlayerId player, ServerUnit unit)
	{
		this.player = player;
		this.unit = unit;
	}

	internal override void Dispatch()
	{
		// unit.clientUnit is read at dispatch, so whatever client unit exists at that moment is
		// passed on, possibly null.
		GameInput.instance.OnAddArtilleryUnitEvent(player, unit.clientUnit);
	}
}

class OnOnUnitCreatedEvent : ServerEvent
{
	ServerUnit unit;

	public OnOnUnitCreatedEvent(ServerUnit unit)
	{
		this.unit = unit;
	}

	internal override void Dispatch()
	{
		// Spawns the prototype's create-unit effect at the server position with a random yaw in
		// [-180, 180] degrees; for example, a roll of 90 turns it a quarter turn about the
		// vertical axis.
		EffectSystem.instance.CreateEffect(unit.prototype.feedback.createUnitEffect, unit.ServerPosition, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, true);
	}
}

class OnOnUnitDiedEvent : ServerEvent
{
	ServerUnit attacker;
	ServerUnit unit;

	public OnOnUnitDiedEvent(ServerUnit attacker, ServerUnit unit)
	{
		this.attacker = attacker;
		this.unit = unit;
	}

	internal override void Dispatch()
	{
        // A null attacker is passed on as a null attacker unit instead of being dereferenced.
        var attackerUnit = attacker != null ? attacker.clientUnit : null;
		AchievementSystem.instance.OnUnitDied(attackerUnit, unit.clientUnit);
		LeaderboardSystem.instance.OnUnitDied(attackerUnit, unit.clientUnit);
	}
}

class OnBadgeEvent : ServerEvent
{
	BadgeType type;
	ServerUnit unit;

	public OnBadgeEvent(BadgeType type, ServerUnit unit)
	{
		this.type = type;
		this.unit = unit;
	}

	internal override void Dispatch()
	{
		EventSystemUI.instance.Show(type, unit.clientUnit);
	}
}

class OnMinimapWarningEvent : ServerEvent
{
	MinimapWarningType type;
	Vector3 position;

	public OnMinimapWarningEvent(MinimapWarningType type, Vector3 position)
	{
		this.type = type;
		this.position = position;
	}

	internal override void Dispatch()
	{
        // The warning is registered with PlayerId.Invalid. A reinforcement warning also shows the
        // reinforcements notice.
        MiniMap.instance.RegisterWarning(type, position, PlayerId.Invalid);

		if(type == MinimapWarningType.Reinforcement)
			EventSystemUI.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveReinforcements);
	}
}

class OnShowResultMenuEvent : ServerEvent
{
	MetaGame.GameState gameState;
	int star;
	TeamId team;
	bool isEasyMode;
	bool noWinner;

	/// <summary>
	/// team defaults to Team1; in multiplayer, Dispatch compares it with the local player's team.
	/// </summary>
	public OnShowResultMenuEvent(MetaGame.GameState gameState, int star, TeamId team = TeamId.Team1, bool isEasyMode = false, bool noWinner = false)
	{
		this.gameState = gameState;
		this.star = star;
		this.team = team;
		this.isEasyMode = isEasyMode;
		this.noWinner = noWinner;
	}

	internal override void Dispatch()
	{
		GameLogic.instance.LevelExit();

		if(Multiplayer.instance.IsMultiplayerGame)
		{
			// In multiplayer, the state is switched to Victory when the local player is not on the
			// given team, unless noWinner is set. For example, a Defeat sent for Team1 becomes
			// Victory for a Team2 player. The state is never switched to Defeat here.
			if(GameLogic.instance.GetLocalPlayer().team != team && !noWinner)
				gameState = MetaGame.GameState.Victory;

			InGameUI.instance.MultiplayerGameFinished();
		}
		
		if(GameLogic.instance.autotestEnabled && AutoTestSystem.instance != null && AutoTestSystem.instance.state == AutoTestState.SkirmishTest)
		{
			SkirmishAutoTestManager.OnMultiplayerGameEnded();
		}		

		Dictionary<string, object> dict;
		// Only Victory counts as a win; any other state takes the else branch and is reported as a
		// Defeat.
		if (gameState == MetaGame.GameState.Victory)
		{
			Multiplayer.instance.ReportMultiplayerEnd(AnalyticsMultiplayerFinished.Victory);

			int score = StatisticsSystem.instance.GetTotalScore();
			// Progress, with the star count and total score, is saved only on victory.
			PlayerProfile.instance.SetProgress(star, score, isEasyMode);

			// Only a Skirmish that is also a multiplayer game counts toward multiplayer
			// achievements and leaderboards; any other win counts as a campaign mission.
			if(Multiplayer.instance.type == MultiplayerGameType.Skirmish && Multiplayer.instance.IsMultiplayerGame)
			{
				AchievementSystem.instance.OnMultiplayerMissionCompleted();
				LeaderboardSystem.instance.OnMultiplayerMissionCompleted();
			}
			else
			{
				AchievementSystem.instance.OnCampaignMissionCompleted();
				LeaderboardSystem.instance.OnCampaignMissionCompleted();
			}

			// Victory
			var analyticsType = AnalyticsType.MissionVictory;
			string s = analyticsType.ToString();
			dict = new Dictionary<string, object>();
			dict.Add(AnalyticsSubType.Scene.ToString(), MetaGame.instance.currentMission.ToString());
			dict.Add(AnalyticsSubType.General.ToString(), PlayerProfile.instance.GetSelectedGeneral().ToString());
			// Stars are recorded only for victories; the defeat payload carries only the scene and
			// the general.
			dict.Add(AnalyticsSubType.Stars.ToString(), star.ToString());
			UnityEngine.Analytics.Analytics.CustomEvent(s, dict);
		}
		else
		{
			Multiplayer.instance.ReportMultiplayerEnd(AnalyticsMultiplayerFinished.Defeat);

			// Defeat
			var analyticsType = AnalyticsType.MissionDefeat;
			string s = analyticsType.ToString();
			dict = new Dictionary<string, object>();
			dict.Add(AnalyticsSubType.Scene.ToString(), MetaGame.instance.currentMission.ToString());
			dict.Add(AnalyticsSubType.General.ToString(), PlayerProfile.instance.GetSelectedGeneral().ToString());

			UnityEngine.Analytics.Analytics.CustomEvent(s, dict);
		}

		// Badge and command statistics are reported only outside autotest runs, and always before
		// the results menu is shown.
		if (!GameLogic.instance.autotestEnabled)
		{
			StatisticsSystem.instance.ReportBadges();
			StatisticsSystem.instance.ReportCommands();
		}
		ResultsMenuUI.instance.Show(gameState, isEasyMode);
	}
}
