/// <summary>
/// Seven states, numbered from 0 (FreeMoving) to 6 (Complete) in declaration order.
/// </summary>
public enum ArrivalState
{
	FreeMoving,
	InProgress,
	Arrive,
	Stop,
	StopWithInretia,
	GiveUp,
	Complete
}
