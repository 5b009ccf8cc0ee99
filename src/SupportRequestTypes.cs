/*
 * Bit flags of a unit's support needs; one value may combine several.
 */
using System;

[Flags]
public enum SupportRequestTypes
{
	None = 0,
	Repair = 1 << 0,
	Ammo = 1 << 1,
	Fuel = 1 << 2
}
