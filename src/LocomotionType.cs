/// <summary>
/// How a driver moves its unit: on tracks (turning in place), sliding, or not at all (Static,
/// a unit that only turns).
/// </summary>
public enum LocomotionType
{
	Tracks,
	Slide,
	Static
}
