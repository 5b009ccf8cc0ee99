/// <summary>
/// How the formation line of a drag order is drawn: not at all, from start to target, or reversed.
/// </summary>
public enum FormationLineMode
{
	None,
	Off,
	Normal,
	Reverse
}
