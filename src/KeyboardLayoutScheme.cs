/// <summary>
/// The two built-in hotkey layouts; the value indexes each command's key array.
/// </summary>
public enum KeyboardLayoutScheme
{
	Classic,
	SuddenStrike
}
