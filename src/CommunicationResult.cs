/// <summary>
/// The answer of a matchmaker request. OK and Success are the same answer: the matchmakers report
/// Success and Multiplayer checks for OK.
/// </summary>
public enum CommunicationResult
{
	OK = 0,
	Success = OK,
	GenericError,
	ServiceError
}
