/// <summary>
/// What a ruined prop leaves in the visibility map: its sight blocking cleared to the ruin height,
/// kept as it was, or cleared and marked as dense.
/// </summary>
public enum RuinObstruction
{
	Clear,
	Preserve,
	ClearToDense
}
