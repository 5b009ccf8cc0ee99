/// <summary>
/// The online matchmaking region; the values are the entries of the lobby's region dropdown, and
/// RegionAutomatic lets the matchmaker choose.
/// </summary>
public enum Region
{
	RegionAutomatic = 0,
	RegionEU = 1,
	RegionUS = 2,
	RegionAP = 3
}
