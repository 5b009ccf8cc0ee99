/// <summary>
/// Holds one mission's progress fields, each starting at zero, false or the enum default, and the
/// empty constructor keeps those defaults.
/// </summary>
public class MissionProgress {
    internal int star = 0;
    internal int silverStar = 0;
    internal bool easyModeSelected = false;

    internal bool challenge1 = false;

    internal bool challenge2 = false;

    internal int bestScore = 0;
    internal GeneralType bestGeneral;

    /// <summary>
    /// Sized once to the number of GeneralType constants, giving one flag per constant.
    /// </summary>
    internal bool [] isCompletedWithGeneral = new bool[System.Enum.GetValues (typeof (GeneralType)).Length];
    internal bool extraContentWasVisited = false;

    public MissionProgress ()
    {
	}
}
