/// <summary>
/// The heavy machine gun an infantry unit carries to deploy, or None.
/// </summary>
public enum HeavyGunType
{
	None,
	JpHmg,
	UsHmg
}
