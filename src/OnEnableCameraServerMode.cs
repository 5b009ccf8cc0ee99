/// <summary>
/// Enabling camera server mode clears the selection and any pending command, swaps the normal UI
/// for the cutscene UI, hides outlines and silhouettes, and resets the cursor and the teleport
/// fade. Disabling hands everything to InGameUI.DisableCameraServerMode.
/// </summary>
class OnEnableCameraServerMode : ServerEvent
{
	public OnEnableCameraServerMode()
	{
	}
	
	internal override void Dispatch()
	{		
		GameInput.instance.DeselectUnits();
		GameInput.instance.ClearCommand(false);
		InGameUI.instance.FadeOutUI();		
		InGameUI.instance.FadeInCutsceneUI();			
		InGameUI.instance.ShowOutlines(false);
		InGameUI.instance.ShowSilhouettes(false);
		InGameUI.instance.SetCursor(InGameUI.CursorState.Default, false);
		InGameUI.instance.ResetCutsceneTeleportFade();
	}

}

class OnDisableCameraServerMode : ServerEvent
{
	public OnDisableCameraServerMode()
	{
	}
	
	internal override void Dispatch()
	{		
		InGameUI.instance.DisableCameraServerMode();
	}

}
