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


/// <summary>
/// A general's computer-player settings: the behaviour it plays with in each game type. A player
/// led by the AI takes the behaviour of the lobby's game type.
/// </summary>
public class SkirmishAIPrototype : ScriptableObject
{
	public DominationAIBehaviour dominationAIBehaviour = new DominationAIBehaviour();
	public ClassicAIBehaviour classicAIBehaviour = new ClassicAIBehaviour();

	internal T GetPlayerAIBehaviour<T>(Player player) where T : SkirmishBaseAIBehaviour
	{
		if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
			return classicAIBehaviour as T;
		return dominationAIBehaviour as T;
	}
}
