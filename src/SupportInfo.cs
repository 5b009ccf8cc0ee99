using System;

/// <summary>
/// What a support group supplies (repair, ammo, fuel) and to which groups, as the level sets it.
/// </summary>
[Serializable]
public class SupportInfo
{
	public SupportRequestTypes supportTypes;

	public UnitGroup[] supportedGroups = new UnitGroup[0];
}
