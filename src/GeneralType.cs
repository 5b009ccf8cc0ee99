/// <summary>
/// The commander chosen for a campaign; the profile loops from Infantry to Motorized.
/// </summary>
public enum GeneralType
{
	None,
	Infantry,
	Tank,
	Support,
	// The third commander's other name: the profile's loops end at it, and each campaign has three trees.
	Motorized = Support
}
