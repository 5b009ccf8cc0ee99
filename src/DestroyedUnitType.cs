/// <summary>
/// The kinds of units the kill and loss statistics count; values index those counts (at most 8).
/// </summary>
public enum DestroyedUnitType
{
	Infantry,
	Tank,
	AntiTank,
	Artillery,
	Vehicle,
	Aircraft,
	Other
}
