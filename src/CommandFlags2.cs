/*
 * Further command flags, one bit each, so any mix of them fits in one int, with None as zero.
 */
using System;

[Flags]
public enum CommandFlags2
{
	None = 0,
	Completed = 1 << 0,
	MissionCompleted = 1 << 1,
	Handled = 1 << 2,
	Continuous = 1 << 3,
	LimitSpeed = 1 << 4,
	EnableAutoTarget = 1 << 5,
	ElevationDefined = 1 << 6,
	OffsetTarget = 1 << 7,
	Autoindependent = 1 << 8,
	GiveBackAircraftSupply = 1 << 9
}
