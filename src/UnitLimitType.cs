/// <summary>
/// COUNT is 2 and follows the two limit kinds, All and Personnel.
/// </summary>
public enum UnitLimitType
{
	All,
	Personnel,
	COUNT
}
