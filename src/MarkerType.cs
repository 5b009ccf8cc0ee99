/// <summary>
/// The icon of an objective marker.
/// </summary>
public enum MarkerType
{
	Normal,
	Attack,
	Defend,
	Destroy,
	Examine,
	Move
}
