/// <summary>
/// Handles a network inconsistency. It pauses the game, reports the multiplayer end as an
/// inconsistency and shows an OK network-error box whose action returns to the main menu.
/// skipNextUpdateBecauseOfUIEvent is set now and set again when OK is chosen.
/// </summary>
class OnPauseGameEvent : ServerEvent
{
	bool inMultiplayerToo;

	internal OnPauseGameEvent(bool inMultiplayerToo)
	{
		this.inMultiplayerToo = inMultiplayerToo;
	}
	
	internal override void Dispatch()
	{
		MetaGame.instance.PauseGame(inMultiplayerToo);
		
		Multiplayer.instance.ReportMultiplayerEnd(AnalyticsMultiplayerFinished.Inconsistency);
		
		MessageBoxUI.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, MultiMessage.NetworkError.ToString(), true);
		MessageBoxUI.instance.selectAction = delegate() { InGameUI.instance.ReturnToMainMenuButtonEvent(); CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true; };
		CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
	}
}
