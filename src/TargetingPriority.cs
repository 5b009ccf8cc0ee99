/// <summary>
/// Ways of ranking targets; Nearest, value zero, is the default.
/// </summary>
public enum TargetingPriority
{
	Nearest,
	HighestDPSAgainstStrongestTarget,
	HighestDPSAgainstMostDamagedTarget
}
