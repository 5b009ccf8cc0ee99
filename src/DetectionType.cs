/// <summary>
/// How a vehicle is detected: plain, camouflaged, or camouflaged yet visible.
/// </summary>
public enum DetectionType
{
	Vehicle,
	CamouflagedVehicle,
	CamouflagedVehicleVisible
}
