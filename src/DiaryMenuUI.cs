/// <summary>
/// The diary page of the main menu.
/// </summary>
public class DiaryMenuUI : MainMenuPageUI<DiaryMenuUI>
{
}
