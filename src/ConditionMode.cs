/// <summary>
/// How a ConditionalHide attribute joins its conditions; BitwiseOr tests for any shared bit.
/// </summary>
public enum ConditionMode
{
	And,
	Or,
	AndNot,
	OrNot,
	BitwiseOr
}
