/// <summary>
/// Who gave a gunner its current order: none, the unit, its group or the gunner itself.
/// </summary>
public enum CommandAuthority
{
	None,
	Unit,
	Group,
	Gunner
}
