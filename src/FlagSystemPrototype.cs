using UnityEngine;

/// <summary>
/// The flag that captureable units and supply depots fly: its model and the colours it takes
/// for its owner.
/// </summary>
public class FlagSystemPrototype : ScriptableObject
{
	public GameObject flagPrefab;

	public Color neutralColor = Color.white;
}
