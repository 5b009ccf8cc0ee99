using UnityEngine;
using Xunit;

// A menu job driven by keys alone, as the start program feeds the console's keys (host/Program.cs).
public class MenuKeysTests
{
	[Fact]
	public void FromTheCampaignEntriesTheKeysLeadThroughAMissionToItsBriefing()
	{
		MenuJobsTests.StartGame();
		// The first key selects the back button above the entries; on to the German campaign's map.
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return })
		{
			MenuJobsTests.Press(key);
		}
		Assert.Equal(MetaGame.GameState.CampaignMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		MenuJobsTests.Press(KeyCode.RightArrow);
		Assert.Equal("GE01", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name);
		// The mission page, then the commander page (one press each), then the briefing.
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Same(MonoBehaviourSingleton<MissionMenuUI>.instance.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Same(MonoBehaviourSingleton<GeneralPanelUI>.instance.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Equal(MetaGame.GameState.Briefing, MetaGameSingleton<MetaGame>.instance.gameState);
	}
}
