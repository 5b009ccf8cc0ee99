/// <summary>
/// The aircraft was called back from its mission; its crew acknowledges over the radio.
/// </summary>
class OnAircraftCalledBackEvent : ServerUnitEvent
{
	internal OnAircraftCalledBackEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			GameLogic.instance.voiceSystem.PlayVoice(unit.clientUnit, VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportChannel.Transmission, VoiceLibrary.ReportCause.Acknowledge, 0);
	}
}
