/// <summary>
/// A side. Capture counts index teams by value (Team0 is 0, Team1 is 1), the proximity system
/// checks four teams, and COUNT means no team.
/// </summary>
public enum TeamId
{
	Team0 = 0,
	Team1 = 1,
	Team2 = 2,
	Team3 = 3,
	COUNT = 4,
	// The two multiplayer sides: even lobby slots start on OAK, odd ones on Resistance.
	OAK = Team0,
	Resistance = Team1,
	Blue = Team1
}
