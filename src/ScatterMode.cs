/// <summary>
/// Shot scatter: normal, low deviance between barrels, or fanned barrels without scatter.
/// </summary>
public enum ScatterMode
{
	Normal,
	LowDevianceBarrels,
	FanBarrelsNoScatter
}
