/// <summary>
/// The shape of a Dubins path: three parts, each a left turn (L), right turn (R) or straight (S).
/// Drift is the fallback of one straight segment from start to goal.
/// </summary>
public enum DubinsPathType
{
	LSL,
	RSR,
	LSR,
	RSL,
	RLR,
	LRL,
	Drift
}
