/// <summary>
/// The feedback of mines, explosive charges and other static explosives: only what every unit
/// shows.
/// </summary>
public class ExplosiveFeedback : UnitFeedbackBase
{
}
