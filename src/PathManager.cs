using System.IO;
using UnityEngine;

/// <summary>
/// Sets the process's working directory to the game's streaming assets folder, where relative
/// paths such as "AssetBundles/..." are looked up. Later calls do nothing.
/// </summary>
internal static class PathManager
{
	static bool initialized;

	internal static void Initialize()
	{
		if (initialized)
		{
			return;
		}
		initialized = true;
		string path = Application.streamingAssetsPath;
		if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
		{
			Directory.SetCurrentDirectory(path);
		}
	}
}
