/*
 * Walks the main menu to the LAN page by key presses, then hosts a LAN match from a second
 * Multiplayer object in this process and joins its list row by keys. DownTo moves the EventSystem
 * selection with Down presses and reports whether the wanted object was reached, and RunUntil
 * pumps up to 1000 frames.
 */
using System;
using System.Linq;
using Code.MainMenu;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The LAN page by keys alone, as the start program joins it: another game on this machine hosts a lobby.
public class LanKeysTests : StartedGameTests
{
	static void RunUntil(Func<bool> done) => MenuJobsTests.RunUntil(done, 1000);

	// Presses Down until the selection is the wanted one, at most 40 times.
	internal static bool DownTo(Func<GameObject, bool> wanted)
	{
		for (int i = 0; i < 40 && !wanted(EventSystem.current.currentSelectedGameObject); i++)
		{
			MenuJobsTests.Press(KeyCode.DownArrow);
		}
		// Checked again because the loop also stops after 40 presses, and a false here fails the
		// caller's Assert.
		return wanted(EventSystem.current.currentSelectedGameObject);
	}

	[Fact]
	public void TheFoundLobbysRowIsJoinedByKeysAndTheKeysReachItsSlots()
	{
		MainMenuUI menu = MonoBehaviourSingleton<MainMenuUI>.instance;
		// A null entry picks the back button, and the two others pick menu buttons by their
		// buttonType.
		foreach (MenuType? entry in new MenuType?[] { null, MenuType.Multiplayer, MenuType.LAN })
		{
			Assert.True(DownTo(s => entry == null ? s == menu.mainMenuPanel.backButton : s && s.GetComponent<MenuButtonUI>()?.buttonType == (int)entry));
			MenuJobsTests.Press(KeyCode.Return);
		}
		GameObject other = new GameObject("Multiplayer Host");
		UnityEngine.Object.DontDestroyOnLoad(other);
		Multiplayer host = other.AddComponent<Multiplayer>();
		// One frame lets the new component's Start run before it is set up.
		EngineLoop.Frame();
		host.SetMultiplayerType(MultiplayerGameType.LAN);
		host.CreateLANMatch();
		MultiplayerUI ui = MultiplayerUI.instance;
		RunUntil(() => ui.listBoxGrid.GetComponentInChildren<LoadListItem>() != null);

		Assert.True(DownTo(s => s && s.GetComponent<LoadListItem>()));
		MenuJobsTests.Press(KeyCode.Return);
		RunUntil(() => ui.state == MPUIState.CreateGame);
		Assert.Equal(MPUIState.CreateGame, ui.state);
		Assert.True(DownTo(s => s == ui.readyButton));
		MenuJobsTests.Press(KeyCode.Space);
		RunUntil(() => ui.notReadyButton.activeSelf);
		Assert.True(ui.notReadyButton.activeSelf);
		Assert.True(DownTo(s => s == ui.createGamePanel.playerDropdowns[1].gameObject));
	}
}
