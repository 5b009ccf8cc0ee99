using UnityEngine;

/// <summary>
/// A saved link to an asset inside an asset bundle: its name is the asset's name, and assetPath
/// the path the bundle loads it by.
/// </summary>
public class AssetBundleLinkObject : ScriptableObject
{
	public string assetPath;
}
