/// <summary>
/// The first aircraft type that counts as a naval plane: it and every AircraftType after it.
/// </summary>
public enum NavyPlaneType
{
	NAVY_PLANE_TORPEDOBOMBER = AircraftType.NavalTorpedoBomber
}
