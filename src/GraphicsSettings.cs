using UnityEngine;

/// <summary>
/// The graphics choices of the settings menu.
/// </summary>
internal static class GraphicsSettings
{
	internal enum WindowMode
	{
		FullScreen,
		Windowed
	}

	/// <summary>
	/// Low, Medium and High are presets; Custom leaves each graphics setting to the player.
	/// </summary>
	internal enum OverallQualityLevel
	{
		Low,
		Medium,
		High,
		Custom
	}

	static readonly float[] resolutionScales = { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f };

	/// <summary>
	/// The render scale of option index, 0 to 5; index 2 is full resolution.
	/// </summary>
	internal static float GetResolutionScale(int index)
	{
		return resolutionScales[index];
	}

	internal static int monitor { get { return GetInt(SettingsUI.SettingType.Monitor); } }

	/// <summary>
	/// The chosen screen resolution, the one of Screen.resolutions whose text the setting holds;
	/// the current resolution when none matches.
	/// </summary>
	internal static Resolution resolution
	{
		get
		{
			string chosen = SettingsUI.settingsArray[(int)SettingsUI.SettingType.Resolution2].stringValue;
			foreach (Resolution r in Screen.resolutions)
			{
				if (r.ToString() == chosen)
					return r;
			}
			return Screen.currentResolution;
		}
	}

	internal static float renderScale { get { return GetResolutionScale(GetInt(SettingsUI.SettingType.RenderScale)); } }
	internal static WindowMode windowMode { get { return (WindowMode)GetInt(SettingsUI.SettingType.WindowMode); } }
	internal static bool vSyncEnabled { get { return GetInt(SettingsUI.SettingType.VSync) > 0; } }
	internal static int textureQuality { get { return GetInt(SettingsUI.SettingType.TextureQuality); } }
	internal static OverallQualityLevel overallQualityLevel { get { return (OverallQualityLevel)GetInt(SettingsUI.SettingType.OverallQuality); } }
	internal static bool anisotropicFilteringEnabled { get { return GetInt(SettingsUI.SettingType.AnisotropicFiltering) > 0; } }
	internal static int shadowDetail { get { return GetInt(SettingsUI.SettingType.ShadowDetail); } }
	internal static int waterDetail { get { return GetInt(SettingsUI.SettingType.WaterDetail); } }
	internal static int vegetationBehaviourDetail { get { return GetInt(SettingsUI.SettingType.VegetationBehaviourDetail); } }
	internal static int effectLifeTime { get { return GetInt(SettingsUI.SettingType.EffectLifeTime); } }
	internal static int physicsDetail { get { return GetInt(SettingsUI.SettingType.PhysicsDetail); } }

	static int GetInt(SettingsUI.SettingType type)
	{
		return Mathf.RoundToInt(SettingsUI.settingsArray[(int)type].value);
	}
}
