/// <summary>
/// Kind of flock disturbance; FlockSystemPrototype looks up its radius, significance and lifeTime,
/// else the defaults.
/// </summary>
public enum FlockTrampleType
{
	Movement,
	Impact
}
