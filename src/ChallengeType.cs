/// <summary>
/// The challenge a mission is played with; None is the story without a challenge.
/// </summary>
public enum ChallengeType
{
	None,
	First,
	Secondary
}
