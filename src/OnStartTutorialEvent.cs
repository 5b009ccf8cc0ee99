/*
 * Tutorial control events: starting and stopping tutorials, flashing a command button, and locking
 * camera or game input by writing flags on TutorialSystemUI.
 */
using UnityEngine;

class OnStartTutorialEvent : ServerEvent
{
	TutorialType type;
	bool hardcore;
	string param;
	float time;
	
	/// <summary>
	/// This overload takes no param, so param stays null and null reaches TutorialSystemUI.
	/// </summary>
	public OnStartTutorialEvent(TutorialType type, bool hardcore, float time)
	{
		this.type = type;
		this.hardcore = hardcore;
		this.time = time;
	}
	
	public OnStartTutorialEvent(TutorialType type, bool hardcore, string param, float time)
	{
		this.type = type;
		this.hardcore = hardcore;
		this.param = param;
		this.time = time;
	}
	
	internal override void Dispatch()
	{
		TutorialSystemUI.instance.OnStartTutorialEvent(type, hardcore, param, time);
	}
}

class OnFlashUIButtonEvent : ServerEvent
{
	InGameUI.CommandButtonType type;
	bool state;
	
	public OnFlashUIButtonEvent(InGameUI.CommandButtonType type, bool state)
	{
		this.type = type;
		this.state = state;
	}
	
	internal override void Dispatch()
	{
		InGameUI.instance.FlashUIButtonEvent(type, state);
	}
}

class OnLockCameraInputEvent : ServerEvent
{
	bool state;
	
	public OnLockCameraInputEvent(bool state)
	{
		this.state = state;
	}
	
	internal override void Dispatch()
	{
		TutorialSystemUI.instance.isCameraLocked = state;
	}
}

class OnLockGameInputEvent : ServerEvent
{
	bool state;
	
	public OnLockGameInputEvent(bool state)
	{
		this.state = state;
	}
	
	internal override void Dispatch()
	{
		TutorialSystemUI.instance.isGameInputLocked = state;
	}
}

class OnStopTutorialEvent : ServerEvent
{
	public OnStopTutorialEvent()
	{
	}
	
	internal override void Dispatch()
	{
		TutorialSystemUI.instance.OnStopTutorialEvent();
	}
}
