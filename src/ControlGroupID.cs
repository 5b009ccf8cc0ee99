/// <summary>
/// A control group: Group1 to Group10 have the values 0 to 9 (number keys 1 to 9 and 0 select them,
/// and the health bar picks its group icon by value). None is no group.
/// </summary>
public enum ControlGroupID
{
	Group1,
	Group2,
	Group3,
	Group4,
	Group5,
	Group6,
	Group7,
	Group8,
	Group9,
	Group10,
	None,
	Invalid
}
