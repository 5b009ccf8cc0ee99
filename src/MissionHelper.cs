using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// Services the missions share: victory with its star rating, defeat, mission chatter, tutorial
/// tips and server events, team defeat in multiplayer, and helpers on unit lists.
/// </summary>
public class MissionHelper : MonoBehaviourSingleton<MissionHelper>
{
	/// <summary>
	/// A chatter line; lastChatter is the one that ended last.
	/// </summary>
	internal class Chatter
	{
		internal Portrait portrait;

		internal string chatterCode;

		internal float preDelay;

		internal float postDelay;

		internal MissionVoiceMode voiceMode;
	}

	internal Chatter lastChatter = new Chatter();

	private readonly List<Chatter> chatterQueue = new List<Chatter>();

	private int autotestChatterFrames;

	/// <summary>
	/// Set while mission chatter is playing or waiting.
	/// </summary>
	internal bool missionChatterUsed;

	/// <summary>
	/// When set, the player is defeated when the last unit of Player1 dies.
	/// </summary>
	internal bool playerDefeatEnabled = true;

	/// <summary>
	/// Seconds the mission title is shown at the start; missions begin their chatter after it.
	/// </summary>
	internal ulong titleDelaySec = 5;

	internal bool isMultiPlayerGame;

	private readonly HashSet<TutorialServerEventType> activeServerEvents = new HashSet<TutorialServerEventType>();

	private bool missionEnded;

	private static GameLogic logic
	{
		get { return MonoBehaviourSingleton<GameLogic>.instance; }
	}

	// ---- test modes ----

	internal static bool IsSkirmishTestMode()
	{
		return MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest;
	}

	/// <summary>
	/// The old skirmish test lets the AI play a skirmish level alone, with the local player in
	/// the fourth slot.
	/// </summary>
	internal static bool IsOldSkirmishTest()
	{
		return IsSkirmishTestMode() && SkirmishAutoTestManager.CurrentTest == null;
	}

	internal static bool IsDominationBuyingLogicTest()
	{
		return IsSkirmishTestMode() && SkirmishAutoTestManager.CurrentTest != null && SkirmishAutoTestManager.CurrentTest.isBuyingLogicTest;
	}

	// ---- unit list helpers ----

	internal static Vector3 GetUnitsCenter(IEnumerable<ServerUnit> units)
	{
		return UnitGroup.GetCenterPosOfUnits(units);
	}

	internal static Vector3 GetUnitsCenter(UnitGroup unitGroup)
	{
		return GetUnitsCenter(unitGroup.units);
	}

	internal static Vector3 GetUnitGroupsCenter(List<UnitGroup> unitGroups)
	{
		List<ServerUnit> units = new List<ServerUnit>();
		foreach (UnitGroup unitGroup in unitGroups)
		{
			units.AddRange(unitGroup.units);
		}
		return GetUnitsCenter(units);
	}

	/// <summary>
	/// Kills every unit of the group at once, as if the group had been wiped out in battle.
	/// </summary>
	internal static void WipeUnitGroup(UnitGroup unitGroup)
	{
		foreach (ServerUnit unit in unitGroup.units.ToArray())
		{
			unit.DestroyUnit(true);
		}
		unitGroup.CheckWipe();
	}

	internal static void WipeUnitGroups(List<UnitGroup> unitGroups)
	{
		foreach (UnitGroup unitGroup in unitGroups)
		{
			WipeUnitGroup(unitGroup);
		}
	}

	/// <summary>
	/// A random unit of the player that fights on its own (no crew member, no building), in the
	/// location if one is named; null if there is none.
	/// </summary>
	internal ServerUnit GetRandomCoreUnit(PlayerId player, string locationName = null)
	{
		Location location = locationName != null ? logic.GetLocation(locationName) : null;
		List<ServerUnit> candidates = new List<ServerUnit>();
		foreach (ServerUnit unit in logic.activeServerUnits)
		{
			if (unit.state.player == player && !unit.isDead && !unit.HasOwner() && !unit.IsBuilding()
				&& (location == null || location.IsInLocation(unit.ServerPosition)))
			{
				candidates.Add(unit);
			}
		}
		return candidates.Count == 0 ? null : candidates[ServerRandom.Range(0, candidates.Count)];
	}

