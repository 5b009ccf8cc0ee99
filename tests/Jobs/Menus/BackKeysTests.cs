using System;
using UnityEngine;
using Xunit;

// Escape goes back from a page of the main menu, as the start program feeds the console's keys.
public class BackKeysTests
{
	[Fact]
	public void EscapeLeavesTheCampaignMapForTheEntriesThatOpenItAgain()
	{
		// From the campaign entries: the back button above them, then on to the German campaign's map.
		KeyCode[] toTheMap = { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return };
		MenuJobsTests.StartGame();
		Array.ForEach(toTheMap, MenuJobsTests.Press);
		Assert.Equal(MetaGame.GameState.CampaignMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.MainMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		Assert.Null(MetaGameSingleton<CommonUI>.instance.currentPanel);
		Array.ForEach(toTheMap, MenuJobsTests.Press);
		Assert.Equal(MetaGame.GameState.CampaignMenu, MetaGameSingleton<MetaGame>.instance.gameState);
	}
}
