/// <summary>
/// The seat a crew member takes in a vehicle or building; the client places the crew model by it.
/// </summary>
public enum SeatType
{
	Regular,
	Driver,
	Gunner,
	PrimaryGunner,
	Passenger,
	Commander
}
