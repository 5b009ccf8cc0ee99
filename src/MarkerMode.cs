/// <summary>
/// Where an objective marker is shown: on the terrain and the minimap, or on one of them.
/// </summary>
public enum MarkerMode
{
	All,
	NoTerrain,
	NoMinimap
}
