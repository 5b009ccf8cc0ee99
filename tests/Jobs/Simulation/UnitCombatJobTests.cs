using System;
using System.Linq;
using UnityEngine;
using Xunit;

// Units on the test map DinoTest as the start program runs it: created by the mission's own calls on
// the host's blank unit data, selected and ordered as the in-game input does, stepped by the server.
public class UnitCombatJobTests : IDisposable
{
	public UnitCombatJobTests()
	{
		MenuJobsTests.StartGame();
		MissionJobsTests.PlayTestMap(MetaGame.instance.currentMission);
	}

	public void Dispose() { EngineLoop.Reset(); }

	static bool RunUntil(Func<bool> done) => MenuJobsTests.RunUntil(done, 3000, 2);

	// Orders go to the selected units, as a click on them selects them.
	static void Order(ServerUnit unit, Action issue)
	{
		Assert.True(RunUntil(() => unit.clientUnit != null));
		foreach (Unit selected in GameLogic.instance.selectedClientUnits.ToArray())
		{
			selected.isSelected = false;
		}
		unit.clientUnit.isSelected = true;
		issue();
	}

	// The blank infantry prototype that the host's scene table gives the test map.
	internal static UnitPrototype Soldier => Resources.FindObjectsOfTypeAll<UnitPrototype>().First(p => p.type == UnitType.Infantry);

	// The exceptions that the engine logs while the given steps run.
	internal static System.Collections.Generic.List<string> Exceptions(Action steps)
	{
		var errors = new System.Collections.Generic.List<string>();
		Application.LogCallback log = (text, stack, type) => { if (type == LogType.Exception) errors.Add(text + stack); };
		Application.logMessageReceived += log;
		try
		{
			steps();
		}
		finally
		{
			Application.logMessageReceived -= log;
		}
		return errors;
	}

	[Fact]
	public void UnitsMoveWhenOrderedAndFightUntilOneDies()
	{
		ServerUnit walker = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		Vector3 point = new Vector3(100, 0, 140);
		Order(walker, () => CommandQueue.instance.IssueCommand(UnitCommandType.MoveToPoint, point));
		Assert.True(RunUntil(() => Vector3.Distance(walker.ServerPosition, point) < 2f), "walker at " + walker.ServerPosition);

		ServerUnit enemy = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 180), PlayerId.Player2);
		// A player clicks an enemy that the own side sees.
		Assert.True(RunUntil(() => enemy.IsVisible(PlayerId.Player1)));
		Order(walker, () => CommandQueue.instance.IssueCommand(UnitCommandType.AttackUnit, enemy.clientUnit));
		Assert.True(RunUntil(() => enemy.state.hp < 1f));
		Assert.True(RunUntil(() => enemy.IsDeadOrDestroyed));
	}

	[Fact]
	public void AWoundedSoldierWhoseLastHPPointBleedsAwayIsReportedDead()
	{
		ServerUnit wounded = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		// One HP point left: the suffering drain takes exactly that point.
		wounded.state.hp = 1.0f / wounded.GetFullHP();
		Assert.True(RunUntil(() => wounded.state.isSuffering));
		Assert.True(RunUntil(() => wounded.state.hp <= 0));
		Assert.True(RunUntil(() => wounded.scoreGranted));
		Assert.True(RunUntil(() => wounded.IsDeadOrDestroyed));
	}

	[Fact]
	public void AHeavyGunCarrierWithoutADeployerShowsItsOwnGhostForTheDeployCommand()
	{
		ServerUnit carrier = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		carrier.state.resources.heavyGun = HeavyGunType.UsHmg;
		Assert.Empty(Exceptions(() =>
		{
			// The player chooses the deploy command with the carrier selected; its ghost follows the cursor.
			Order(carrier, () => GameInput.instance.SetCommand(UnitCommandType.DeployHeavyGun));
			Assert.True(RunUntil(() => InGameUI.instance.heavyMGGhostPositions.ContainsKey(carrier)));
			EngineLoop.Run(5);
		}));
	}

	// While anyone in a group stands, a member lying down does not set the group's pace: the one
	// standing walks, not crawls (4 km/h, about 1.1 m/s).
	[Fact]
	public void AGroupWithOneSoldierLyingDownMovesAtTheStandingSpeed()
	{
		ServerUnit standing = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		ServerUnit lying = Mission.instance.CreateUnit(Soldier, new Vector3(104, 0, 100), PlayerId.Player1);
		Order(lying, () => CommandQueue.instance.IssueCommand(UnitCommandType.SetBaseLay));
		Assert.True(RunUntil(() => lying.GetStance() == UnitState.Stance.Lying && !lying.IsStanceChanging()));

		Assert.True(RunUntil(() => standing.clientUnit != null));
		standing.clientUnit.isSelected = true;
		Vector3 start = standing.ServerPosition;
		float startTime = GameLogic.instance.elapsedTime;
		CommandQueue.instance.IssueCommand(UnitCommandType.MoveToPoint, new Vector3(102, 0, 160));
		Assert.True(RunUntil(() => Vector3.Distance(standing.ServerPosition, start) > 20f), "standing at " + standing.ServerPosition);
		Assert.True(GameLogic.instance.elapsedTime - startTime < 10f, "20 m took " + (GameLogic.instance.elapsedTime - startTime) + " s");
	}

	// A unit leaving a transport drives out through the entrance first, and the transport hears
	// when it is out, as CargoManager orders it.
	[Fact]
	public void AnIntroMoveReportsItsEndToTheOneWhoOrderedIt()
	{
		ServerUnit unit = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		bool isOut = false;
		var command = new UnitCommand(UnitCommandType.MoveToPoint, new Vector3(100, 0, 130), 0.5f);
		command.offset = new Kite.Vec2(100, 110);
		command.flags |= CommandFlags.Intro | CommandFlags.IntroCompletionDelegate;
		command.CompletionDelegate = (executor, done) => isOut = true;
		Assert.True(RunUntil(() => unit.clientUnit != null));
		unit.ExecuteCommand(command, true);
		Assert.True(RunUntil(() => isOut), "unit at " + unit.ServerPosition);
	}

	// A fighter that a carrier sends out, as NavalDeployer launches it, is shot down: the carrier
	// counts it off its mission.
	[Fact]
	public void ACarrierFighterShotDownLeavesTheCarriersMissionCount()
	{
		ServerUnit carrier = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		UnitPrototype airplane = Resources.FindObjectsOfTypeAll<UnitPrototype>().First(p => p.type == UnitType.Aircraft);
		ServerUnit fighter = Mission.instance.CreateUnit(airplane, new Vector3(100, 0, 120), PlayerId.Player1);
		carrier.state.navalFightersOnMission++;
		fighter.aircraftType = AircraftType.EXTERNAL_AIR_SUPPORT_COUNT;
		fighter.carrier = carrier;
		fighter.state.hp = 0;
		Assert.True(RunUntil(() => fighter.state.isDead));
		Assert.Equal(0, carrier.state.navalFightersOnMission);
	}
}
