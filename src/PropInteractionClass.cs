/// <summary>
/// Who or what interacts with a prop: a weapon impact, a unit by its movement class, or an ice
/// breaking ship.
/// </summary>
public enum PropInteractionClass
{
	Impact,
	Infantry,
	LightVehicle,
	HeavyVehicle,
	IceBreaker
}
