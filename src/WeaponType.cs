/// <summary>
/// Seven weapon kinds; Normal is first, so it is the default value 0.
/// </summary>
public enum WeaponType
{
	Normal,
	ManualFlak,
	Smoke,
	Grenade,
	GrenadeAT,
	Panzerfaust,
	SatchelCharge
}
