/// <summary>
/// Strength of a skirmish AI. Easy, Normal and Hard have the values of Player.AIStrength;
/// BeginnerAI is the gentlest opponent, which neither opens hatches nor calls for help.
/// </summary>
public enum AIStrength
{
	Invalid = -1,
	Easy = 0,
	Normal = 1,
	Hard = 2,
	BeginnerAI = 3
}
