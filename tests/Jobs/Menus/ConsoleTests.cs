using System;
using System.IO;
using UnityEngine;
using Xunit;

// The console as the start program prints it (host/Program.cs): after each frame, the lines of what
// the game's screen shows that changed.
public class ConsoleTests
{
	[Fact]
	public void PressingDownOnTheMainMenuPrintsTheNewlySelectedItem()
	{
		EngineLoop.Reset();
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N")));
		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");
		EngineLoop.Run(30);
		Assert.Contains("game state MainMenu, scene MainMenu, main menu up", Program.Shown.Changes());
		// The first Down selects the menu's first item, the back button; the next moves to the tutorial.
		foreach (string label in new[] { "BackButton", "TUTORIAL" })
		{
			EngineLoop.SetKey(KeyCode.DownArrow, true);
			EngineLoop.Frame();
			EngineLoop.SetKey(KeyCode.DownArrow, false);
			EngineLoop.Frame();
			Assert.Equal(new[] { "selected " + label }, Program.Shown.Changes());
		}
	}
}
