/// <summary>
/// The unit spotted an enemy: the local player hears its detection report.
/// </summary>
class OnUnitDetected : ServerUnitEvent
{
	ServerUnit detected;

	internal OnUnitDetected(ServerUnit detected)
	{
		this.detected = detected;
	}

	internal override void Dispatch()
	{
		if (!unit.clientUnit || detected.isDead || unit.state.player != GameLogic.instance.localPlayer)
			return;
		GameLogic.instance.voiceSystem.PlayVoice(unit.clientUnit, VoiceLibrary.ReportType.Detection, VoiceLibrary.ReportChannel.Live, VoiceLibrary.ReportCause.Acknowledge, 0);
	}
}
