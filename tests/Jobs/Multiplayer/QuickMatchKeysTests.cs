using Code.MainMenu;
using UnityEngine;
using Xunit;

// Quick match by keys alone, as the start program joins it, after an Internet game that could not be
// created (the online matchmaker cannot be reached).
public class QuickMatchKeysTests : StartedGameTests
{
	static void Enter(MenuType entry)
	{
		Assert.True(LanKeysTests.DownTo(s => s && s.GetComponent<MenuButtonUI>()?.buttonType == (int)entry));
		MenuJobsTests.Press(KeyCode.Return);
	}

	[Fact]
	public void AfterAFailedInternetCreateQuickMatchsStartIsReachedByKeysAndQueues()
	{
		Assert.True(LanKeysTests.DownTo(s => s == MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.backButton));
		MenuJobsTests.Press(KeyCode.Return);
		Enter(MenuType.Multiplayer);
		Enter(MenuType.Internet);
		// On the Internet page Enter is the global chat's, so Space presses the buttons.
		MultiplayerUI ui = MultiplayerUI.instance;
		foreach (GameObject button in new[] { ui.createServerButton, ui.createButton })
		{
			Assert.True(LanKeysTests.DownTo(s => s == button));
			MenuJobsTests.Press(KeyCode.Space);
		}
		MessageBoxUI box = MonoBehaviourSingleton<MessageBoxUI>.instance;
		MenuJobsTests.RunUntil(() => box.isActive, 600);
		Assert.True(box.isActive);
		MenuJobsTests.Press(KeyCode.Return);

		Enter(MenuType.QuickMatch);
		Assert.True(LanKeysTests.DownTo(s => s == ui.startGameButton));
		MenuJobsTests.Press(KeyCode.Return);
		Assert.True(ui.quickMatchPanel.playersInQueueGameObject.activeSelf);
		Assert.False(ui.startGameButton.activeSelf);
	}
}
