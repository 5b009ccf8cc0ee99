using UnityEngine;
using Xunit;

// The console as the start program prints it (host/Program.cs): after each frame, the lines of what
// the game's screen shows that changed.
public class ConsoleTests
{
	[Fact]
	public void PressingDownOnTheMainMenuPrintsTheNewlySelectedItem()
	{
		MenuJobsTests.StartGame();
		Assert.Contains("game state MainMenu, scene MainMenu, main menu up", Program.Shown.Changes());
		// The first Down selects the menu's first item, the back button; the next moves to the tutorial.
		foreach (string label in new[] { "BackButton", "TUTORIAL" })
		{
			MenuJobsTests.Press(KeyCode.DownArrow);
			Assert.Equal(new[] { "selected " + label }, Program.Shown.Changes());
		}
	}
}
