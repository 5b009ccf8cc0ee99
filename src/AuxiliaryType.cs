using System;

/// <summary>
/// Extra traits of a unit, one bit each; the editor masks fix Watercraft (4) and ParkedUnit (16),
/// and 12 is the watercraft and amphibious cargo carriers.
/// </summary>
[Flags]
public enum AuxiliaryType
{
	None = 0,
	Module = 1,
	TargetableModule = 2,
	Watercraft = 4,
	Amphibious = 8,
	ParkedUnit = 16,
	Train = 32,
	RescueVehicle = 64,
	DeployedHeavyGun = 128,
	PontoonBridge = 256,
	DiggedHole = 512,
	HiddenReserveCave = 1024,
	AquaticObject = 2048,
	MountedArtillery = 4096,
	DetailedProxy = 8192,
	CaptureLocked = 16384,
	PlayerOwned = 32768,
	InfantrySupply = 65536,
	DestroyableObject = 131072,
	Autonomous = 262144,
	AircraftDetector = 524288
}
