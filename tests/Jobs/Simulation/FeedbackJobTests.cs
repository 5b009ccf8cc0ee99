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

	static UnitPrototype Soldier => Resources.FindObjectsOfTypeAll<UnitPrototype>().First(p => p.type == UnitType.Infantry);

	static readonly FieldInfo formationLine = typeof(InGameUI).GetField("formationLineMesh", BindingFlags.Instance | BindingFlags.NonPublic);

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
