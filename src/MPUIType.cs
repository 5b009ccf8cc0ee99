/// <summary>
/// Which way into the multiplayer menu was taken. The main menu opens online play as Online,
/// which the menu handles as Normal.
/// </summary>
public enum MPUIType
{
	Normal = 0,
	Online = Normal,
	LAN,
	Skirmish
}
