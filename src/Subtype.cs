using System;

/// <summary>
/// A unit subtype is one bit, so prototypes and skills hold several subtypes in one mask.
/// The prototypes' editor masks fix Repair (1 << 24), Supply (1 << 25), Captureable (1 << 29)
/// and MedicalTruck (1 << 30). Not is the "no filter" entry of the selection order, the same as None.
/// </summary>
[Flags]
public enum Subtype
{
	None = 0,
	Not = None,
	Rifle = 1 << 0,
	SMG = 1 << 1,
	MG = 1 << 2,
	Sniper = 1 << 3,
	ATRifle = 1 << 4,
	Panzerschreck = 1 << 5,
	Medic = 1 << 6,
	Officer = 1 << 7,
	Engineer = 1 << 8,
	Mortar = 1 << 9,
	TankCrew = 1 << 10,
	Pilot = 1 << 11,
	Paratrooper = 1 << 12,
	LightTank = 1 << 13,
	MediumTank = 1 << 14,
	HeavyTank = 1 << 15,
	SPAntiTank = 1 << 16,
	SPArtillery = 1 << 17,
	SPAA = 1 << 18,
	ReconCar = 1 << 19,
	TowedAntiTank = 1 << 20,
	TowedArtillery = 1 << 21,
	AA = 1 << 22,
	Transporter = 1 << 23,
	Repair = 1 << 24,
	Supply = 1 << 25,
	CivilCar = 1 << 26,
	Airplane = 1 << 27,
	SandbagInstallation = 1 << 28,
	Captureable = 1 << 29,
	MedicalTruck = 1 << 30
}
