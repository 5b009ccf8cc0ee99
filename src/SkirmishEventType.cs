/// <summary>
/// Kinds of skirmish events the AI players track and react to.
/// </summary>
public enum SkirmishEventType
{
	AirSupportRequested
}
