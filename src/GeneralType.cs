/// <summary>
/// The commander chosen for a campaign; the profile loops from Infantry to Motorized.
/// </summary>
public enum GeneralType
{
	None,
	Infantry,
	Tank,
	Support,
	Motorized
}
