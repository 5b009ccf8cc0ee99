/// <summary>
/// The credits page of the main menu.
/// </summary>
public class CreditsUI : MainMenuPageUI<CreditsUI>
{
}
