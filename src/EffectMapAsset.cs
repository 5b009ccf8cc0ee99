using UnityEngine;

/// <summary>
/// The game-side effect map of a level: four bytes per alphamap cell, one weight per terrain effect
/// layer.
/// </summary>
public class EffectMapAsset : ScriptableObject
{
	public byte[] effectMap;
}
