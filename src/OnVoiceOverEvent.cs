/// <summary>
/// A voice report of the unit. ownerOnly: only the player who owns the unit hears it (the
/// acknowledgement of his own command).
/// </summary>
class OnVoiceOverEvent : ServerUnitEvent
{
	VoiceLibrary.ReportType type;
	VoiceLibrary.ReportCause cause;
	VoiceLibrary.ReportChannel channel;
	bool ownerOnly;

	internal OnVoiceOverEvent(VoiceLibrary.ReportType type, VoiceLibrary.ReportCause cause, VoiceLibrary.ReportChannel channel, bool ownerOnly = false)
	{
		this.type = type;
		this.cause = cause;
		this.channel = channel;
		this.ownerOnly = ownerOnly;
	}

	internal override void Dispatch()
	{
		if (!unit.clientUnit || (ownerOnly && unit.state.player != GameLogic.instance.localPlayer))
			return;
		GameLogic.instance.voiceSystem.PlayVoice(unit.clientUnit, type, channel, cause, 0);
	}
}
