/// <summary>
/// Targeting modes; Normal, the first member, is the zero default value.
/// </summary>
public enum TargetingMode
{
	Normal,
	Passive,
	PassiveNoTarget,
	Slave,
	PatrolPoint,
	TargetArea,
	ScatterArea,
	SubUnitOffset,
	HugeTargets,
	AirborneTargets
}
