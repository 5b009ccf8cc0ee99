using System;

/// <summary>
/// Options of a convoy, one bit each: follow the path spline itself, let members take critical
/// damage or unload their crews, drop members that leave the container group, keep members that
/// have arrived, and report the leader's arrival only once the whole convoy has stopped.
/// </summary>
[Flags]
public enum ConvoyOptions
{
	None = 0,
	FollowSpline = 1 << 0,
	AllowCriticalDamage = 1 << 1,
	AllowCrewUnload = 1 << 2,
	ValidateContainerGroup = 1 << 3,
	KeepArrived = 1 << 4,
	NotifyFullStop = 1 << 5
}
