/// <summary>
/// The zeppelin reinforcement set a unit group calls in Classic mode; the Classic values count
/// from 1, and value n reads slot n - 1 of the general's reinforcement arrays.
/// </summary>
public enum ReinforcementType
{
	None = 0,
	ClassicEasy = 1,
	ClassicMedium = 2,
	ClassicHard = 3
}
