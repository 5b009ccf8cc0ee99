/// <summary>
/// The driver kinds: path, crew, building, aircraft, naval, naval aircraft, parachute.
/// </summary>
public enum DriverType
{
	PathDriver,
	CrewDriver,
	BuildingDriver,
	AircraftDriver,
	NavalDriver,
	NavalAircraftDriver,
	ParachuteDriver
}
