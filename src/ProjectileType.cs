/// <summary>
/// The kind of projectile, from plain bullets to flame, smoke and area shots.
/// </summary>
public enum ProjectileType
{
	Bullet,
	AP,
	HE,
	Flame,
	Smoke,
	SatchelCharge,
	Reinforce,
	Unit,
	Area
}
