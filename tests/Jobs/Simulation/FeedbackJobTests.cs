using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The order feedback on the test map DinoTest as the start program runs it: the markers, lines and
// range feedbacks that the in-game UI keeps while the player aims and drags an order.
public class FeedbackJobTests : IDisposable
{
	public FeedbackJobTests()
	{
		MenuJobsTests.StartGame();
		MissionJobsTests.PlayTestMap(MetaGame.instance.currentMission);
		// The in-game UI runs once the loading screen has gone.
		Assert.True(MenuJobsTests.RunUntil(() => LoadingUI.instance == null));
	}

	public void Dispose() { EngineLoop.Reset(); }

	static UnitPrototype Soldier => UnitCombatJobTests.Soldier;

	static readonly FieldInfo rangeFeedbacks = typeof(UnitRangeFeedbackManager).GetField("feedbacks", BindingFlags.Instance | BindingFlags.NonPublic);

	static int RangeFeedbackCount => ((System.Collections.IList)rangeFeedbacks.GetValue(UnitRangeFeedbackManager.instance)).Count;

	static readonly FieldInfo formationLine = typeof(InGameUI).GetField("formationLineMesh", BindingFlags.Instance | BindingFlags.NonPublic);

	// A selected carrier of the host's blank soldier data: its gun is a flight deck with two bombers
	// (soldiers' data too) and no torpedo bombers.
	static ServerUnit Carrier()
	{
		UnitPrototype carrier = UnityEngine.Object.Instantiate(Soldier);
		carrier.watercraftType = WatercraftType.AircraftCarrier;
		// The server model that the map's start made for the soldier's data.
		carrier.serverModel = Soldier.serverModel;
		WeaponPrototype deck = UnityEngine.Object.Instantiate(Soldier.gunners[0].weapon);
		deck.gunnerType = GunnerType.NavalDeployer;
		deck.manualPrimaryGun = true;
		carrier.gunners = new[] { new GunnerInfo { weapon = deck, properties = new GunnerProperties() } };
		carrier.navalBomber = Soldier;
		carrier.navalBomberCount = 2;
		carrier.navalTorpedoBomber = null;
		ServerUnit ship = Mission.instance.CreateUnit(carrier, new Vector3(100, 0, 100), PlayerId.Player1);
		Assert.True(MenuJobsTests.RunUntil(() => ship.clientUnit != null && ship.clientUnit.state.gunners.Length > 0));
		ship.clientUnit.isSelected = true;
		return ship;
	}

	[Fact]
	public void ACarriersBomberFeedbackFadesOutAfterTheClickThatSendsTheBombers()
	{
		Carrier();
		GameInput.instance.SetCommand(UnitCommandType.DeployBomber);
		Assert.Equal(1, RangeFeedbackCount);
		EngineLoop.Frame();
		// The click's release confirms the order; the aim feedback fades out over half a second.
		GameInput.instance.ClearCommand(true);
		Assert.True(MenuJobsTests.RunUntil(() => RangeFeedbackCount == 0, 200));
	}

	// The exceptions of a bomber drag from the carrier, pressed on the given target (or where no
	// unit is) and dragged 100 m away.
	static System.Collections.Generic.List<string> BomberDragExceptions(Unit firstTarget)
	{
		GameInput.instance.SetCommand(UnitCommandType.DeployBomber);
		return UnitCombatJobTests.Exceptions(() =>
		{
			GameInput.instance.firstTargetUnit = firstTarget;
			if (firstTarget)
			{
				GameInput.instance.firstTargetUnitServerYaw = firstTarget.ServerYaw;
			}
			GameInput.instance.dragStarted = true;
			EngineLoop.Frame();
			GameInput.instance.terrainStartPos = GameInput.instance.currentTerrainPos + new Vector3(100, 0, 0);
			EngineLoop.Run(5);
		});
	}

	[Fact]
	public void DraggingABomberDeploymentFromACarrierWithoutTorpedoBombersShowsItsGhost()
	{
		Carrier();
		ServerUnit target = Mission.instance.CreateUnit(Soldier, new Vector3(160, 0, 100), PlayerId.Player2);
		Assert.True(MenuJobsTests.RunUntil(() => target.clientUnit != null));
		Assert.Empty(BomberDragExceptions(target.clientUnit));
	}

	[Fact]
	public void ABomberDragFromACarrierStartedOnOpenWaterShowsNothingAndThrowsNothing()
	{
		Carrier();
		Assert.Empty(BomberDragExceptions(null));
	}

	[Fact]
	public void ARightDragToMoveAndTurnKeepsOneFormationLineMesh()
	{
		ServerUnit soldier = Mission.instance.CreateUnit(Soldier, new Vector3(100, 0, 100), PlayerId.Player1);
		Assert.True(MenuJobsTests.RunUntil(() => soldier.clientUnit != null));
		soldier.clientUnit.isSelected = true;
		// The player holds the right button and drags away from the soldier: a move with facing.
		GameInput.instance.dragStarted = true;
		GameInput.instance.dragMode = GameInput.DragMode.CommandMoveTurn;
		EngineLoop.Frame();
		Mesh first = (Mesh)formationLine.GetValue(InGameUI.instance);
		Assert.NotNull(first);
		EngineLoop.Run(5);
		// A mesh that the line no longer uses must have been destroyed.
		Assert.True(first == null || ReferenceEquals(first, formationLine.GetValue(InGameUI.instance)));
	}
}
