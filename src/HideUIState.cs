/// <summary>
/// How much of the in-game interface is hidden. The hide key steps Normal, HideUIAndFow, Hidden and
/// back to Normal; ForceHidden is set by code and also returns to Normal on the next step.
/// </summary>
public enum HideUIState
{
	Normal,
	HideUIAndFow,
	Hidden,
	ForceHidden
}
