/// <summary>
/// Four health stages, in order from Healthy through Injured and Suffering to Dead.
/// </summary>
public enum HealthStatus
{
	Healthy,
	Injured,
	Suffering,
	Dead
}
