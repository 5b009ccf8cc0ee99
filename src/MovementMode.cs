/// <summary>
/// One movement mode at a time; these values are not flags.
/// </summary>
public enum MovementMode
{
	Normal,
	TurnOnly,
	Stationary
}
