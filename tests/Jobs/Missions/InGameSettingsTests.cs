using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The settings and controls pages of the in-game menu on the test map: a setting changed by keys is
// kept, the controls page lists the key bindings and rebinds one by keys, and Escape goes back from the
// menu's settings entries to its main entries.
public class InGameSettingsTests : IDisposable
{
	public InGameSettingsTests()
	{
		MenuJobsTests.StartGame();
		MissionJobsTests.PlayTestMap(Missions.GE01);
		for (int i = 0; i < 2000 && (MetaGame.instance.IsLoadingAdditive || LoadingUI.instance); i++)
		{
			EngineLoop.Frame();
		}
	}

	public void Dispose() { EngineLoop.Reset(); }

	// The in-game menu's entry of that type clicked, then a frame.
	static void Click(MenuType type)
	{
		MonoBehaviourSingleton<InGameMenuUI>.instance.GetComponentsInChildren<MenuButtonUI>().First(b => b.buttonType == (int)type).GetComponent<Button>().onClick.Invoke();
		EngineLoop.Frame();
	}

	static GameObject Selected => MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;

	[Fact]
	public void ASettingChangedInGameIsKeptAndTheControlsPageRebindsAKey()
	{
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.InGameMenu, MetaGame.instance.gameState);
		Click(MenuType.Settings);
		Click(MenuType.Game);
		MenuJobsTests.Press(KeyCode.DownArrow);
		Assert.Equal("ProjectileTrails", Selected.name);
		MenuJobsTests.Press(KeyCode.RightArrow);
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Equal(0f, PlayerPrefs.GetFloat("ProjectileTrails", 1f));

		// Accepting goes back to the in-game menu's settings entries.
		Click(MenuType.MouseAndKeyboard);
		Assert.Equal(KeyboardCommand.CommandPanel01, Selected.GetComponent<LayoutKeybindingButton>().KeyboardCommand);
		// Enter on a binding waits for a key, which the command then takes.
		MenuJobsTests.Press(KeyCode.Return);
		MenuJobsTests.Press(KeyCode.K);
		Assert.Equal(KeyCode.K, KeyboardLayoutSchemes.GetKeyCodeByCommand(KeyboardCommand.CommandPanel01));
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.False(MonoBehaviourSingleton<LayoutsUI>.instance.isActive);
		// Escape on the settings entries goes back to the menu's main entries.
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.InGameMenu, MetaGame.instance.gameState);
		Assert.Equal((int)MenuType.Resume, MonoBehaviourSingleton<InGameMenuUI>.instance.GetComponentInChildren<MenuButtonUI>().buttonType);
	}
}
