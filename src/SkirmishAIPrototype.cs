using UnityEngine;
using Kite;

[CreateAssetMenu(fileName = "AIPurchaseTier.asset", menuName = "Kite/Multiplayer AI Purchase Tier Asset")]
public class SkirmishAIPurchaseTier : ScriptableObject
{
    public SkirmishAIPurchasePreference[] preferredUnits = null;
}

public class SkirmishAIPurchasePreference
{
    public SkirmishOrderPrototype.SkirmishUnitType unitType;
    public SkirmishOrderPrototype.SkirmishUnitQuality quality;
}
