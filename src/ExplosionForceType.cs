/// <summary>
/// The only value, NoExplosion, is 0 and so every field's default.
/// </summary>
public enum ExplosionForceType
{
	NoExplosion
}
