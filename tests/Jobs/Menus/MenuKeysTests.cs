using System;
using System.IO;
using UnityEngine;
using Xunit;

// A menu job driven by keys alone, as the start program feeds the console's keys (host/Program.cs).
public class MenuKeysTests
{
	static void Press(KeyCode key)
	{
		EngineLoop.SetKey(key, true);
		EngineLoop.Frame();
		EngineLoop.SetKey(key, false);
		EngineLoop.Frame();
	}

	[Fact]
	public void FromTheCampaignEntriesTheKeysLeadThroughAMissionToItsBriefing()
	{
		EngineLoop.Reset();
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(Path.GetTempPath(), "menukeys-" + Guid.NewGuid().ToString("N")));
		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");
		EngineLoop.Run(30);
		// The first key selects the back button above the entries; on to the German campaign's map.
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return })
		{
			Press(key);
		}
		Assert.Equal(MetaGame.GameState.CampaignMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		Press(KeyCode.RightArrow);
		Assert.Equal("GE01", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name);
		// The mission page, then the commander page (one press each), then the briefing.
		Press(KeyCode.Return);
		Assert.Same(MonoBehaviourSingleton<MissionMenuUI>.instance.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
		Press(KeyCode.Return);
		Assert.Same(MonoBehaviourSingleton<GeneralPanelUI>.instance.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
		Press(KeyCode.Return);
		Assert.Equal(MetaGame.GameState.Briefing, MetaGameSingleton<MetaGame>.instance.gameState);
	}
}
