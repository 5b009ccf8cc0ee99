/*
 * Runs automated test passes over missions. StartTest records the test kind and start mission,
 * creates a CSV report and loads the mission. RunAutoTest then starts a coroutine that waits for
 * an outcome, records it, exits to the main menu, and either loads another mission, restarts the
 * same test, or finishes. A threaded log handler gathers error and exception messages into
 * currentLogs, which are attached to each result. Skirmish runs are delegated to
 * SkirmishAutoTestManager, which is updated every frame and chooses the next skirmish mission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

public class AutoTestSystem : MetaGameSingleton<AutoTestSystem>
{
	internal AutoTestState state;
	Missions startMission;
	int loadCount;
	int testCount;
	bool fullTest;
	List<ResultRecord> results = new List<ResultRecord>();

	string reportFileName;
	internal float timeSpentOnLevels;
	internal float timeSpentBetweenLevels;
	internal int maxLoads;
	internal int maxTests;
	internal bool stepToNextLevel;

	string currentLogs = string.Empty;
	object logLock = new object();

	/// <summary>
	/// Array order, not enum order, is the sequence GetNextCampaignMission follows; for example,
	/// AL04 is followed by AL06 and then AL05. The last entry ends a full run.
	/// </summary>
	static readonly Missions[] missions = new[] {
		Missions.AL01, Missions.AL02, Missions.AL03, Missions.AL04, Missions.AL06, Missions.AL05, Missions.AL07, // Allies
		Missions.GE01, Missions.GE02, Missions.GE03, Missions.GE04, Missions.GE05, Missions.GE06, Missions.GE07, Missions.GE08, // Germany
		Missions.SU01, Missions.SU02, Missions.SU03, Missions.SU04, Missions.SU05, Missions.SU06, Missions.SU07, // Soviet

		Missions.Addon1_AL01,
		Missions.Addon1_AL02,
		Missions.Addon1_GE01, Missions.Addon1_GE02,

		Missions.Addon3_FI01_Suomussalmi, Missions.Addon3_FI02_Mannerheim, Missions.Addon3_FI03_Tali,
		Missions.Addon3_SU01_Suomussalmi, Missions.Addon3_SU02_Salla, Missions.Addon3_SU03_Mannerheim,
		Missions.Addon4_AX01_Sidi, Missions.Addon4_AX02_Tobruk, Missions.Addon4_AX03_Kasserine,
		Missions.Addon4_AL01_Sidi, Missions.Addon4_AL02_Elalamein, Missions.Addon4_AL03_Mareth_Line,

		Missions.Addon2_JP01_Wake, Missions.Addon2_JP02_Singapore, Missions.Addon2_JP03_Bataan, Missions.Addon2_JP04_SantaCruz,
			Missions.Addon2_JP05_Okinawa,
		Missions.Addon2_US01_Guadalcanal, Missions.Addon2_US02_Myitkyina, Missions.Addon2_US03_Saipan, Missions.Addon2_US04_Leyte,
			Missions.Addon2_US05_IwoJima,
	};

	void Update()
	{
		SkirmishAutoTestManager.ServerUpdate();
	}

	protected override void OnAwake()
	{
		// Subscribed on awake and removed in OnDestroy, so the handler is detached together with
		// the object.
		Application.logMessageReceivedThreaded += HandleLog;
	}

	void OnDestroy()
	{
		Application.logMessageReceivedThreaded -= HandleLog;
	}

	void HandleLog(string logString, string stackTrace, LogType type)
	{
		// The threaded log event can fire from any thread, so appends to currentLogs are
		// serialized by logLock. Only errors and exceptions are kept, each as type, message and
		// stack trace, followed by a blank line.
		lock (logLock)
		{
			var newLine = char.ConvertFromUtf32(13);
			if (type == LogType.Error || type == LogType.Exception)
			{
				// Skip "MissionTest: Timeout reached" errors.
				if (!logString.StartsWith("MissionTest: Timeout reached"))
					currentLogs += type + newLine + logString + newLine + stackTrace + newLine + newLine;
			}
		}
	}

	void AddResultRecord(ResultRecord record)
	{
		// The record is kept in memory, since the coroutine reads the last entry for its log line,
		// and is also appended to the report immediately.
		results.Add(record);
		record.WriteToFile(reportFileName);
	}

	public void StartFullChainLoadingTest()
	{
		StartTest(AutoTestState.ChainLoading, Missions.AL01, true, true);
	}

	public void StartFullMissionTest()
	{
		StartTest(AutoTestState.MissionTest, Missions.AL01, true, true);
	}

	public void StartFullBenchmarkTest()
	{
		StartTest(AutoTestState.BenchmarkTest, Missions.AL01, true, true);
	}

	public void StartFullSkirmishTest()
	{
		StartTest(AutoTestState.SkirmishTest, GameParams.skirmishMissions.First(), true, true);
	}

	internal void StartTest(AutoTestState testState, Missions mission, bool runFullTest, bool resetTestCount)
	{
		// Benchmark returns before anything changes, so the previous state and report stay as they
		// were.
		if (testState == AutoTestState.BenchmarkTest)
		{
			Debug.LogError("Benchmark test is not implemented yet!");
			return;
		}

		if (testState == AutoTestState.SkirmishTest)
		{
			SkirmishAutoTestManager.StartTest(MetaGameSingleton<DebugMainMenu>.instance.SkirmishTestMode, mission);
		}

		state = testState;
		startMission = mission;
		fullTest = runFullTest;
		// Full starts pass true and repeats pass false. With maxTests = 3, testCount goes 1, 2, 3,
		// and the check 3 < 3 fails after the third run.
		if (resetTestCount)
			testCount = 0;
		testCount++;
		loadCount = 0;
		results.Clear();

		// Each run gets a new file named by build number, state and start time to the second.
		// FileMode.Create truncates any file that already has that name.
		reportFileName = Path.Combine(Application.dataPath, BuildInfo.buildNumber + "_" + state + "_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".csv");
		CreateReportFileWithHeader(reportFileName, state);

		Debug.Log("AutoTest: Test: " + state + " started. Loading mission " + mission);
		MetaGameSingleton<MetaGame>.instance.LoadMission(mission);
	}

	internal void RunAutoTest()
	{
		StartCoroutine(RunTestAndLoadNextLevel());
	}

	IEnumerator RunTestAndLoadNextLevel()
	{
		loadCount++;
		MetaGame mg = MetaGameSingleton<MetaGame>.instance;

		// Cleared for each level, so a result carries only the messages logged since its own
		// level's test began.
		currentLogs = string.Empty;
		Debug.Log("AutoTest: Level " + mg.currentMission + " Commencing test " + state + "\n(Load count: " + loadCount + ", Seed: " + MonoBehaviourSingleton<GameLogic>.instance.randomSeed + ")");

		switch (state)
		{
			// Chain loading only waits the fixed time and always records Success together with the
			// captured logs.
			case AutoTestState.ChainLoading:
				yield return new WaitForSeconds(timeSpentOnLevels);
				AddResultRecord(new MissionTest.ResultRecord(mg.currentMission, ResultRecord.Result.Success, currentLogs));
				break;
			case AutoTestState.MissionTest:
			case AutoTestState.SkirmishTest:
				yield return WaitForMissionTest();
				break;
		}

		yield return null; // Wait a frame before showing the result and starting the next test.

		Debug.Log("AutoTest: Test result: " + results.Last().ToShortString() + " on " + mg.currentMission + ", quitting to debug main menu");

		yield return ExitLevel();

		bool canRunMultipleTests = fullTest || stepToNextLevel;
		// With fullTest, the run proceeds until the current mission is the last entry in missions.
		// With neither flag, it reloads the same mission until loadCount reaches maxLoads; for
		// example, maxLoads = 2 stops after the second load. With stepToNextLevel alone, it
		// advances until either limit is hit.
		bool proceedToNextLevel = (!canRunMultipleTests || mg.currentMission != missions.Last()) && (fullTest || loadCount < maxLoads);

		if (proceedToNextLevel && state == AutoTestState.SkirmishTest)
		{
			// For skirmish the manager picks the next mission, and a null reply ends the run even
			// when the checks above allowed more.
			SkirmishAutoTest nextSkirmishTest = SkirmishAutoTestManager.Proceed();
			if (nextSkirmishTest != null)
				mg.currentMission = nextSkirmishTest.Mission;
			else
				proceedToNextLevel = false;
		}

		if (proceedToNextLevel)
		{
			Debug.Log("AutoTest: Loading next level in " + timeSpentBetweenLevels + " seconds");
			yield return new WaitForSeconds(timeSpentBetweenLevels);

			if (state != AutoTestState.SkirmishTest)
			{
				if (canRunMultipleTests)
				{
					mg.currentMission = GetNextCampaignMission(mg.currentMission);
				}

				// A mission with no campaign falls back to German.
				mg.currentCampagin = MetaGame.GetMissionCampaign(mg.currentMission) ?? Campaign.German;
				mg.campaignPack = MetaGame.GetMissionCampaignPack(mg.currentMission);
			}

			Debug.Log("AutoTest: Proceeding test with mission: " + mg.currentMission);
			mg.StartLoading();
		}
		else
		{
			Debug.Log("AutoTest: Test " + state + " completed. testCount: " + testCount);
			FinishReport(reportFileName);
			if (testCount < maxTests)
			{
				Debug.Log("AutoTest: Starting next test in " + timeSpentBetweenLevels + " seconds");
				yield return new WaitForSeconds(timeSpentBetweenLevels);
				StartTest(state, startMission, fullTest, false);
			}
			else
			{
				state = AutoTestState.None;
				// Hands the report path to the operating system to open.
				System.Diagnostics.Process.Start(reportFileName);
			}
		}
	}

	static IEnumerator ExitLevel()
	{
		// Leaves the level through the in-game menu, hiding the results panel before returning to
		// the main menu.
		MetaGameSingleton<InGameUI>.instance.OpenIngameMenu();
		yield return null; // Wait a frame to detect the opened ingame menu state in ServerInGameMenuHandler.
		MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive = false;
		MonoBehaviourSingleton<ResultsMenuUI>.instance.panel.SetActive(false);
		MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	IEnumerator WaitForMissionTest()
	{
		MetaGame mg = MetaGameSingleton<MetaGame>.instance;
		bool isValid = false;
		float timeOutFrames = 0;

		switch (state)
		{
			case AutoTestState.ChainLoading:
			case AutoTestState.MissionTest:
				// For mission tests the timeout comes from the MissionTest instance. Without that
				// instance isValid stays false, and the loop records NotImplemented at once.
				isValid = (state == AutoTestState.MissionTest || state == AutoTestState.ChainLoading) && MonoBehaviourSingleton<MissionTest>.instance;
				if (isValid)
					timeOutFrames = MonoBehaviourSingleton<MissionTest>.instance.timeout;
				break;
			case AutoTestState.SkirmishTest:
				isValid = SkirmishAutoTestManager.CurrentTest != null;
				if (isValid)
					timeOutFrames = 1800f;
				break;
		}

		// Checked each frame in this order: invalid setup, victory, defeat, then timeout. The
		// timeout is multiplied by GameLogic.serverFPS, rounded up, and compared with the game
		// frame count, so the skirmish value 1800 means 1800 × serverFPS frames.
		while (true)
		{
			ResultRecord.Result result = ResultRecord.Result.None;
			if (!isValid) result = ResultRecord.Result.NotImplemented;
			else if (mg.gameState == MetaGame.GameState.Victory) result = ResultRecord.Result.Success;
			else if (mg.gameState == MetaGame.GameState.Defeat) result = ResultRecord.Result.Fail;
			else if (MonoBehaviourSingleton<GameLogic>.instance.frameCount > Mathf.CeilToInt(timeOutFrames * GameLogic.serverFPS)) result = ResultRecord.Result.Timeout;
			else yield return null;

			// The record type matches the header that CreateReportFileWithHeader wrote for the
			// same state.
			if (result != ResultRecord.Result.None)
			{
				switch (state)
				{
					case AutoTestState.ChainLoading:
					case AutoTestState.MissionTest:
						AddResultRecord(new MissionTest.ResultRecord(mg.currentMission, result, currentLogs));
						break;
					case AutoTestState.SkirmishTest:
						AddResultRecord(new SkirmishAutoTest.SkirmishResultRecord(SkirmishAutoTestManager.CurrentTest, result, currentLogs));
						break;
				}
				break;
			}
		}
	}

	static Missions GetNextCampaignMission(Missions mission)
	{
		// The loop stops one short of the end so i + 1 stays in range. The last mission, or any
		// mission not in the list, wraps around to AL01.
		for (int i = 0; i < missions.Length - 1; i++)
			if (missions[i] == mission)
				return missions[i + 1];

		return Missions.AL01;
	}

	abstract public class ResultRecord
	{
		public enum Result
		{
			None,
			Success,
			Fail,
			Timeout,
			NotImplemented
		}
		public Missions mission;
		public Result result;
		public float time;
		public int seed;
		public string logs;

		public ResultRecord(Missions mission, Result result, string logs)
		{
			this.mission = mission;
			this.result = result;
			this.logs = logs;

			// Time and seed are captured when the record is built, which is when its result is
			// decided.
			time = GameLogic.serverTime;
			seed = MonoBehaviourSingleton<GameLogic>.instance.randomSeed;
		}

		public abstract string ToShortString();
		
		public void WriteToFile(string fileName)
		{
			// A write failure is logged and ignored, and the record still stays in results.
			try
			{
				using (var stream = File.Open(fileName, FileMode.Append, FileAccess.Write))
				using (TextWriter writer = new StreamWriter(stream))
				{
					writer.WriteLine(ToString());
				}
			}
			catch
			{
				Debug.LogError("Couldn't access the AutoTest log file. Make sure it's not in use.");
			}
		}
	}

	static void CreateReportFileWithHeader(string fileName, AutoTestState state)
	{
		using (var stream = File.Open(fileName, FileMode.Create, FileAccess.Write))
		using (TextWriter writer = new StreamWriter(stream))
		{
			// "sep=," tells spreadsheet programs the delimiter. Which header follows depends on
			// the state; other states get no header line.
			writer.WriteLine("sep=,");
			switch (state)
			{
				case AutoTestState.ChainLoading:
				case AutoTestState.MissionTest:
					writer.WriteLine("Mission,Result,Time,Seed,Logs");
					break;
				case AutoTestState.SkirmishTest:
					writer.WriteLine("Mission,GameType,Result,Time,Seed,Pathfinding,Logs");
					break;
			}
		}
	}

	static void FinishReport(string fileName)
	{
		using (var stream = File.Open(fileName, FileMode.Append, FileAccess.Write))
		using (TextWriter writer = new StreamWriter(stream))
		{
			writer.WriteLine("Test completed.,,");
		}
	}
}
