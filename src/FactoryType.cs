/// <summary>
/// What a capturable factory building produces; Not, like None, marks a building that is no factory.
/// </summary>
public enum FactoryType
{
	None,
	Not = None,
	CTFArmor,
	CTFArmorBoat
}