	/// <summary>
	/// The first point on rings around the centre that keeps the size away from every given unit.
	/// </summary>
	internal Vector3 FindFreePosition(Vector3 center, float size, List<ServerUnit> avoidUnits)
	{
		for (int ring = 0; ring < 16; ring++)
		{
			int steps = ring == 0 ? 1 : ring * 6;
			for (int step = 0; step < steps; step++)
			{
				float angle = step * Mathf.PI * 2f / steps;
				Vector3 candidate = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * size;
				bool free = true;
				foreach (ServerUnit unit in avoidUnits)
				{
					float distance = (size + unit.prototype.unitSize) * 0.5f;
					if (((Vec2)(unit.ServerPosition - candidate)).sqrMagnitude < distance * distance)
					{
						free = false;
						break;
					}
				}
				if (free)
				{
					return candidate;
				}
			}
		}
		return center;
	}

	internal void UnMarkUnitsFromBlockmap(List<ServerUnit> units)
	{
		foreach (ServerUnit unit in units)
		{
			TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap((Vec2)unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.DebployableUnit);
		}
	}

	/// <summary>
	/// In a challenge the enemy units are weakened: none keeps more than the allowed share of
	/// its health. The first flag limits this to the second player, the last to units in groups.
	/// </summary>
	internal void ApplyChallangeModeOnEnemyUnits(bool onlyPlayer2 = false, float allowedDifference = 1f, bool onlyGroupedUnits = false)
	{
		if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.None)
		{
			return;
		}
		foreach (ServerUnit unit in logic.activeServerUnits)
		{
			if (logic.IsAlly(unit.state.player, PlayerId.Player1) || (onlyPlayer2 && unit.state.player != PlayerId.Player2)
				|| (onlyGroupedUnits && unit.unitGroup == null))
			{
				continue;
			}
			unit.state.hp = Mathf.Min(unit.state.hp, allowedDifference);
		}
	}

	// ---- victory and defeat ----

	/// <summary>
	/// One star for winning, two from the second threshold of score, three from the third.
	/// </summary>
	internal int GetCurrentVictoryStarNumber()
	{
		Mission mission = MonoBehaviourSingleton<Mission>.instance;
		int score = StatisticsSystem.instance.GetTotalScore();
		if (mission.thirdStarThreshold > 0 && score >= mission.thirdStarThreshold)
		{
			return 3;
		}
		if (mission.secondStarThreshold > 0 && score >= mission.secondStarThreshold)
		{
			return 2;
		}
		return 1;
	}

	internal void RatingsAndVictory()
	{
		if (missionEnded)
		{
			return;
		}
		missionEnded = true;
		logic.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Victory, GetCurrentVictoryStarNumber(), TeamId.Team1, logic.isEasyMode));
	}

	internal void Defeat()
	{
		if (missionEnded)
		{
			return;
		}
		missionEnded = true;
		logic.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Defeat, 0, TeamId.Team1, logic.isEasyMode));
	}

	internal void ServerUpdate()
	{
		if (chatterQueue.Count > 0 && logic.autotestEnabled && --autotestChatterFrames <= 0)
		{
			MonoBehaviourSingleton<Mission>.instance.ChatterEnded();
		}
	}

	/// <summary>
	/// With player defeat enabled, the death of the player's last unit loses the mission.
	/// </summary>
	internal void OnUnitDied(ServerUnit unit)
	{
		if (playerDefeatEnabled && !isMultiPlayerGame && unit.state.player == PlayerId.Player1
			&& MonoBehaviourSingleton<Mission>.instance.GetPlayerUnitCount(PlayerId.Player1) == 0)
		{
			Defeat();
		}
	}

	// ---- multiplayer ----

	internal void InitMultiplayerGame()
	{
		isMultiPlayerGame = true;
		playerDefeatEnabled = false;
	}

	/// <summary>
	/// A team that has no unit, no flag and no air support left has lost; the other team wins.
	/// </summary>
	internal void CheckTeamDefeat(TeamId team)
	{
		if (missionEnded)
		{
			return;
		}
		foreach (ServerUnit unit in logic.activeServerUnits)
		{
			if (!unit.isDead && !unit.HasOwner() && logic.GetPlayerTeam(unit.state.player) == team && !unit.IsNeutralTarget())
			{
				return;
			}
		}
		foreach (Player player in logic.GetPlayersOfTeam(team))
		{
			if (player.GetAvailableAircrafts().Count > 0)
			{
				return;
			}
		}
		missionEnded = true;
		logic.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Defeat, 0, team));
	}

	internal void OnCaptureFlag(ServerUnit flag)
	{
		if (isMultiPlayerGame)
		{
			CheckTeamDefeat(logic.GetPlayerTeam(flag.state.player) == TeamId.Team1 ? TeamId.Team2 : TeamId.Team1);
		}
	}

	internal void OnCaptureZepelin()
	{
		if (isMultiPlayerGame)
		{
			CheckTeamDefeat(TeamId.Team1);
			CheckTeamDefeat(TeamId.Team2);
		}
	}

	// ---- chatter and tutorials ----

	/// <summary>
	/// The interface plays one line at a time, so lines wait here in order; the head is the line
	/// playing. Each line ends with a ChatterEnded command from the player's interface (in an
	/// auto test, on the server after the time the interface gives a line without voice).
	/// </summary>
	internal void MissionChatter(Portrait portrait, string chatterCode, float preDelay, float postDelay, MissionVoiceMode voiceMode)
	{
		chatterQueue.Add(new Chatter { portrait = portrait, chatterCode = chatterCode, preDelay = preDelay, postDelay = postDelay, voiceMode = voiceMode });
		missionChatterUsed = true;
		if (chatterQueue.Count == 1)
		{
			SendChatter();
		}
	}

	private void SendChatter()
	{
		Chatter chatter = chatterQueue[0];
		autotestChatterFrames = Mathf.RoundToInt((chatter.preDelay + 3f + chatter.postDelay) * GameLogic.serverFPS);
		logic.AddEvent(new OnMissionChatterEvent(chatter.portrait, chatter.chatterCode, chatter.voiceMode, chatter.preDelay, chatterQueue.Count == 1, chatter.postDelay));
	}

	/// <summary>
	/// The playing line has ended: it becomes lastChatter for the mission's handlers, and the next
	/// waiting line is sent.
	/// </summary>
	internal void ChatterEnded()
	{
		if (chatterQueue.Count == 0)
		{
			return;
		}
		lastChatter = chatterQueue[0];
		chatterQueue.RemoveAt(0);
		missionChatterUsed = chatterQueue.Count > 0;
		if (chatterQueue.Count > 0)
		{
			SendChatter();
		}
	}

	/// <summary>
	/// After a load the interface has lost the line it was playing, so it is sent again.
	/// </summary>
	internal void StartLastMissionChatterAfterReload()
	{
		if (chatterQueue.Count > 0)
		{
			SendChatter();
		}
	}

	internal void StartTutorial(TutorialType type, bool hardcore = false, float time = 0f)
	{
		logic.AddEvent(new OnStartTutorialEvent(type, hardcore, time));
	}

	internal void StartTutorialPopup(string text, string fileName)
	{
		logic.AddEvent(new OnStartTutorialPopupEvent(text, fileName));
	}

	internal void StopTutorial()
	{
		logic.AddEvent(new OnStopTutorialEvent());
	}

	internal void EnableServerEvent(TutorialServerEventType type)
	{
		activeServerEvents.Add(type);
	}

	internal void DisableServerEvent(TutorialServerEventType type)
	{
		activeServerEvents.Remove(type);
	}

	internal bool IsServerEventActive(TutorialServerEventType type)
	{
		return activeServerEvents.Contains(type);
	}
}
