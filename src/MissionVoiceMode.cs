/// <summary>
/// How a chatter line sounds: spoken nearby or over the radio.
/// </summary>
public enum MissionVoiceMode
{
	Normal,
	Radio
}
