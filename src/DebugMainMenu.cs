using UnityEngine;

/// <summary>
/// Developer options chosen in the debug main menu: a fixed random seed for the game, and the
/// mode of the skirmish auto test.
/// </summary>
public class DebugMainMenu : MetaGameSingleton<DebugMainMenu>
{
	public bool useSeed;

	public int seed;

	public SkirmishAutoTestManager.TestMode SkirmishTestMode;
}
