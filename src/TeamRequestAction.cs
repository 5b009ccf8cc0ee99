/// <summary>
/// What a team request asks the skirmish AI to do at the requested place: defend an own flag,
/// capture a flag not held by the team, or attack at a place without a flag. None: no request can
/// be made there.
/// </summary>
public enum TeamRequestAction
{
	None,
	DefendLocation,
	AttackAtLocation,
	CaptureLocation
}
