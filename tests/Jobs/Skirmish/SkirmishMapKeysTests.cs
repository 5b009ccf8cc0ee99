using System.Linq;
using Code.MainMenu;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The skirmish page's map list by keys, as the start program joins it: the main menu's Skirmish entry,
// then Enter on a map's row.
public class SkirmishMapKeysTests : StartedGameTests
{
	[Fact]
	public void EnterOnAMapRowChoosesThatMapAndTheListStays()
	{
		MainMenuUI menu = MonoBehaviourSingleton<MainMenuUI>.instance;
		menu.mainMenuPanel.backButton.GetComponent<Button>().onClick.Invoke();
		EngineLoop.Run(5);
		menu.GetComponentsInChildren<MenuButtonUI>().First(b => b.buttonType == (int)MenuType.Skirmish).GetComponent<Button>().onClick.Invoke();
		EngineLoop.Run(5);
		MultiplayerUI ui = MultiplayerUI.instance;
		LoadListItem row = ui.listBoxGrid.GetComponentsInChildren<LoadListItem>()[1];
		row.GetComponent<Toggle>().Select();
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Equal(MPUIState.SelectMap, ui.state);
		Assert.Equal(Missions.MP01 + row.index, Multiplayer.instance.lobbySettings.mission);
	}
}
