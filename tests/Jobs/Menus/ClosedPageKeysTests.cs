using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// A main-menu page that the game hides by its fade (FadeOut) is out of the keys' reach once closed; so are
// the save and controls pages and the in-game UI until the game shows them.
public class ClosedPageKeysTests
{
	[Fact]
	public void AfterEscapeFromTheBonusMissionsTheArrowsSelectNothingOfThatPage()
	{
		MenuJobsTests.StartGame();
		EventSystem events = MetaGameSingleton<CommonUI>.instance.eventSystem;
		Transform page = MonoBehaviourSingleton<BonusMissionsUI>.instance.transform;
		// From the campaign entries the back button above them leads to the top level, down to its bonus missions.
		MenuJobsTests.Press(KeyCode.DownArrow);
		MenuJobsTests.Press(KeyCode.Return);
		for (int i = 0; i < 20 && events.currentSelectedGameObject.GetComponent<MenuButtonUI>()?.buttonType != (int)MenuType.BonusMissions; i++)
		{
			MenuJobsTests.Press(KeyCode.DownArrow);
		}
		MenuJobsTests.Press(KeyCode.Return);
		MenuJobsTests.Press(KeyCode.DownArrow);
		Assert.True(events.currentSelectedGameObject.transform.IsChildOf(page));
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Null(MetaGameSingleton<CommonUI>.instance.currentPanel);
		foreach (KeyCode key in new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.DownArrow })
		{
			MenuJobsTests.Press(key);
			Assert.False(events.currentSelectedGameObject.transform.IsChildOf(page));
		}
	}

	[Fact]
	public void FromTheCampaignMapTheArrowsStayInTheMenuAndItsBackButtonWaitsBehindAPage()
	{
		MenuJobsTests.StartGame();
		EventSystem events = MetaGameSingleton<CommonUI>.instance.eventSystem;
		MainMenuUI menu = MonoBehaviourSingleton<MainMenuUI>.instance;
		// From the campaign entries: the back button above them, on to the German campaign's map, then around it.
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.LeftArrow, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.RightArrow })
		{
			MenuJobsTests.Press(key);
			Assert.Same(menu.transform, events.currentSelectedGameObject.transform.root);
		}
		// Back at the campaign entries, Mission Extras opens; the menu's back button behind it leaves the entries be.
		MenuJobsTests.Press(KeyCode.Escape);
		for (int i = 0; i < 20 && events.currentSelectedGameObject?.GetComponent<MenuButtonUI>()?.buttonType != (int)MenuType.MissionExtras; i++)
		{
			MenuJobsTests.Press(KeyCode.DownArrow);
		}
		MenuJobsTests.Press(KeyCode.Return);
		for (int i = 0; i < 20 && events.currentSelectedGameObject != menu.mainMenuPanel.backButton; i++)
		{
			MenuJobsTests.Press(KeyCode.UpArrow);
		}
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Same(MonoBehaviourSingleton<MissionExtrasUI>.instance.panel, MetaGameSingleton<CommonUI>.instance.currentPanel);
		Assert.Contains(menu.GetComponentsInChildren<MenuButtonUI>(), button => button.buttonType == (int)MenuType.MissionExtras);
	}
}
