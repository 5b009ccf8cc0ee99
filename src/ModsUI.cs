/// <summary>
/// The mods page of the main menu.
/// </summary>
public class ModsUI : MainMenuPageUI<ModsUI>
{
}
