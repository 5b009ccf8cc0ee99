/// <summary>
/// Size class of a unit's effects (exhaust, water foam), chosen in its feedback prototype.
/// </summary>
public enum UnitEffectSize
{
	Small,
	Medium,
	Large
}
