using System;

/// <summary>
/// Ships of this watercraft type fight an air strike within counterRange.
/// </summary>
[Serializable]
public class AirStrikeCounterMeasure
{
	public WatercraftType counterType;
	public float counterRange;
}
