/// <summary>
/// The badges a player earns during a mission; statistics index their counts by value from 0.
/// </summary>
public enum BadgeType
{
	SteelWall,
	SteelWallExtended,
	KilledVehicleByInfantry,
	KilledVehicleByInfantryExtended,
	Backstab,
	BackstabExtended,
	CaptureEnemyUnit,
	CaptureEnemyUnitExtended,
	Headshot,
	HeadshotExtended,
	DestoryAirplane,
	Wounded,
	Housing,
	Demolisher,
	AirSupport
}
