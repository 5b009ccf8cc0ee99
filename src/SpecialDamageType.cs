/// <summary>
/// Special damage kinds; Normal, the first member, is the zero default.
/// </summary>
public enum SpecialDamageType
{
	Normal,
	NoSpecialDamage,
	Fire,
	FireThrower,
	RAM,
	TrueDamage,
	GermanTurret,
	BanzaiCharge,
	Ricochet,
	Deflect,
	CritDamage
}
