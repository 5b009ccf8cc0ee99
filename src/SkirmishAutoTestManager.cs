using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the skirmish auto tests one after another: every skirmish level in both game types, the
/// chosen level only, or the chosen level's domination buying logic. It keeps the running test
/// and the start and end frames of its game.
/// </summary>
public static class SkirmishAutoTestManager
{
	public enum TestMode
	{
		AllMissions,
		SingleMission,
		DominationBuyingLogic
	}

	private static readonly List<SkirmishAutoTest> tests = new List<SkirmishAutoTest>();

	private static int currentIndex = -1;

	private static int gameStartFrame;

	private static int gameEndFrame = -1;

	internal static SkirmishAutoTest CurrentTest
	{
		get { return currentIndex >= 0 && currentIndex < tests.Count ? tests[currentIndex] : null; }
	}

	internal static void StartTest(TestMode mode, Missions mission)
	{
		tests.Clear();
		switch (mode)
		{
			case TestMode.AllMissions:
				foreach (Missions skirmishMission in GameParams.skirmishMissions)
				{
					tests.Add(new SkirmishAutoTest(skirmishMission, GameType.Normal));
					tests.Add(new SkirmishAutoTest(skirmishMission, GameType.Classic));
				}
				break;
			case TestMode.SingleMission:
				tests.Add(new SkirmishAutoTest(mission, GameType.Normal));
				tests.Add(new SkirmishAutoTest(mission, GameType.Classic));
				break;
			case TestMode.DominationBuyingLogic:
				tests.Add(new SkirmishAutoTest(mission, GameType.Normal, true));
				break;
		}
		currentIndex = tests.Count > 0 ? 0 : -1;
	}

	/// <summary>
	/// Moves on to the next test; null when all are done.
	/// </summary>
	internal static SkirmishAutoTest Proceed()
	{
		if (currentIndex >= 0)
		{
			currentIndex++;
		}
		return CurrentTest;
	}

	internal static void OnMultiplayerGameStarted()
	{
		gameStartFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		gameEndFrame = -1;
		Debug.Log("SkirmishAutoTest: started " + GetMissionSummaryString());
	}

	internal static void OnMultiplayerGameEnded()
	{
		gameEndFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		Debug.Log("SkirmishAutoTest: game ended after " + (gameEndFrame - gameStartFrame) * GameLogic.serverFrameTime + " s");
	}

	/// <summary>
	/// A test whose game has run far past its time is reported once in the log.
	/// </summary>
	internal static void ServerUpdate()
	{
		if (CurrentTest == null || gameEndFrame >= 0 || MonoBehaviourSingleton<GameLogic>.instance == null)
		{
			return;
		}
		int frames = MonoBehaviourSingleton<GameLogic>.instance.frameCount - gameStartFrame;
		if (frames == 1800 * GameLogic.serverFPS)
		{
			Debug.LogWarning("SkirmishAutoTest: " + GetMissionSummaryString() + " has run for 1800 s");
		}
	}

	internal static string GetMissionSummaryString()
	{
		SkirmishAutoTest test = CurrentTest;
		if (test == null)
		{
			return "No skirmish test";
		}
		return (currentIndex + 1) + "/" + tests.Count + " " + test.Mission + " (" + test.GameType + (test.isBuyingLogicTest ? ", buying logic" : string.Empty) + ")";
	}
}
