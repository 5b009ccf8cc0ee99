/*
 * Camera component that chooses where minimap snapshot PNGs for the active scene belong. The
 * folder depends on the scene-name prefix, and the file name is the scene name plus an optional
 * "_briefing" suffix. Output resolution and MSAA are Inspector settings, and isTakingSnapshot is a
 * static flag shared by all instances.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class Snapshot : MonoBehaviour
{
	public static bool isTakingSnapshot;

	[Range(1, 4096)]
	public int resWidth = 2048;
	[Range(1, 4096)]
	public int resHeight = 2048;

	[Tooltip("The applied MSAA, possible values are 1,2,4 and 8")]
	public int msaa = 1;

	private const string baseFolderPath = "/Resources/UI/Minimaps/";
	private const string addon1FolderPath = "/Addon1/Resources/UI/Minimaps/";
	private const string addon2FolderPath = "/Addon2/Resources/UI/Minimaps/";
	private const string addon3FolderPath = "/Addon3/Resources/UI/Minimaps/";
	private const string addon4FolderPath = "/Addon4/Resources/UI/Minimaps/";
	private const string bonusFolderPath = "/Addon2/Resources/UI/Minimaps/";

	public static string FolderPath
	{
		get
		{
			var sceneName = SceneManager.GetActiveScene().name;
			// Prefixes are checked in order. Any other scene whose name starts with "B" uses the
			// Addon2 folder, and every remaining scene uses the base folder.
			if (sceneName.StartsWith("Addon1_"))
			{
				return addon1FolderPath;
			}
			else if (sceneName.StartsWith("Addon2_"))
			{
				return addon2FolderPath;
			}
			else if (sceneName.StartsWith("Addon3_"))
			{
				return addon3FolderPath;
			}
			else if (sceneName.StartsWith("Addon4_"))
			{
				return addon4FolderPath;
			}
			else if (sceneName.StartsWith("B"))
			{
				return addon2FolderPath;
			}

			return baseFolderPath;
		}
	}

	string GetSnapshotName(int width, int height, bool briefing)
	{
		string sceneName = SceneManager.GetActiveScene().name;
		// For a scene named Map1 with briefing true, this gives dataPath +
		// "/Resources/UI/Minimaps/Map1_briefing.png". The width and height arguments do not affect
		// the name.
		return string.Format(GetFullFolderPath() + sceneName +
			((briefing == false) ? string.Empty : "_briefing") + ".png");
	}

	string GetFullFolderPath()
	{
		return Application.dataPath + FolderPath;
	}

	public void TakeSnapshot(bool centerToLevelLimits)
	{
	}
}
