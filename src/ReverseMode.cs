/// <summary>
/// Whether reversing is normal, forced, forbidden, strictly conditional, or forced for elite
/// members.
/// </summary>
public enum ReverseMode
{
	Normal,
	ForceReverse,
	ForceNoReverse,
	StrictConditionalReverse,
	ForceReverseForEliteMembers
}
