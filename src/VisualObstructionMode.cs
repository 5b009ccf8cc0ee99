/// <summary>
/// Three kinds of visual obstruction, from none to height map plus line of sight.
/// </summary>
public enum VisualObstructionMode
{
	None,
	LineOfSight,
	HeightMapAndLineOfSight
}
