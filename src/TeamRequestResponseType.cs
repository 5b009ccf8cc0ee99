/// <summary>
/// The skirmish AI's answer to a team request. None means a group can handle it.
/// </summary>
public enum TeamRequestResponseType
{
	None,
	UnitGroupSent,
	HelperGroupSent,
	InvalidGroupType,
	NoUnits,
	InvalidRequestPosition,
	Cancelled
}
