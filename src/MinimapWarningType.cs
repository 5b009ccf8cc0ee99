/// <summary>
/// The kind of a warning flashed on the minimap; sent over the network as a byte.
/// </summary>
public enum MinimapWarningType : byte
{
	Ping,
	PingAttack,
	PingDefense,
	POI,
	Reinforcement,
	Artillery
}
