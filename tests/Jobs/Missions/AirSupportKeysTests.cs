using System;
using System.Linq;
using UnityEngine;
using Xunit;

// Air support on the test map by keys, as the start program feeds them (--mission DinoTest): the
// tac-bomber tab's key arms the strike, Escape cancels it, and the left mouse button (Insert) places
// it where the pointer rests, at the screen's centre.
public class AirSupportKeysTests : IDisposable
{
	public AirSupportKeysTests()
	{
		Scenes.startSceneName = "DinoTest";
		MenuJobsTests.StartGame();
		Scenes.startSceneName = "";
		Assert.True(MenuJobsTests.RunUntil(() => LoadingUI.instance && LoadingUI.instance.pressSpaceText.activeSelf));
		MenuJobsTests.Press(KeyCode.Space);
		// The support tab shows the tac bombers once the mission has given them.
		Assert.True(MenuJobsTests.RunUntil(() => LoadingUI.instance == null && InGameUI.instance.buttons.Any(b => b.visible && b.type == InGameUI.CommandButtonType.TacBomberButton)));
	}

	public void Dispose() { EngineLoop.Reset(); }

	static ServerUnit[] Aircraft() => GameLogic.instance.activeClientUnits.Where(u => u.state.player == PlayerId.Player1).Select(u => u.serverUnit).ToArray();

	[Fact]
	public void TheTacBombersStrikeAtThePointerAndLeaveAndEscapeCancelsTheStrike()
	{
		MenuJobsTests.Press(KeyCode.F2);
		Assert.Equal(UnitCommandType.CallTacBomber, GameInput.instance.selectedCommand);
		MenuJobsTests.Press(KeyCode.Escape);
		MenuJobsTests.Press(KeyCode.Mouse0);
		Assert.False(MenuJobsTests.RunUntil(() => Aircraft().Length > 0, 100));
		Assert.Equal(MetaGame.GameState.GamePlay, MetaGame.instance.gameState);

		// The arrow keys scroll the map under the pointer.
		for (int i = 0; i < 4; i++)
		{
			MenuJobsTests.Press(KeyCode.RightArrow);
		}
		EngineLoop.Run(60);
		MenuJobsTests.Press(KeyCode.F2);
		Vector3 pointer = GameInput.instance.currentTerrainPos;
		Assert.True(pointer.x > 15f, "pointer at " + pointer);
		MenuJobsTests.Press(KeyCode.Mouse0);
		Assert.True(MenuJobsTests.RunUntil(() => Aircraft().Length == 1, 100));
		Assert.True(Vector3.Distance(pointer, Aircraft()[0].state.patrolPosition) < 0.01f, "strike at " + Aircraft()[0].state.patrolPosition);
		Assert.True(MenuJobsTests.RunUntil(() => Aircraft().Length == 0, 60000, 2));
	}
}
