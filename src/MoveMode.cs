/// <summary>
/// How a group moves; the flags combine, e.g. Directional | EdgeWalk.
/// </summary>
[System.Flags]
public enum MoveMode
{
	Normal = 0,
	Directional = 1,
	EdgeWalk = 2,
	Patrol = 4
}
