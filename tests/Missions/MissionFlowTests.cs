/*
 * Drives a mission's server-side events by hand and checks who hears them. A mission subclass and
 * an objective subclass both append to one log list, so each test can assert the exact order in
 * which the mission and its objectives received a timer or chatter event.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class MissionFlowTests
{
	class LogMission : Mission
	{
		internal readonly List<string> log = new List<string>();

		internal override void OnTimerEnded(string timerName) { log.Add("mission:" + timerName); }

		internal override void OnChatterEnded() { log.Add("mission:chatter"); }
	}

	class LogObjective : ObjectiveLogic
	{
		internal string name;
		internal List<string> log;
		internal LogObjective removeOnChatter;

		public override void OnTimerEnded(string timerName) { log.Add(name + ":" + timerName); }

		public override void OnChatterEnded()
		{
			log.Add(name + ":chatter");
			if (removeOnChatter != null)
			{
				mission.objectives.Remove(removeOnChatter);
			}
		}
	}

	static LogMission CreateMission()
	{
		// Both singletons are cleared first so that instances registered by an earlier test in
		// this process do not stay current for the new mission.
		MonoBehaviourSingleton<Mission>.instance = null;
		MonoBehaviourSingleton<MissionHelper>.instance = null;
		GameObject gameObject = new GameObject("Mission");
		gameObject.AddComponent<MissionHelper>().playerDefeatEnabled = false;
		return gameObject.AddComponent<LogMission>();
	}

	static LogObjective AddObjective(LogMission mission, string name)
	{
		// Each objective writes into the mission's own list, which lets one assertion check the
		// order across the mission and its objectives.
		LogObjective objective = new LogObjective { name = name, log = mission.log };
		mission.objectives.Add(objective);
		return objective;
	}

	[Fact]
	public void ADelayedCallRunsAfterTwentyServerFramesASecond()
	{
		LogMission mission = CreateMission();
		int calls = 0;
		mission.DelayCall(1f, () => calls++);
		for (int i = 0; i < 19; i++)
		{
			mission.ServerUpdate();
		}
		// Nineteen updates fall short of one second, and the check after the twenty-first leaves
		// either the twentieth or the twenty-first update free to fire the call.
		Assert.Equal(0, calls);
		mission.ServerUpdate();
		mission.ServerUpdate();
		Assert.Equal(1, calls);
	}

	[Fact]
	public void AMissionTimerReachesAllObjectivesButAnObjectiveTimerOnlyItsOwner()
	{
		LogMission mission = CreateMission();
		LogObjective first = AddObjective(mission, "first");
		AddObjective(mission, "second");
		mission.StartTimer("shared", 0.05f);
		first.StartTimer("own", 0.05f);
		mission.ServerUpdate();
		Assert.Equal(new[] { "mission:shared", "first:shared", "second:shared", "first:own" }, mission.log);
	}

	[Fact]
	public void AnObjectiveRemovedDuringAnEventDoesNotHearTheRestOfIt()
	{
		LogMission mission = CreateMission();
		LogObjective first = AddObjective(mission, "first");
		first.removeOnChatter = AddObjective(mission, "second");
		mission.ChatterEnded();
		Assert.Equal(new[] { "mission:chatter", "first:chatter" }, mission.log);
	}
}
