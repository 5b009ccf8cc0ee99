/// <summary>
/// Maps a Nation value to a fixed localization key string.
/// </summary>
public static class NationFormatter
{
    public static string ToLocalizationKey(this Nation n)
    {
        switch (n)
        {
            case Nation.Allied: return "Nation_Allied";
            case Nation.German: return "Nation_German";
            case Nation.Russian: return "Nation_Russian";
        }

        // Any value outside the three cases falls through to this key.
        return "Nation_INVALID";
    }
}
