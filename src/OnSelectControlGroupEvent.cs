/// <summary>
/// Selects the given control group in ControlGroupUI, and does nothing when no ControlGroupUI
/// instance exists.
/// </summary>
class OnSelectControlGroupEvent : ServerEvent
{
	ControlGroupID controlGroupID;
	
	public OnSelectControlGroupEvent(ControlGroupID controlGroupID)
	{
		this.controlGroupID = controlGroupID;
	}
	
	internal override void Dispatch()
	{
		if (ControlGroupUI.instance)
			ControlGroupUI.instance.SelectUnitGroup(controlGroupID);
	}
}
