/// <summary>
/// The challenge values under the names that the mission start and the menus use; Story is the
/// campaign played without a challenge.
/// </summary>
public static class Challenge
{
	internal const ChallengeType None = ChallengeType.None;
	internal const ChallengeType Story = ChallengeType.None;
}
