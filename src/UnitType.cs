using System;

/// <summary>
/// One bit per unit type, as the prototypes' editor masks read them (34 is Vehicle | Armor,
/// 174 the types with crews, 3208 the obstructing structures).
/// </summary>
[Flags]
public enum UnitType
{
	None = 0,
	Infantry = 1,
	Vehicle = 2,
	Aircraft = 4,
	Building = 8,
	Dummy = 16,
	Armor = 32,
	Destructible = 64,
	Trench = 128,
	ClassicZeppelin = 256,
	Mine = 512,
	Bridge = 1024,
	Obstacle = 2048,
	TNT = 4096,
	SatchelCharge = 8192,
	Smoke = 16384
}
