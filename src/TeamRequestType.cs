/// <summary>
/// The kind of help request a player sends to the team: a minor or a major one, by a human or by
/// the skirmish AI.
/// </summary>
public enum TeamRequestType
{
	None,
	Minor,
	Major,
	AiMinor,
	AiMajor
}
