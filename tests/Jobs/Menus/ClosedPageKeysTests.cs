using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// A main-menu page that the game hides by its fade (FadeOut) is out of the keys' reach once closed.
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
}
