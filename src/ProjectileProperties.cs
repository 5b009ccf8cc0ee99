using System;

/// <summary>
/// Extra options of a projectile, one bit each.
/// </summary>
[Flags]
public enum ProjectileProperties
{
	None = 0,
	FreeFall = 1 << 0,
	Soft = 1 << 1,
	Physics2D_AOE = 1 << 2
}
