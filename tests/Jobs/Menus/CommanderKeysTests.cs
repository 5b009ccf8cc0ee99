using System.IO;
using UnityEngine;
using Xunit;

// The commander page driven by keys, as the start program feeds the console's keys (host/Program.cs).
public class CommanderKeysTests
{
	[Fact]
	public void ACommanderChosenByKeysIsTheProfilesSelectedGeneralAfterARestart()
	{
		string data = Path.Combine(Path.GetTempPath(), "commander-" + System.Guid.NewGuid().ToString("N"));
		MenuJobsTests.StartGame(data);
		// To GE01's commander page; the first arrow selects the menu's first entry, the next the first
		// commander; Space picks it, Return starts the mission.
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.RightArrow, KeyCode.Return, KeyCode.Return, KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.Space })
		{
			MenuJobsTests.Press(key);
		}
		Assert.Equal("Infantry", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name);
		MenuJobsTests.Press(KeyCode.Return);
		Assert.Equal(MetaGame.GameState.Briefing, MetaGameSingleton<MetaGame>.instance.gameState);
		MenuJobsTests.StartGame(data);
		Assert.Equal(GeneralType.Infantry, MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral());
	}
}
