using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The auto test job as the start program's --autotest switch joins it: the MetaGame scene holds the
// AutoTestSystem, which loads the missions of the game's own list one after another and writes its report.
public class AutoTestJobTests : IDisposable
{
	public AutoTestJobTests()
	{
		MenuJobsTests.StartGame();
	}

	public void Dispose() { EngineLoop.Reset(); }

	[Fact]
	public void ChainLoadingLoadsTwoMissionsInTurnAndReportsEach()
	{
		DateTime start = DateTime.UtcNow.AddSeconds(-1);
		AutoTestSystem tests = AutoTestSystem.instance;
		// Not a full test: stepping on to the next level, cut after two loads.
		tests.stepToNextLevel = true;
		tests.maxLoads = 2;
		tests.StartTest(AutoTestState.ChainLoading, Missions.AL01, false, true);
		for (int i = 0; i < 500 && tests.state != AutoTestState.None; i++)
		{
			EngineLoop.Frame();
		}
		Assert.Equal(AutoTestState.None, tests.state);

		string report = Directory.GetFiles(Application.dataPath, "*_ChainLoading_*.csv").Single(file => File.GetLastWriteTimeUtc(file) >= start);
		string[] lines = File.ReadAllLines(report);
		File.Delete(report);
		Assert.Equal(new[] { "sep=,", "Mission,Result,Time,Seed,Logs", "AL01,Success", "AL02,Success", "Test completed.,," }, lines.Select(line => line.StartsWith("AL") ? string.Join(",", line.Split(',').Take(2)) : line));
	}
}
