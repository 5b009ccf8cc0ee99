/// <summary>
/// The special commands whose use in a match is reported to analytics; the statistics keep one flag
/// per value, indexed from 0.
/// </summary>
public enum AnalyticsCommand
{
	None,
	APCRAmmo,
	ImprovedHEAmmo,
	Grenade,
	Panzerfaust,
	ATGrenade,
	LayTNT,
	LayMine,
	Medkit,
	RepairKit,
	Fortify,
	SmokeGrenade,
	SmokeCharge,
	Ram,
	FirePower2,
	EmergencySupplies,
	OpenHatch,
	ReinforceUnit
}
