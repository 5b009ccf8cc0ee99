/// <summary>
/// The feedback of decoy units: only what every unit shows.
/// </summary>
public class DummyFeedback : UnitFeedbackBase
{
}
