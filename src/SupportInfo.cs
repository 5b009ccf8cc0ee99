using System;

/// <summary>
/// The support setup that a level gives a group (UnitGroup.supportInfo); no code reads what it holds.
/// </summary>
[Serializable]
public class SupportInfo
{
}
