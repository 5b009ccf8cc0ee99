/*
 * Keeps one static table of every game setting, keyed by SettingType, and builds the settings menu
 * from it. Each SettingItem holds its subgroup, widget kind, option list, current value,
 * visibility, platform flags and the widget bound to it. On awake the runtime-dependent option
 * lists (monitors, resolutions, render scales, languages) are filled first. Defaults are then
 * captured, saved values are loaded from PlayerPrefs and the graphics state is pushed to Unity.
 * Opening the menu rebuilds every widget from the table, and each widget change goes through
 * OnValueChanged, which stores the value and applies its effect. Accept saves and may reload the
 * title scene to swap fonts, while Back reloads saved values and re-applies the ones that differ.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;

using Event = Kite.Event;

using Object = UnityEngine.Object;


/// <summary>
/// This component controls all the settings ui component.
/// It has some dictionaries that assign the setting values and contains the ui control methods.
/// </summary>
public class SettingsUI : MonoBehaviourSingleton<SettingsUI>
{
	#region Init filters
	private static MenuType[] settingsMainMenuDevMode =
	{
		MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard,
		MenuType.Graphics, MenuType.Language, MenuType.Sound, MenuType.Debug
	};

	private static MenuType[] settingsMainMenu =
	{
		MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard,
		MenuType.Graphics, MenuType.Language, MenuType.Sound
	};

	private static MenuType[] settingsInGameMenu =
	{
		MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard,
		MenuType.Graphics, MenuType.Sound
	};

	private static MenuType[] settingsInGameMenuDevMode =
	{
		MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard,
		MenuType.Graphics, MenuType.Sound, MenuType.Debug
	};

	/// <summary>
	/// Picks the tab list for the current context. The in-game list is used when both InGameUI and
	/// GameLogic singletons exist, and the main-menu list when only MainMenuUI exists. With none of
	/// them the getter returns null, so callers must handle a null array. The in-game list has no
	/// Language tab; every language setting is MainMenu-only and would be hidden there anyway.
	/// </summary>
	internal static MenuType[] settingMenuTypes
	{
		get
		{
			if (MetaGameSingleton<InGameUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
			{
				return settingsInGameMenu;
			}
			else if (MonoBehaviourSingleton<MainMenuUI>.instance)
			{
				return settingsMainMenu;
			}
			return null;
		}
	}

	#endregion

	#region Setting item dictionary

	// This dictionary contains all the setting items
	static readonly Dictionary<SettingType, SettingItem> settings = new Dictionary<SettingType, SettingItem>
	{
		// Gameplay subgroup
		{
			SettingType.TutorialHints,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.ProjectileTrails,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.ObjectiveMarkers,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.ObjectiveMarkersOnMinimap,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.UnitOutlines,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.UnitSilhouettes,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.HealthBars,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.BadgePopups,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.StarBar,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.MissionChatters,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.HearingFeedbacks,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.ObjectivesPanel,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.MinimapNotifications,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.UnitStatusIcons,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.HelpCallingFlares,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.UnitRangeFeedbacks,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, Enum.GetNames(typeof(GameplaySettings.UnitRangeFeedbackMode)), 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.PauseOnFocusLost,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.PC)
		},
		{
			SettingType.ResumeOnFocusGained,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.Both, PlatformType.PC)
		},
		{
			SettingType.ColorblindMode,
			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, Enum.GetNames(typeof(GameplaySettings.ColorBlindMode)), 0, VisibilityType.Both, PlatformType.All)
		},

		// Control subgroup
		{
			SettingType.MousePanSensitivity,
			new SettingItem(SubGroup.Control, ControlType.Slider, 0.5f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.KeyboardPanSensitivity,
			new SettingItem(SubGroup.Control, ControlType.Slider, 0.5f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.KeyboardLayoutScheme,
			new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(KeyboardLayoutScheme)), 0, VisibilityType.None, PlatformType.PC)
		},
		{
			SettingType.CameraZoomMode,
			new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(ControlSettings.CameraZoomMode)), 0, VisibilityType.Both, PlatformType.PC)
		},
		{
			SettingType.CameraMouseInputMode,
			new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(ControlSettings.CameraMouseInputMode)), 0, VisibilityType.Both, PlatformType.PC)
		},

		// Graphics subgroup
		{
			SettingType.Monitor,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, new[]{""}, 0, VisibilityType.Both, PlatformType.All,localizeList: false)
		},
		{
			SettingType.Resolution2,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, new[]{""}, "", VisibilityType.Both, PlatformType.All,localizeList: false)
		},
		{
			SettingType.RenderScale,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, new[]{""}, 0f, VisibilityType.Both, PlatformType.All,localizeList:false)
		},
		{
			SettingType.WindowMode,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, Enum.GetNames(typeof(GraphicsSettings.WindowMode)), 0, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.VSync,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.TextureQuality,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowHigh, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.OverallQuality,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, Enum.GetNames(typeof(GraphicsSettings.OverallQualityLevel)), 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.AmbientOcclusion,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.Bloom,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.AnisotropicFiltering,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.Antialiasing,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.ShadowDetail,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.WaterDetail,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.VegetationBehaviourDetail,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.EffectLifeTime,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.PhysicsDetail,
			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2, VisibilityType.Both, PlatformType.All)
		},

		// Language subgroup
		{
			SettingType.TextLanguage,
			new SettingItem(SubGroup.Language, ControlType.ListBox, new[]{"SystemDefault"}, "SystemDefault", VisibilityType.MainMenu, PlatformType.All)
		},
		{
			SettingType.MenuVoiceLanguage,
			new SettingItem(SubGroup.Language, ControlType.ListBox, new[]{"Native", "SameAsText"}, "SameAsText", VisibilityType.MainMenu, PlatformType.All)
		},
		{
			SettingType.MissionChatterVoiceLanguage,
			new SettingItem(SubGroup.Language, ControlType.ListBox, new[]{"Native", "SameAsText"}, "SameAsText", VisibilityType.MainMenu, PlatformType.All)
		},
		{
			SettingType.AllyVoiceLanguage,
			new SettingItem(SubGroup.Language, ControlType.ListBox, new[]{"Native", "SameAsText"}, "Native", VisibilityType.MainMenu, PlatformType.All)
		},
		{
			SettingType.EnemyVoiceLanguage,
			new SettingItem(SubGroup.Language, ControlType.ListBox, new[]{"Native", "SameAsText"}, "Native", VisibilityType.MainMenu, PlatformType.All)
		},

		// Sound subgroup
		{
			SettingType.MasterVolume,
			new SettingItem(SubGroup.Sound, ControlType.Slider, 1f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.VoiceOverVolume,
			new SettingItem(SubGroup.Sound, ControlType.Slider, 1f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.SFXVolume,
			new SettingItem(SubGroup.Sound, ControlType.Slider, 1f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.MusicVolume,
			new SettingItem(SubGroup.Sound, ControlType.Slider, 1f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.UIVolume,
			new SettingItem(SubGroup.Sound, ControlType.Slider, 1f, VisibilityType.Both, PlatformType.All)
		},
		{
			SettingType.PlaySoundInBackground,
			new SettingItem(SubGroup.Sound, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.Both, PlatformType.PC)
		},

		// Debug subgroup
		{
			SettingType.FreeControl,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.DamageMode,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.DamageMode)), 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.Locations,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.DebugMaps,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, new[]{"Off", "SurfaceMap", "BlockMap", "VisibilityMap"}, 0, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.UnitRangeGUI,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.FogOfWar,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.Player,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, new[]{PlayerId.Player1.ToString(), PlayerId.Player2.ToString()}, 0, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.ScrollingCombatText,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.AIGroupFeedback,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.SkillMode,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.SkillMode)), 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.FreeCamera,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.EasyMode,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.Both, PlatformType.All, true)
		},
		{
			SettingType.NoVictoryOrDefeat,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 0, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.LineFormationsEnabled,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 1, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.SimulateColorBlindness,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, new[]{"Off", "Protanopia", "Deuteranopia", "Tritanopia"}, 0, VisibilityType.InGame, PlatformType.All, true)
		},
		{
			SettingType.ControllerMode,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, new[]{"Default", "PS4", "XBOX"}, 0, VisibilityType.InGame, PlatformType.All)
		},
		{
			SettingType.EvasionMode,
			new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.EvasionMode)), 1, VisibilityType.InGame, PlatformType.All)
		},
	};

	/// <summary>
	/// Holds the same SettingItem objects as the dictionary, indexed by the integer value of
	/// SettingType, so code can reach an item by ordinal without a dictionary lookup. A change made
	/// through either view is seen by the other because both hold references to one instance.
	/// </summary>
	internal static SettingItem[] settingsArray;

	/// <summary>
	/// Runs once per process, before the class is first used. It needs every SettingType value from
	/// 0 to the last one to have a dictionary entry. A missing key makes the indexer throw
	/// KeyNotFoundException, which surfaces as a type initialization failure of the whole class.
	/// </summary>
	static SettingsUI()
	{
		// The count comes from the enum itself; with 70 members the loop fills slots 0 to 69. This
		// only works because the members are numbered contiguously from zero.
		int numSettings = Enum.GetValues(typeof(SettingType)).Length;
		settingsArray = new SettingItem[numSettings];
		for (int i = 0; i < numSettings; i++)
			settingsArray[i] = settings[(SettingType)i];
	}

	#endregion

	#region Variables

	/// <summary>
	/// Mirrors whether the panel is shown; SetActive compares against it and returns early when
	/// asked for the state it is already in.
	/// </summary>
	internal bool isActive;
	/// <summary>
	/// The tab currently shown. Back restores only the settings of this subgroup, and a font reload
	/// is considered only when this is the Language tab.
	/// </summary>
	internal SubGroup selectedSubGroup;

	internal GameObject currentSelected;

	//Different screen resolutions
	internal Resolution[] supportedResolutions;
	/// <summary>
	/// Serialized so the scene can wire it in the inspector. Each of the six page objects is
	/// expected to have a "Panel/Grid" child that receives the widgets and a "Scrollbar" child that
	/// InitNextFrame resets.
	/// </summary>
	[Serializable]
	public struct SettingsPanel
	{
		public GameObject panel;//SettingsPanel object

		public Button backButton, acceptButton;//Settings back and accept buttons.
		public Button backControllerButton, acceptControllerButton;//Controller aware settings back and accept buttons.

		public GameObject gameplay, control, graphics, language, sound, debug;

		public Text title;//Current setting tab title
		public Text settingName;//Current setting item name (touched or selected)
		public Text settingDescription;//Current setting item description (touched or selected)
	}
	public SettingsPanel settingsPanel;

	// Toggleable sound options
	public AudioMixer audioMixer;

	/// <summary>
	/// Static so the mixer defaults are read only once per process. A later instance, for example
	/// after a scene reload, would otherwise read mixer values that SetVolumes had already offset
	/// and treat them as defaults.
	/// </summary>
	static bool defaultVolumesInitialized;
	/// <summary>
	/// Decibel levels read from the mixer's exposed parameters in Start; every slider value is
	/// turned into an offset added to these.
	/// </summary>
	static float masterVolumeDef;
	static float voiceOverVolumeDef;
	static float sfxVolumeDef;
	static float musicVolumeDef;
	static float uiVolumeDef;

	//Selection type slider and listbox prefabs
	public GameObject slider, checkBox, listBox;

	/// <summary>
	/// The scrollbar of the page that holds the first active widget when the menu opens;
	/// ClientUpdate adds mouse-wheel movement to it each frame.
	/// </summary>
	private Scrollbar selectedScrollbar;

	#endregion

	/// <summary>
	/// The order of these calls matters. The option lists and hardware-based values are set before
	/// InitDefaultSettings so that the default snapshot includes them, and before Load so that
	/// PlayerPrefs fall back to them for keys never saved. The overall preset is applied after Load
	/// so that it overrides any individually saved detail levels. InitDefaultSettings keeps the
	/// snapshot from the first run, so later awakes do not change the defaults.
	/// </summary>
	protected override void OnAwake()
	{
		DetectMonitors();
		DetectResolutions();
		DetectScaleResolutions(Screen.currentResolution, true);
		DetectVGA();
		ConfigureLanguages();
		InitDefaultSettings();

		//Get saved settings
		Load();
		// Goes through SetSettingFloatValue, so each detail setting the preset touches also passes
		// through OnValueChanged and reaches the engine.
		SetOverallGraphicsSettings(GraphicsSettings.overallQualityLevel);

		//Apply loaded settings
		UpdateResolution();
		// Every mode other than Windowed is treated as full screen.
		Screen.fullScreen = GraphicsSettings.windowMode == GraphicsSettings.WindowMode.Windowed ? false : true;
		QualitySettings.vSyncCount = GraphicsSettings.vSyncEnabled ? 1 : 0;
		// A masterTextureLimit of 0 uses full-size textures and 1 drops the top mip level. Any
		// TextureQuality above 0 (High) therefore gets full size.
		QualitySettings.masterTextureLimit = GraphicsSettings.textureQuality > 0 ? 0 : 1;
		QualitySettings.anisotropicFiltering = GraphicsSettings.anisotropicFilteringEnabled ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
		// Maps the shadow detail index to a shadow-map resolution and the soft-shadow shader
		// keyword: 0 and 3 use Medium without soft shadows, 1 uses High without, and 2 uses High
		// with the keyword on. OnValueChanged uses the same mapping and also sets the sun light's
		// shadow type.
		switch (GraphicsSettings.shadowDetail)
		{
		case 0:
			QualitySettings.shadowResolution = ShadowResolution.Medium;
			Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
			break;
		case 1:
			QualitySettings.shadowResolution = ShadowResolution.High;
			Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
			break;
		case 2:
			QualitySettings.shadowResolution = ShadowResolution.High;
			Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", true);
			break;
		case 3:
			QualitySettings.shadowResolution = ShadowResolution.Medium;
			Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
			break;
		}
		// Re-applies the water shader keywords so they match the WaterDetail value just loaded.
		Water.SetShaderKeywords();
	}

	#region Detect system settings

	/// <summary>
	/// Option texts are display indices, for example "0" and "1" with two displays. The stored
	/// float value is therefore the index into Display.displays, and the list is marked as not
	/// localized.
	/// </summary>
	private void DetectMonitors()
	{
		string[] allMonitors = new string[Display.displays.Length];
		for (int i = 0; i < allMonitors.Length; ++i)
		{
			allMonitors[i] = i.ToString();
		}
		settings[SettingType.Monitor].list = allMonitors;
	}

	/// <summary>
	/// Only modes at least 1024 wide and 720 high are offered. At least one mode must pass this
	/// filter, because the default is taken from element 0 and indexing an empty array throws.
	/// </summary>
	private void DetectResolutions()
	{
		supportedResolutions = Screen.resolutions.Where(r => r.width >= 1024 && r.height >= 720).ToArray();


		Resolution defaultResolution = supportedResolutions[0];
		// Relies on the modes being in ascending order. It keeps the last mode that fits within
		// 1920×1080 and stops at the first that does not. For example, [1024×768, 1280×720,
		// 1920×1080, 2560×1440] yields 1920×1080 as the default.
		foreach (var res in supportedResolutions)
		{
			if (res.width <= 1920 && res.height <= 1080)
				defaultResolution = res;
			else
				break;
		}

		// Resolution2 is a string-valued setting, so the saved value is this text. On load,
		// ApplyStringValue matches it case-insensitively against the current list; a mode that no
		// longer exists falls back to index 0.
		string[] supportedResolutionStrings = supportedResolutions.Select(r => r.ToString()).ToArray();

		settings[SettingType.Resolution2].list = supportedResolutionStrings;
		settings[SettingType.Resolution2].SetStringValue(defaultResolution.ToString());
	}
		
	/// <summary>
	/// Builds six labels, each showing the scale percentage and the resulting pixel size for the
	/// given resolution. If GetResolutionScale(i) returned 0.75 at 1920×1080, the label would read
	/// "75% (1440 x 810)". UpdateResolution calls this again with setDefaultValue false, so the
	/// labels follow the new resolution while the chosen index stays.
	/// </summary>
	private void DetectScaleResolutions(Resolution resolution, bool setDefaultValue)
	{
		string[] scaleResolutions = new string[6];

		for (int i = 0; i < scaleResolutions.Length; i++)
		{
			float scale = GraphicsSettings.GetResolutionScale(i);
			scaleResolutions[i] = (Mathf.RoundToInt(scale * 100f))
				+ "% ("
				+ Mathf.RoundToInt(resolution.width * scale)
				+ " x "
				+ Mathf.RoundToInt(resolution.height * scale)
				+ ")";
		}

		settings[SettingType.RenderScale].list = scaleResolutions;
		if (setDefaultValue)
		{
			// Index 2 becomes the default only on the first call from OnAwake, before
			// InitDefaultSettings snapshots it.
			settings[SettingType.RenderScale].SetFloatValue(2);
		}
		// On the first call no widget is bound yet, so UpdateOptionTexts returns without doing
		// anything. Later calls relabel the existing list box.
		settings[SettingType.RenderScale].UpdateOptionTexts();
	}

	private void DetectVGA()
	{
		//If the graphics memory is less than 2000MB then automatically adjust the texture quality option to low.
		settings[SettingType.TextureQuality].SetFloatValue(SystemInfo.graphicsMemorySize < 2000 ? 0 : 1);
	}

	/// <summary>
	/// The lists are reassigned from literal arrays each time instead of being appended to. The
	/// settings table is static and outlives scene reloads, so appending alone would stack
	/// duplicate languages on every awake.
	/// </summary>
	private void ConfigureLanguages()
	{
		LocalizationConfig.instance.LoadConfigurations();

		// UI Text language
		settings[SettingType.TextLanguage].list = new string[]{"SystemDefault"};
		// With a single UI language there is nothing to choose, so the list stays at SystemDefault
		// and the row is greyed out. Otherwise each appended entry gets a "Translated" suffix,
		// which is then used as its localization key. For example, ["SystemDefault", "English",
		// "French"] becomes ["SystemDefault", "EnglishTranslated", "FrenchTranslated"].
		if (LocalizationConfig.instance.availableUILanguages.Length > 1)
		{
			settings[SettingType.TextLanguage].AppendItems(LocalizationConfig.instance.availableUILanguages);
			for (var t = 1; t < settings[SettingType.TextLanguage].list.Length; ++t)
			{
				settings[SettingType.TextLanguage].list[t] = settings[SettingType.TextLanguage].list[t] + "Translated";
			}
		}
		else
		{
			settings[SettingType.TextLanguage].isGreyedOut = true;
		}

		// Voice Over languages
		settings[SettingType.MenuVoiceLanguage].list = new string[]{"Native", "SameAsText"};
		settings[SettingType.MenuVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.MissionChatterVoiceLanguage].list = new string[]{"Native", "SameAsText"};
		settings[SettingType.MissionChatterVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.AllyVoiceLanguage].list = new string[]{"Native", "SameAsText"};
		settings[SettingType.AllyVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.EnemyVoiceLanguage].list = new string[]{"Native", "SameAsText"};
		settings[SettingType.EnemyVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);
	}

	#endregion

	/// <summary>
	/// Snapshot of each setting's value right after hardware detection, used by ResetToDefaults. It
	/// is static and built only once, so later awakes keep the first snapshot.
	/// </summary>
	static Dictionary<SettingType, SettingValue> defaultSettings;

	#region Default settings

	/// <summary>
	/// Copies only the data fields. The SettingValue struct is copied by value, so later edits to
	/// the items do not change these defaults.
	/// </summary>
	void InitDefaultSettings()
	{
		if (defaultSettings != null)
			return;

		defaultSettings = new Dictionary<SettingType, SettingValue>();
		foreach (var key in settings.Keys)
		{
			defaultSettings.Add(key, new SettingValue {
				type = settings[key].valueType,
				floatValue = settings[key].value,
				stringValue = settings[key].stringValue
			});
		}
	}
	/// <summary>
	/// Value payload of a setting. type says whether floatValue or stringValue is authoritative;
	/// string-valued settings also keep their list index in floatValue. Being a struct, it is
	/// copied each time it is stored in a dictionary or serialized.
	/// </summary>
	internal struct SettingValue
	{
		public SettingItem.Type type;
		public float floatValue;
		public string stringValue;
	}

	/// <summary>
	/// Writes console-oriented values: OverallQuality index 3 and mid or low detail levels. These
	/// go through SetFloatValue only, so nothing reaches the engine until these settings are
	/// applied some other way.
	/// </summary>
	private void SetPS4Settings()
	{
		settings[SettingType.OverallQuality].SetFloatValue(3);
		settings[SettingType.VegetationBehaviourDetail].SetFloatValue(1);
		settings[SettingType.ShadowDetail].SetFloatValue(1);
		settings[SettingType.WaterDetail].SetFloatValue(1);
		settings[SettingType.EffectLifeTime].SetFloatValue(0);
		settings[SettingType.PhysicsDetail].SetFloatValue(1);

		SetConsoleSettings();
	}

	/// <summary>
	/// Uses exactly the same values as SetPS4Settings and then applies the shared console flags.
	/// </summary>
	private void SetXboxOneSettings()
	{
		settings[SettingType.OverallQuality].SetFloatValue(3);
		settings[SettingType.VegetationBehaviourDetail].SetFloatValue(1);
		settings[SettingType.ShadowDetail].SetFloatValue(1);
		settings[SettingType.WaterDetail].SetFloatValue(1);
		settings[SettingType.EffectLifeTime].SetFloatValue(0);
		settings[SettingType.PhysicsDetail].SetFloatValue(1);

		SetConsoleSettings();
	}

	/// <summary>
	/// Turns on pausing when focus is lost, and turns off resuming on focus and playing sound in
	/// the background.
	/// </summary>
	private void SetConsoleSettings()
	{
		settings[SettingType.PauseOnFocusLost].SetFloatValue(1);
		settings[SettingType.ResumeOnFocusGained].SetFloatValue(0);
		settings[SettingType.PlaySoundInBackground].SetFloatValue(0);
	}

	/// <summary>
	/// Low, Medium and High each force all nine detail settings to a fixed level and grey them out
	/// so they cannot be edited separately; antialiasing is 0 in all three. Any other level leaves
	/// the current values and only un-greys the rows, so the detail settings become editable again.
	/// </summary>
	private void SetOverallGraphicsSettings(GraphicsSettings.OverallQualityLevel level)
	{
		if (level == GraphicsSettings.OverallQualityLevel.Low)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, 0, true);
			SetSettingFloatValue(SettingType.Bloom, 0, true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, 0, true);
			SetSettingFloatValue(SettingType.Antialiasing, 0, true);
			SetSettingFloatValue(SettingType.ShadowDetail, 0, true);
			SetSettingFloatValue(SettingType.WaterDetail, 0, true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, 0, true);
			SetSettingFloatValue(SettingType.EffectLifeTime, 0, true);
			SetSettingFloatValue(SettingType.PhysicsDetail, 0, true);
		}
		else if (level == GraphicsSettings.OverallQualityLevel.Medium)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, 1, true);
			SetSettingFloatValue(SettingType.Bloom, 1, true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, 1, true);
			SetSettingFloatValue(SettingType.Antialiasing, 0, true);
			SetSettingFloatValue(SettingType.ShadowDetail, 1, true);
			SetSettingFloatValue(SettingType.WaterDetail, 1, true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, 1, true);
			SetSettingFloatValue(SettingType.EffectLifeTime, 1, true);
			SetSettingFloatValue(SettingType.PhysicsDetail, 1, true);
		}
		else if (level == GraphicsSettings.OverallQualityLevel.High)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, 1, true);
			SetSettingFloatValue(SettingType.Bloom, 1, true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, 1, true);
			SetSettingFloatValue(SettingType.Antialiasing, 0, true);
			SetSettingFloatValue(SettingType.ShadowDetail, 2, true);
			SetSettingFloatValue(SettingType.WaterDetail, 2, true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, 2, true);
			SetSettingFloatValue(SettingType.EffectLifeTime, 2, true);
			SetSettingFloatValue(SettingType.PhysicsDetail, 2, true);
		}
		else
		{
			settings[SettingType.AmbientOcclusion].isGreyedOut = false;
			settings[SettingType.Bloom].isGreyedOut = false;
			settings[SettingType.AnisotropicFiltering].isGreyedOut = false;
			settings[SettingType.Antialiasing].isGreyedOut = false;
			settings[SettingType.ShadowDetail].isGreyedOut = false;
			settings[SettingType.WaterDetail].isGreyedOut = false;
			settings[SettingType.VegetationBehaviourDetail].isGreyedOut = false;
			settings[SettingType.EffectLifeTime].isGreyedOut = false;
			settings[SettingType.PhysicsDetail].isGreyedOut = false;
		}
	}

	/// <summary>
	/// Stores the value before calling OnValueChanged. OnValueChanged then reads the
	/// already-updated value as its old value, so the direction it computes is 0 for these
	/// preset-driven changes.
	/// </summary>
	private void SetSettingFloatValue(SettingType type, float value, bool greyOut = false)
	{
		settings[type].SetFloatValue(value);
		OnValueChanged(type, value);
		if (greyOut)
			settings[type].isGreyedOut = true;
	}

	#endregion

	/// <summary>
	/// Runs after OnAwake has loaded the saved values, so SetVolumes here applies the loaded slider
	/// levels on top of the freshly read mixer defaults.
	/// </summary>
	private void Start()
	{
		if (!defaultVolumesInitialized)
		{
			audioMixer.GetFloat("MasterVolume", out masterVolumeDef);
			audioMixer.GetFloat("VoiceOverVolume", out voiceOverVolumeDef);
			audioMixer.GetFloat("SFXVolume", out sfxVolumeDef);
			audioMixer.GetFloat("MusicVolume", out musicVolumeDef);
			audioMixer.GetFloat("UIVolume", out uiVolumeDef);

			SetVolumes();
			defaultVolumesInitialized = true;
		}
	}

	/// <summary>
	/// This method enables or disables the settings menu.
	/// </summary>
	/// <param name="state">Visible (true) / hidden (false)</param>
	internal void SetActive(bool state)
	{
		// Only the page of the selected subgroup is shown; the other five, and all six when
		// closing, are deactivated.
		if (isActive == state)
			return;

		isActive = state;

		settingsPanel.gameplay.SetActive(isActive && selectedSubGroup == SubGroup.Gameplay);
		settingsPanel.control.SetActive(isActive && selectedSubGroup == SubGroup.Control);
		settingsPanel.graphics.SetActive(isActive && selectedSubGroup == SubGroup.Graphics);
		settingsPanel.language.SetActive(isActive && selectedSubGroup == SubGroup.Language);
		settingsPanel.sound.SetActive(isActive && selectedSubGroup == SubGroup.Sound);
		settingsPanel.debug.SetActive(isActive && selectedSubGroup == SubGroup.Debug);
		if (isActive)
		{
			//Update back and accept button language
			settingsPanel.backButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(UIText.back);
			settingsPanel.acceptButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(UIText.accept);
			settingsPanel.backControllerButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(UIText.back);
			settingsPanel.acceptControllerButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(UIText.accept);

			// Must run before UpdateLanguage and UpdateSettingVisibility. Both touch every item's
			// widget, and the listBox and slider references used by UpdateText are only bound in
			// Init during creation.
			CreateAllButton();

			// While a game is running, its easy-mode flag is copied into DebugSettings before the
			// widgets show their labels and visibility.
			if (MonoBehaviourSingleton<GameLogic>.instance)
			{
				DebugSettings.isEasyMode = MonoBehaviourSingleton<GameLogic>.instance.isEasyMode;
			}

			UpdateLanguage();
			UpdateSettingVisibility();

			//Set the current UI panel as the SettingsPanel
			MetaGameSingleton<CommonUI>.instance.currentPanel = settingsPanel.panel;

			//Animate opened settings menu
			transform.GetComponent<Animator>().Play(Animator.StringToHash("FadeIn"));

			//Update panel title text
			settingsPanel.title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(selectedSubGroup.ToString() + UIText.settingsSuffix);

			// Gives focus to the first setting whose widget is active. Its scrollbar is found
			// three parents up (widget, Grid, Panel, page), the same page object on which
			// InitNextFrame looks for "Scrollbar". If no widget is active, selectedScrollbar keeps
			// its previous value.
			foreach (KeyValuePair<SettingType, SettingItem> setting in settings)
			{
				if (setting.Value.gameObject.activeInHierarchy)
				{
					setting.Value.gameObject.GetComponent<Toggle>().Select();
					selectedScrollbar = setting.Value.gameObject.transform.parent.parent.parent.Find("Scrollbar").gameObject.GetComponent<Scrollbar>();
					break;
				}
			}
			StartCoroutine(InitNextFrame());
		}
		else
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			transform.GetComponent<Animator>().Play(Animator.StringToHash("FadeOut"));
		}
	}

	/// <summary>
	/// Yielding 0 twice lets two frames pass before the scroll positions are set, so the rebuilt
	/// grids have gone through UI layout first. Every page's scrollbar is then set to 1.
	/// </summary>
	private IEnumerator InitNextFrame()
	{
		yield return 0;
		yield return 0;
		settingsPanel.gameplay.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
		settingsPanel.control.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
		settingsPanel.graphics.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
		settingsPanel.language.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
		settingsPanel.sound.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
		settingsPanel.debug.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1;
	}

	#region Edit mode methods

	/// <summary>
	/// This method deletes and then creates all the buttons of the menu.
	/// </summary>
	private void CreateAllButton()
	{
		DeleteButtons();
		CreateButtons(true);
		CreateButtons(false);
	}

	/// <summary>
	/// This method destroys the button gameObjects.
	/// </summary>
	private void DeleteButtons()
	{
		// DestroyImmediate removes the old widgets at once instead of at the end of the frame, so
		// they are gone before the new ones are parented into the same grids.
		foreach (KeyValuePair<SettingType, SettingItem> pair in settings)
		{
			DestroyImmediate(pair.Value.gameObject);
		}
	}

	/// <summary>
	/// This method instantiate the ui prefabs to fill the pages.
	/// </summary>
	private void CreateButtons(bool visible)
	{
		// One running Y offset per subgroup, indexed by the SubGroup value. Each widget sits 70
		// units below the previous one in its group: the third Graphics widget of a pass lands at
		// -140.
		int[] posY = new int[Enum.GetValues(typeof(SubGroup)).Length];
		// previousListItem is not reset between subgroups, so controller navigation chains through
		// every widget of the pass in dictionary order, across pages.
		Toggle previousListItem = null;
		foreach (KeyValuePair<SettingType, SettingItem> pair in settings)
		{
			if (visible == pair.Value.isVisible)
				continue;

			pair.Value.gameObject = CreateButton(pair.Key, pair.Value.type, pair.Value.group);
			pair.Value.gameObject.transform.localPosition = new Vector3(0, posY[(int)pair.Value.group], 0);
			// Init binds the widget component and fills its options, and RefreshUI must come after
			// it so the new widget shows the stored value.
			pair.Value.Init(pair.Key);
            pair.Value.RefreshUI();
            Toggle listItem = pair.Value.gameObject.GetComponent<Toggle>();
			MenuButtonUI.SetNavigation(previousListItem, listItem);
			previousListItem = listItem;
			posY[(int)pair.Value.group] -= 70;
		}
	}

	/// <summary>
	/// This method instantiate an individual button of the menu.
	/// </summary>
	/// <param name="settingType">The setting the button will be created for</param>
	/// <param name="controlType">The type of button will be created</param>
	/// <param name="group">The subgroup page the button is placed on</param>
	private GameObject CreateButton(SettingType settingType, ControlType controlType, SubGroup group)
	{
		GameObject go = null;
		if (controlType == ControlType.Slider)
		{
			go = Instantiate(slider);
			go.GetComponent<SliderUI>().SetGreyedOut(settings[settingType].isGreyedOut);
		}
		else
		{
			go = Instantiate(listBox);
			go.GetComponent<ListBoxUI>().SetGreyedOut(settings[settingType].isGreyedOut);
		}
		switch (group)
		{
		case SubGroup.Gameplay:
			go.transform.SetParent(settingsPanel.gameplay.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		case SubGroup.Control:
			go.transform.SetParent(settingsPanel.control.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		case SubGroup.Graphics:
			go.transform.SetParent(settingsPanel.graphics.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		case SubGroup.Language:
			go.transform.SetParent(settingsPanel.language.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		case SubGroup.Sound:
			go.transform.SetParent(settingsPanel.sound.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		case SubGroup.Debug:
			go.transform.SetParent(settingsPanel.debug.transform.Find("Panel").transform.Find("Grid").transform);
			break;
		}

		// SetParent with one argument keeps the world transform, which rescales the widget
		// relative to the canvas; the local scale is therefore set back to 1.
		go.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
		// Named after the setting type, which makes each widget easy to find in the hierarchy.
		go.name = settingType.ToString();
		return go;
	}

	/// <summary>
	/// This method updates the localized texts of all the setting items.
	/// </summary>
	private void UpdateLanguage()
	{
		foreach (KeyValuePair<SettingType, SettingItem> setting in settings)
		{
			setting.Value.UpdateText(setting.Key);
		}
	}

	/// <summary>
	/// This method updates the visibility of the setting buttons.
	/// </summary>
	internal void UpdateSettingVisibility()
	{
		foreach (var setting in settings.Values)
		{
			setting.gameObject.SetActive(setting.isVisible);
		}
	}

	#endregion

	#region Load save settings

	/// <summary>
	/// Hides the main menu, switches the font asset bundle to the variant for the chosen text
	/// language, and destroys the CommonUI and InGameUI objects. It then sets CommonUI's reload
	/// flag and loads the title scene in Single mode, which replaces all loaded scenes.
	/// </summary>
	private static IEnumerator ReloadFontsAndMetaGame()
	{
		if (MonoBehaviourSingleton<MainMenuUI>.instance)
			MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.panel.SetActive(false);

		AssetBundleManager.ChangeFontsAssetBundleVariant(LanguageSettings.textLanguage);
		Destroy(MetaGameSingleton<CommonUI>.instance.gameObject);
		Destroy(MetaGameSingleton<InGameUI>.instance.gameObject);
		CommonUI.afterReloadFontsAndMetaGame = true;
		SceneManager.LoadScene("TitleMenuNoVideos", LoadSceneMode.Single);
		yield return 0;
	}

	/// <summary>
	/// A reload starts only when the Language tab is the selected one or the call comes from the
	/// meta-game start, and also the loaded font variant differs from the one the text language
	/// needs. The return value tells the caller whether a reload was started.
	/// CommonUI.fromMetaGameStart is written on every call, reload or not.
	/// </summary>
	internal bool ReloadFontsAndMetaGameIfNeeded(bool fromMetaGameStart = false)
	{
		CommonUI.fromMetaGameStart = fromMetaGameStart;
		// If language is changed, textures should be updated. A bit hacky, but it should be the fastest way to update textures.
		bool needReloadFontsAndMetaGame = (selectedSubGroup == SubGroup.Language || fromMetaGameStart) && AssetBundleManager.fontsAssetBundleVariant != AssetBundleManager.GetFontAssetVariantForLanguage(LanguageSettings.textLanguage);
		if (needReloadFontsAndMetaGame)
		{
			StartCoroutine(ReloadFontsAndMetaGame());
		}
		return needReloadFontsAndMetaGame;
	}

	/// <summary>
	/// This method saves the settings and closes the setting menu.
	/// </summary>
	public void Accept()
	{
		// Close Settings
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		// Closing first clears currentPanel and starts the fade-out before control moves back to
		// the menu that opened settings.
		SetActive(false);
		ChangeUILanguageSelection();
		if (MonoBehaviourSingleton<InGameMenuUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}
		else if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.AcceptSettings();
		}
		// Saving comes before the possible reload, so the new values are already in PlayerPrefs
		// when the title scene is reloaded.
		Save();
		ReloadFontsAndMetaGameIfNeeded();
	}

	/// <summary>
	/// This method will cancel the changes and closes the settings menu.
	/// </summary>
	public void Back()
	{
		// Close Settings
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		SetActive(false);
		// Only settings of the selected subgroup are snapshotted and later re-applied. Load still
		// restores every setting from PlayerPrefs, but changes in other subgroups are not pushed
		// to the engine here.
		Dictionary<SettingType, float> oldSettings = new Dictionary<SettingType, float>();
		Dictionary<SettingType, string> oldStringSettings = new Dictionary<SettingType, string>();
		foreach (SettingType settingType in settings.Keys)
		{
			if (selectedSubGroup == settingsArray[(int)settingType].group)
			{
				oldSettings.Add(settingType, settings[settingType].value);
				oldStringSettings.Add(settingType, settings[settingType].stringValue);
			}
		}
		// Load saved settings
		Load();
		// Reset not saved settings
		foreach (SettingType settingType in settings.Keys)
		{
			if (selectedSubGroup == settingsArray[(int)settingType].group)
			{
				// Only settings whose value changed are re-applied. For example, a master volume
				// dragged to 0.3 and left unsaved is restored to the saved 1, and OnValueChanged
				// then calls SetVolumes. Because the value is already restored, OnValueChanged
				// sees a direction of 0.
				if (settings[settingType].value != oldSettings[settingType]
					||
					settings[settingType].stringValue != oldStringSettings[settingType])
				{
					OnValueChanged(settingType, settings[settingType].value);
				}
			}
		}
		// Applies the restored volume levels to the mixer; the other subgroups' restored values
		// were only stored, not applied.
		SetVolumes();
		if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
		}
		else if (MonoBehaviourSingleton<InGameMenuUI>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}

		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	#endregion
	
	/// <summary>
	/// This method sets the current screen resolution
	/// </summary>
	internal void UpdateResolution()
	{
		Resolution resolution = GraphicsSettings.resolution;
		bool fullScreen = GraphicsSettings.windowMode != GraphicsSettings.WindowMode.Windowed;
		Screen.SetResolution(resolution.width, resolution.height, fullScreen, resolution.refreshRate);
		DetectScaleResolutions(resolution, false);
	}

	/// <summary>
	/// This method sets the volumes.
	/// </summary>
	internal void SetVolumes()
	{
		SetAudioMixerVolume("MasterVolume", masterVolumeDef, settings[SettingType.MasterVolume].value);
		SetAudioMixerVolume("VoiceOverVolume", voiceOverVolumeDef, settings[SettingType.VoiceOverVolume].value);
		SetAudioMixerVolume("SFXVolume", sfxVolumeDef, settings[SettingType.SFXVolume].value);
		SetAudioMixerVolume("MusicVolume", musicVolumeDef, settings[SettingType.MusicVolume].value);
		SetAudioMixerVolume("UIVolume", uiVolumeDef, settings[SettingType.UIVolume].value);
	}

	/// <summary>
	/// Example: with a -5 dB default and a slider at 0.5, the offset is 20·log10(0.5) ≈ -6.02,
	/// giving about -11.02 dB. A slider at 0 is clamped to Epsilon, whose logarithm gives about
	/// -897 dB, so the result is clamped to -80. A slider at 1 adds nothing, and the 20 dB ceiling
	/// limits high defaults.
	/// </summary>
	private void SetAudioMixerVolume(string name, float defaultVolume, float normalizedVolume)
	{
		const float lowerBound = -80f;
		const float upperBound = 20f;
		// Slider ui returns a normalized value
		float targetVolume = Mathf.Clamp(defaultVolume + LinearToDecibel(Mathf.Clamp01(normalizedVolume)), lowerBound, upperBound);
		audioMixer.SetFloat(name, targetVolume);
	}

	/// <summary>
	/// The clamp keeps log10 away from 0, where it would return negative infinity, and caps gain at
	/// 0 dB for inputs above 1.
	/// </summary>
	private static float LinearToDecibel(float l)
	{
		l = Mathf.Clamp(l, Mathf.Epsilon, 1f);
		return 20f * Mathf.Log10(l);
	}

	/// <summary>
	/// True while TargetDisplayHack waits for its next frame. The Resolution2 handler checks it and
	/// skips its own update, because the coroutine will apply the configured resolution itself.
	/// </summary>
	bool willUpdateResolutionNextFrame;
	/// <summary>
	/// Stores the chosen display index in the "UnitySelectMonitor" PlayerPrefs key and switches to
	/// 800×600 at the current full-screen state. One frame later it applies the configured
	/// resolution again.
	/// </summary>
	private IEnumerator TargetDisplayHack(int targetDisplay)
	{
		PlayerPrefs.SetInt("UnitySelectMonitor", targetDisplay);
		Screen.SetResolution(800, 600, Screen.fullScreen);
		willUpdateResolutionNextFrame = true;
		yield return null;
		UpdateResolution();
		willUpdateResolutionNextFrame = false;
	}

	/// <summary>
	/// This method updates all the relevant settings, such as graphics settings, debug settings, etc., when the value of a setting is changed.
	/// </summary>
	/// <param name="type">The setting to update</param>
	internal void OnValueChanged(SettingType type, float value)
	{
		float oldValue = settings[type].value;

		// The sign of the change, +1, -1 or 0, tells the voice-language validators which way the
		// user stepped.
		int direction = value.CompareTo(oldValue);

		// Stepping from the last option onto 0 is a forward wrap, not a backward step. In a
		// five-entry list, going from 4 to 0 would compare as -1 and is corrected to +1.
		if (value == 0 && oldValue == settings[type].GetMaxSelectableFloat())
			direction = 1;

		// The value is stored, and for string settings mapped to its list entry, before the
		// context check. A setting hidden in the current context still keeps the new value even
		// though its effect is skipped below.
		settings[type].ApplyFloatValue(value);

		// Side effects of MainMenu-only settings are skipped during a game, and those of
		// InGame-only settings in the main menu. In neither context, as during OnAwake, every
		// setting's effect runs.
		if (MetaGameSingleton<InGameUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			if (settings[type].visibilityType == VisibilityType.MainMenu)
			{
				return;
			}
		}
		else if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			if (settings[type].visibilityType == VisibilityType.InGame)
			{
				return;
			}
		}

		switch (type)
		{
		case SettingType.CameraZoomMode:
			{
				if (MonoBehaviourSingleton<CameraControl>.instance)
				{
					MonoBehaviourSingleton<CameraControl>.instance.UpdateZoomMode();
				}
			}
			break;
		// No immediate effect for this setting here; only the stored value changes.
		case SettingType.CameraMouseInputMode:
			break;

		case SettingType.Monitor:
			{
				StartCoroutine(TargetDisplayHack(GraphicsSettings.monitor));
			}
			break;

		// Skipped while a monitor switch is pending, because TargetDisplayHack applies the
		// resolution one frame later anyway.
		case SettingType.Resolution2:
			{
				if(!willUpdateResolutionNextFrame)
					UpdateResolution();
			}
			break;
		// Only affects a MainCamera present in the loaded scene; with none, the value waits until
		// a camera reads it.
		case SettingType.RenderScale:
			{
				MainCamera mainCamera = FindObjectOfType<MainCamera>();
				if (mainCamera)
				{
					mainCamera.renderScale = GraphicsSettings.renderScale;
				}
			}
			break;
		case SettingType.WindowMode:
			{
				Screen.fullScreen = GraphicsSettings.windowMode == GraphicsSettings.WindowMode.Windowed ? false : true;
			}
			break;
		// The preset calls back into this method for each detail setting it forces, so those
		// settings apply their own effects; OverallQuality itself is not re-entered.
		case SettingType.OverallQuality:
			{
				SetOverallGraphicsSettings(GraphicsSettings.overallQualityLevel);
			}
			break;
		case SettingType.VSync:
			{
				QualitySettings.vSyncCount = GraphicsSettings.vSyncEnabled ? 1 : 0;
			}
			break;
		case SettingType.TextureQuality:
			{
				QualitySettings.masterTextureLimit = GraphicsSettings.textureQuality > 0 ? 0 : 1;
			}
			break;
		case SettingType.AnisotropicFiltering:
			{
				QualitySettings.anisotropicFiltering = GraphicsSettings.anisotropicFilteringEnabled ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
			}
			break;
		case SettingType.Antialiasing:
			break;
		// Uses the same index mapping as OnAwake, and also sets the sun light's shadow type: hard
		// for 0 and soft for 1 to 3.
		case SettingType.ShadowDetail:
			{
				switch (GraphicsSettings.shadowDetail)
				{
				case 0:
					QualitySettings.shadowResolution = ShadowResolution.Medium;
					if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
					{
						MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Hard;
					}
					Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
					break;
				case 1:
					QualitySettings.shadowResolution = ShadowResolution.High;
					if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
					{
						MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
					}
					Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
					break;
				case 2:
					QualitySettings.shadowResolution = ShadowResolution.High;
					if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
					{
						MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
					}
					Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", true);
					break;
				case 3:
					QualitySettings.shadowResolution = ShadowResolution.Medium;
					if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
					{
						MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
					}
					Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
					break;
				}

				// Disabling and re-enabling the component runs its OnDisable and OnEnable, so it
				// sets itself up again for the new shadow settings. Every Effect in the scene is
				// then told to update its shadow detail.
				if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
				{
					ShadowMapGetter shadowMapGetter = MonoBehaviourSingletonEditMode<Sunlight>.Instance.GetComponent<ShadowMapGetter>();
					if (shadowMapGetter)
					{
						shadowMapGetter.enabled = false;
						shadowMapGetter.enabled = true;
					}
				}

				Effect[] effects = FindObjectsOfType<Effect>();
				foreach (Effect effect in effects)
				{
					effect.SetShadowDetail();
				}
			}
			break;
		// Water detail 0 or lower swaps every water material to the shader without refractions.
		// This needs a TerrainManager instance whenever any Water exists.
		case SettingType.WaterDetail:
			{
				Water.SetShaderKeywords();
				Water[] waters = FindObjectsOfType<Water>();
				foreach (Water water in waters)
				{
					water.material.shader = GraphicsSettings.waterDetail <= 0 ? MonoBehaviourSingletonEditMode<TerrainManager>.Instance.waterShaderNoRefractions : MonoBehaviourSingletonEditMode<TerrainManager>.Instance.waterShader;
				}
			}
			break;
		// A new text language can make the menu voice choice invalid, so the menu voice is
		// re-validated in the same direction. The in-game voices are then re-synced with direction
		// 0, so they copy the menu voice unless they are set to Native.
		case SettingType.TextLanguage:
			{
				ValidateMenuVoiceLanguage(direction);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0);
			}
			break;
		case SettingType.MenuVoiceLanguage:
			{
				ValidateMenuVoiceLanguage(direction);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0);
			}
			break;
		// The user's own step on an in-game voice is validated with its direction and old value;
		// see ValidateInGameVoiceLanguage.
		case SettingType.MissionChatterVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], direction, oldValue);
			}
			break;
		case SettingType.AllyVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], direction, oldValue);
			}
			break;
		case SettingType.EnemyVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], direction, oldValue);
			}
			break;
		case SettingType.MasterVolume:
		case SettingType.VoiceOverVolume:
		case SettingType.SFXVolume:
		case SettingType.MusicVolume:
		case SettingType.UIVolume:
			{
				SetVolumes();
			}
			break;
		case SettingType.PlaySoundInBackground:
			break;
		case SettingType.FreeControl:
			break;
		case SettingType.Locations:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Location location in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
					{
						if (location.gameObject.activeSelf)
							location.ShowLocation(false);
					}
				}
			}
			break;
		case SettingType.DebugMaps:
			{
				if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance)
				{
					// Casting truncates, so a value of 1.6 would select Surface. The cases follow
					// the list order Off, SurfaceMap, BlockMap, VisibilityMap, and LoadTemporary
					// maps the modes back the same way.
					switch ((int)value)
					{
					case 0:
						MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.None;
						break;
					case 1:
						MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.Surface;
						break;
					case 2:
						MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.Block;
						break;
					case 3:
						MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.VisMap;
						break;
					}
				}
			}
			break;
		case SettingType.UnitRangeGUI:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
					{
						unit.SetRangeGUI(false);
					}
				}
			}
			break;
		case SettingType.ScrollingCombatText:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
					{
						unit.SetCombatDebugGUI(false);
						// Crew members are looked up by their unit id; ids with no client unit are
						// skipped.
						for (int i = 0, icount = unit.state.crewState.Length; i < icount; i++)
						{
							Unit crewUnit;
							if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.crewState[i].unit, out crewUnit))
							{
								crewUnit.SetCombatDebugGUI(false);
							}
						}
					}
				}
			}
			break;
		case SettingType.SkillMode:
			{
				if (MetaGameSingleton<PlayerProfile>.instance)
				{
					MetaGameSingleton<PlayerProfile>.instance.skillsModeDebug = DebugSettings.SkillMode.Campaign;
				}
			}
			break;
		case SettingType.FreeCamera:
			{
				if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
				{
					MonoBehaviourSingletonEditMode<LevelLimits>.Instance.UpdateShaderVariables();
				}
			}
			break;
		case SettingType.EasyMode:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					MonoBehaviourSingleton<GameLogic>.instance.isEasyMode = DebugSettings.isEasyMode;
				}
			}
			break;
		case SettingType.ControllerMode:
			{
				if (MonoBehaviourSingleton<Controller>.instance && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
				{
					MonoBehaviourSingleton<Controller>.instance.SetControllerState(true);
				}
			}
			break;
		// The local player is switched only outside multiplayer games: 0 selects Player1 and 1
		// selects Player2, and other values change nothing.
		case SettingType.Player:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					// In multiplayer games localPlayer depends on the user id of the host player
					if (!Multiplayer.instance || !Multiplayer.instance.IsMultiplayerGame)
					{
						if (value == 0)
						{
							MonoBehaviourSingleton<GameLogic>.instance.localPlayer = PlayerId.Player1;
						}
						else if (value == 1)
						{
							MonoBehaviourSingleton<GameLogic>.instance.localPlayer = PlayerId.Player2;
						}
					}
				}
			}
			break;
		case SettingType.SimulateColorBlindness:
			{
				if (MonoBehaviourSingleton<CameraControl>.instance && MetaGameSingleton<InGameUI>.instance)
				{
					var sim = MonoBehaviourSingleton<CameraControl>.instance.GetComponentInChildren<SimulateColorBlindness>(true);
					if (sim)
					{
						sim.colorBlindnessType = DebugSettings.simulateColorBlindnessType;
						// The in-game canvas is moved from overlay to camera space when a
						// simulation is on. Overlay canvases are drawn outside camera rendering,
						// so a camera image effect would not tint the UI otherwise. Turning the
						// simulation off returns the canvas to overlay mode.
						if (DebugSettings.simulateColorBlindnessType != 0)
						{
							sim.enabled = true;
							MetaGameSingleton<InGameUI>.instance.canvas.renderMode = RenderMode.ScreenSpaceCamera;
							MetaGameSingleton<InGameUI>.instance.canvas.worldCamera = CameraControl.mainUI;
						}
						else
						{
							sim.enabled = false;
							MetaGameSingleton<InGameUI>.instance.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
						}
					}
				}
			}
			break;
		default:
			{
				// Every setting type without a case ends here. Only ColorblindMode does something:
				// it flags outline and silhouette colors for an update.
				if (type == SettingType.ColorblindMode)
				{
					UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;
				}
			}
			break;
		}
	}
	#region Save & Load

	/// <summary>
	/// Builds a path under Unity's per-user persistent data folder.
	/// </summary>
	private static string settingsFilePath { get { return Application.persistentDataPath + "/Settings/settings.dat"; } }

	void Load()
	{
		LoadFromPlayerPrefs();
	}

	/// <summary>
	/// Each key is the enum member's name, and the current value is the fallback. Keys never saved
	/// therefore keep their defaults or detected values. Temporary settings are skipped. Values are
	/// only stored and shown on widgets, not applied; OnAwake and Back apply them afterwards.
	/// </summary>
	void LoadFromPlayerPrefs()
	{
		foreach (KeyValuePair<SettingType, SettingItem> item in settings)
		{
			if (!item.Value.temporary)
			{
				if (item.Value.valueType == SettingItem.Type.Float)
				{
					item.Value.SetFloatValue(PlayerPrefs.GetFloat(item.Key.ToString(), item.Value.value));
				}
				else if (item.Value.valueType == SettingItem.Type.String)
				{
					item.Value.SetStringValue(PlayerPrefs.GetString(item.Key.ToString(), item.Value.stringValue));
				}
			}
		}
		AfterLoad();
	}

	/// <summary>
	/// Restores settings from a serialized dictionary, using each entry's saved type to choose the
	/// float or string path. Every key in the data must exist in the settings table. Null or empty
	/// input resets to defaults without applying or saving, and AfterLoad then saves once.
	/// </summary>
	void LoadFromBytes(byte[] bytes)
	{
		if (bytes != null && bytes.Length > 0)
		{
			Dictionary<SettingType, SettingValue> saveData = (Dictionary<SettingType, SettingValue>)SaveGameSerializer.DeserializeObject(bytes);

			foreach (SettingType key in saveData.Keys)
			{
				SettingValue value = saveData[key];
				if (value.type == SettingItem.Type.Float)
				{
					settings[key].SetFloatValue(saveData[key].floatValue);
				}
				else if (value.type == SettingItem.Type.String)
				{
					settings[key].SetStringValue(saveData[key].stringValue);
				}
			}
		}
		else
		{
			ResetToDefaults(false, false);
		}
		AfterLoad();
	}

	/// <summary>
	/// Loaded voice settings can name languages that are no longer available. This corrects them
	/// and writes the corrected values straight back to storage.
	/// </summary>
	private void AfterLoad()
	{
		ValidateMenuVoiceLanguage(0);
		ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0);
		ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0);
		ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0);
		Save();
	}

	internal void ChangeUILanguageSelection()
	{
		// The comparison ignores case; when the loaded language already matches, nothing is
		// refreshed.
		if (MonoBehaviourSingleton<Localization>.instance.LoadedLanguage.Equals(LanguageSettings.textLanguage, StringComparison.OrdinalIgnoreCase))
			return;

		MonoBehaviourSingleton<Localization>.instance.ResetLanguage();
		MetaGameSingleton<CommonUI>.instance.UpdateLanguage();

		if (MetaGameSingleton<InGameUI>.instance)
			MetaGameSingleton<InGameUI>.instance.UpdateLanguage();
		if (MonoBehaviourSingleton<MainMenuUI>.instance)
			MonoBehaviourSingleton<MainMenuUI>.instance.UpdateLanguage();
	}

	/// <summary>
	/// The menu voice may not stay on Native (index 0). It moves to SameAsText when stepping
	/// forward or not moving, and to the last entry when stepping back. If the result has no
	/// recorded voice language, it jumps to index 2 forward or the last entry backward. Example:
	/// with [Native, SameAsText, English, German] and no voice for the text language, SameAsText at
	/// direction 0 becomes English.
	/// </summary>
	internal void ValidateMenuVoiceLanguage(int direction)
	{
		string currentTextLanguage = LanguageSettings.textLanguage;
		var setting = settingsArray[(int)SettingType.MenuVoiceLanguage];
		var currentValue = Mathf.RoundToInt(setting.value);
		if (currentValue == 0)
		{
			if (direction < 0)
				currentValue = Mathf.RoundToInt(setting.GetMaxSelectableFloat());
			else
				currentValue = 1;
			setting.SetFloatValue(currentValue);
		}

		bool unavailable;
		// For SameAsText the text language is checked, otherwise the chosen entry's own text. A
		// negative index from GetAvailableVoiceLanguageIndex counts as unavailable.
		if (currentValue == 1)
			unavailable = LocalizationConfig.instance.GetAvailableVoiceLanguageIndex(currentTextLanguage) < 0;
		else
			unavailable = LocalizationConfig.instance.GetAvailableVoiceLanguageIndex(setting.stringValue) < 0;

		if (unavailable)
		{
			// With no voice languages appended, index 2 is out of range, and ApplyFloatValue falls
			// back to index 0.
			if (direction < 0)
				setting.SetFloatValue(setting.GetMaxSelectableFloat());
			else
				setting.SetFloatValue(2);
		}
	}

	/// <summary>
	/// An in-game voice is either Native (0) or the same index as the menu voice. Native is left
	/// alone. Any other value copies the menu voice, unless the user just stepped away from that
	/// value, in which case it becomes Native. Example: with the menu voice at 2, stepping an ally
	/// voice from 2 to 3 gives 0, and stepping from 0 to 1 gives 2.
	/// </summary>
	internal void ValidateInGameVoiceLanguage(SettingItem voiceSetting, int direction, float oldValue)
	{
		var menuVoiceSetting = settingsArray[(int)SettingType.MenuVoiceLanguage];
		var menuVoiceLanguageValue = menuVoiceSetting.value;
		var currentValue = Mathf.RoundToInt(voiceSetting.value);
		if (currentValue != 0)
		{
			if (direction == 0 || oldValue != menuVoiceLanguageValue)
				voiceSetting.SetFloatValue(menuVoiceLanguageValue);
			else if (oldValue == menuVoiceLanguageValue)
				voiceSetting.SetFloatValue(0);
		}
	}
	#endregion

	#region Save and load checkpoint

	/// <summary>
	/// Temporary settings are never saved; here they are reloaded from the live game instead. Debug
	/// maps come from the terrain debug mode, the player from the local player outside multiplayer,
	/// and easy mode from the game logic, while fog of war is set to on. Values are only stored and
	/// shown, not applied.
	/// </summary>
	internal void LoadTemporary()
	{
		foreach (KeyValuePair<SettingType, SettingItem> setting in settings)
		{
			if (!setting.Value.temporary)
				continue;
			if (setting.Key == SettingType.DebugMaps)
			{
				// Needs a TerrainManager and, for Player and EasyMode, a GameLogic instance,
				// because both are dereferenced without a check.
				switch (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug)
				{
				case TerrainManager.TerrainDebugMode.None:
					setting.Value.SetFloatValue(0);
					break;
				case TerrainManager.TerrainDebugMode.Surface:
					setting.Value.SetFloatValue(1);
					break;
				case TerrainManager.TerrainDebugMode.Block:
					setting.Value.SetFloatValue(2);
					break;
				case TerrainManager.TerrainDebugMode.VisMap:
					setting.Value.SetFloatValue(3);
					break;
				}
			}
			else if (setting.Key == SettingType.FogOfWar)
			{
				setting.Value.SetFloatValue(1);
			}
			else if (setting.Key == SettingType.Player)
			{
				// In multiplayer games localPlayer depends on the user id of the host player
				if (!Multiplayer.instance || !Multiplayer.instance.IsMultiplayerGame)
				{
					switch (MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
					{
					case PlayerId.Player1:
						setting.Value.SetFloatValue(0);
						break;
					case PlayerId.Player2:
						setting.Value.SetFloatValue(1);
						break;
					}
				}
			}
			else if (setting.Key == SettingType.EasyMode)
			{
				setting.Value.SetFloatValue(MonoBehaviourSingleton<GameLogic>.instance.isEasyMode ? 1 : 0);
			}
		}
	}
	#endregion
	#region Save and load settings

	internal void Save()
	{
		SaveToPlayerPrefs();
	}

	/// <summary>
	/// Mirrors LoadFromPlayerPrefs: temporary settings are skipped and each key is the enum
	/// member's name. Renaming a SettingType member therefore orphans its saved value.
	/// </summary>
	internal void SaveToPlayerPrefs()
	{
		foreach (KeyValuePair<SettingType, SettingItem> item in settings)
		{
			if (!item.Value.temporary)
			{
				if (item.Value.valueType == SettingItem.Type.Float)
				{
					PlayerPrefs.SetFloat(item.Key.ToString(), item.Value.value);
				}
				else if (item.Value.valueType == SettingItem.Type.String)
				{
					PlayerPrefs.SetString(item.Key.ToString(), item.Value.stringValue);
				}
			}
		}
		// Writes the pending preferences to storage right away instead of waiting for Unity to do
		// so.
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Each stored entry is a copy of the item's data struct; temporary settings are excluded,
	/// matching the PlayerPrefs path.
	/// </summary>
	internal byte[] SaveToBytes()
	{
		Dictionary<SettingType, SettingValue> saveData = new Dictionary<SettingType, SettingValue>();
		foreach (SettingType key in settings.Keys)
		{
			if (!settings[key].temporary)
			{
				saveData[key] = settings[key].data;
			}
		}
		return SaveGameSerializer.SerializeObject(saveData);
	}

	/// <summary>
	/// Only each default's float value is restored, temporary settings included. String settings
	/// get their string back through the index, so TextLanguage index 0 maps to "SystemDefault".
	/// Passing false for needOnValueChanged stores values without applying them to the engine.
	/// </summary>
	internal void ResetToDefaults(bool needOnValueChanged = true, bool needSave = true)
	{
		foreach (SettingType key in settings.Keys)
		{
			settings[key].SetFloatValue(defaultSettings[key].floatValue);
			if(needOnValueChanged)
				OnValueChanged(key, defaultSettings[key].floatValue);
		}
		
		if (needSave)
		{
			Save();
		}
	}

    #endregion

	/// <summary>
	/// Escape and Return each leave right away, so no widget is also updated in the frame that
	/// closes the menu. Otherwise each bound slider or list box is polled, and wheel movement is
	/// added to the current page's scrollbar.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
			return;
		}
		if (Input.GetKeyDown(KeyCode.Return))
		{
			Accept();
			return;
		}
		foreach (var setting in settings.Values)
		{
			if (setting.slider)
				setting.slider.ClientUpdate();
			else if (setting.listBox)
				setting.listBox.ClientUpdate();
		}
		selectedScrollbar.value += Input.GetAxis("Mouse ScrollWheel");
	}

    /// <summary>
    /// Localization keys, not display text; list boxes localize them and convert them to upper case
    /// when labelled.
    /// </summary>
    static class OptionTexts
    {
        public readonly static string[] offOn = new[] { UIText.off, UIText.on };
        public readonly static string[] lowHigh = new[] { UIText.low, UIText.high };
        public readonly static string[] lowMediumHigh = new[] { UIText.low, UIText.medium, UIText.high };
    }

    /// <summary>
    /// Bit flags, so All is 7. isVisible only checks for the PC bit.
    /// </summary>
    [Flags]
    internal enum PlatformType
    {
        PC = 0x0001,
        PS4 = 0x0002,
        XboxOne = 0x0004,
        All = (PC | PS4 | XboxOne),
    }

    /// <summary>
    /// None hides a setting in every context. MainMenu and InGame also stop OnValueChanged from
    /// applying the setting's effect in the other context.
    /// </summary>
    internal enum VisibilityType
    {
        Both,
        MainMenu,
        InGame,
        None
    }

    /// <summary>
    /// The values index the posY array in CreateButtons, so they must stay contiguous from zero.
    /// </summary>
    internal enum SubGroup
    {
        Gameplay = 0,
        Control,
        Graphics,
        Language,
        Sound,
        Debug
    }

    internal enum ControlType
    {
        Slider = 0,
        ListBox
    }

    /// <summary>
    /// The static constructor requires the members to run contiguously from zero, each with a
    /// dictionary entry. Member names are the PlayerPrefs keys, so renaming one loses its saved
    /// value.
    /// </summary>
    internal enum SettingType
    {
        // Subgroup: Gameplay
        TutorialHints = 0,
        ProjectileTrails,
        ObjectiveMarkers,
        ObjectiveMarkersOnMinimap,
        UnitOutlines,
        UnitSilhouettes,
        HealthBars,
        BadgePopups,
        StarBar,
        MissionChatters,
        HearingFeedbacks,
        ObjectivesPanel,
        MinimapNotifications,
        UnitStatusIcons,
        HelpCallingFlares,
		UnitRangeFeedbacks,
        PauseOnFocusLost,
        ResumeOnFocusGained,
        ColorblindMode,

        // Subgroup: Control
        MousePanSensitivity,
        KeyboardPanSensitivity,
        KeyboardLayoutScheme,
        CameraZoomMode,
        CameraMouseInputMode,

        // Subgroup: Graphics
        Monitor,
        Resolution2,
        RenderScale,
        WindowMode,
        VSync,
        TextureQuality,
        OverallQuality,
        AmbientOcclusion,
        Bloom,
        AnisotropicFiltering,
        Antialiasing,
        ShadowDetail,
        WaterDetail,
        VegetationBehaviourDetail,
        EffectLifeTime,
        PhysicsDetail,

        // Subgroup: Language
        TextLanguage,
        MenuVoiceLanguage,
        MissionChatterVoiceLanguage,
        AllyVoiceLanguage,
        EnemyVoiceLanguage,

        // Subgroup: Sound
        MasterVolume,
        VoiceOverVolume,
        SFXVolume,
        MusicVolume,
        UIVolume,
        PlaySoundInBackground,

        // Subgroup: Debug
        FreeControl,
        DamageMode,
        Locations,
        DebugMaps,
        UnitRangeGUI,
        FogOfWar,
        Player,
        ScrollingCombatText,
        AIGroupFeedback,
        SkillMode,
        FreeCamera,
        EasyMode,
        NoVictoryOrDefeat,
        LineFormationsEnabled,
        SimulateColorBlindness,
        ControllerMode,
        EvasionMode
    }

    /// <summary>
    /// One setting's definition and state: where and how it is shown, its option keys, its current
    /// value in data, and references to the widget built for it.
    /// </summary>
    internal class SettingItem
    {
        internal enum Type
        {
            Float,
            String,
        }

        /// <summary>
        /// Backing store for the valueType, value and stringValue properties; string settings keep
        /// their list index in floatValue as well.
        /// </summary>
        internal SettingValue data;
        internal SubGroup group;
        internal ControlType type;
        internal VisibilityType visibilityType;
        internal PlatformType platformType;
        /// <summary>
        /// Temporary settings are left out of every save and load and are filled from game state by
        /// LoadTemporary.
        /// </summary>
        internal bool temporary;
        internal GameObject gameObject;
        /// <summary>
        /// Option keys for list boxes, where the float value is the index into this array. Sliders
        /// are built without one, so it stays null for them.
        /// </summary>
        internal string[] list;
        internal SliderUI slider;
        internal ListBoxUI listBox;
        internal bool localizeList;

        internal SettingItem(SubGroup group, ControlType type, string[] list, float value = 0, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
        {
            this.valueType = Type.Float;
            this.group = group;
            this.type = type;
            this.list = list;
            this.value = value;
            this.visibilityType = visibilityType;
            this.platformType = platformType;
            this.temporary = temporary;
            this.localizeList = localizeList;
        }

        /// <summary>
        /// Slider constructor: with no list, GetMaxSelectableFloat returns 1, matching the
        /// normalized slider range.
        /// </summary>
        internal SettingItem(SubGroup group, ControlType type, float value = 0, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
        {
            this.valueType = Type.Float;
            this.group = group;
            this.type = type;
            this.value = value;
            this.visibilityType = visibilityType;
            this.platformType = platformType;
            this.temporary = temporary;
            this.localizeList = localizeList;
        }

        /// <summary>
        /// The list must be assigned before ApplyStringValue, because it searches the list for the
        /// index. An initial string not in the list falls back to index 0.
        /// </summary>
        internal SettingItem(SubGroup group, ControlType type, string[] list, string value, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
        {
            this.valueType = Type.String;
            this.group = group;
            this.type = type;
            this.list = list;
            this.ApplyStringValue(value);
            this.visibilityType = visibilityType;
            this.platformType = platformType;
            this.temporary = temporary;
            this.localizeList = localizeList;
        }
        
        internal Type valueType
        {
            get { return data.type; }
            set { data.type = value; }
        }

        internal float value
        {
            get { return data.floatValue; }
            set { data.floatValue = value; }
        }

        internal string stringValue
        {
            get { return data.stringValue; }
            set { data.stringValue = value; }
        }

        bool _isGreyedOut;
        /// <summary>
        /// The setter also forwards to whichever widget is bound; before binding it only records
        /// the flag, which CreateButton then reads.
        /// </summary>
        internal bool isGreyedOut
        {
            set
        {
                if (slider) slider.SetGreyedOut(value);
                if (listBox) listBox.SetGreyedOut(value);
                _isGreyedOut = value;
            }
            get { return _isGreyedOut; }
        }

        /// <summary>
        /// Float settings store the value as given, with no clamping. String settings round it to
        /// an index: with three entries, 1.4 selects entry 1, while 2.6 rounds to 3, which is out
        /// of range, so the setting falls back to index 0. An empty list gives an empty string.
        /// </summary>
        internal void ApplyFloatValue(float value)
        {
            this.value = value;

            if (valueType == SettingItem.Type.String)
            {
                int valueInIndex = Mathf.RoundToInt(value);

                if (valueInIndex >= 0 && valueInIndex < this.list.Length)
                {
                    this.value = (float)valueInIndex;
                    this.stringValue = this.list[valueInIndex];
                }
                else
                {
                    this.value = 0;
                    this.stringValue = this.list.Length > 0 ? this.list[0] : string.Empty;
                }
            }
        }

        /// <summary>
        /// Matching ignores case, and the passed string is stored rather than the list's spelling.
        /// With no match the setting falls back to index 0 and the first entry.
        /// </summary>
        internal void ApplyStringValue(string stringValue)
        {
            int listLen = this.list.Length;
            for (int i = 0; i < listLen; i++)
            {
                if (this.list[i].Equals(stringValue, StringComparison.OrdinalIgnoreCase))
                {
                    this.value = i;
                    this.stringValue = stringValue;
                    return;
                }
            }

            this.value = 0;
            this.stringValue = this.list.Length > 0 ? this.list[0] : string.Empty;
        }

        /// <summary>
        /// Stores the value and updates the bound widget, but has no engine side effect; that only
        /// happens through OnValueChanged.
        /// </summary>
        internal void SetFloatValue(float value)
        {
            ApplyFloatValue(value);
            RefreshUI();
        }

        internal void SetStringValue(string value)
        {
            ApplyStringValue(value);
            RefreshUI();
        }

        /// <summary>
        /// Index of the last option; the voice-language code uses it to wrap a backward step.
        /// </summary>
        internal float GetMaxSelectableFloat()
        {
            return list != null ? list.Length - 1 : 1;
        }

        /// <summary>
        /// Slider is checked first; an item bound to neither widget is left unchanged.
        /// </summary>
        internal void RefreshUI()
        {
            if (slider)
            {
                slider.SetValue(this.value);
            }
            else if (listBox)
            {
                listBox.SetValue(this.value);
            }
        }

        /// <summary>
        /// A setting is shown if its type is not None, the open menu allows it (main menu unless
        /// InGame-only, in-game menu unless MainMenu-only) and its platform flags include PC. For
        /// example, a Debug row marked InGame appears only while InGameMenuUI exists, and
        /// KeyboardLayoutScheme never appears.
        /// </summary>
        internal bool isVisible
        {
            get
            {
                bool isVisible
                    =
                (this.visibilityType != VisibilityType.None)
                &&
                    (
                        (MonoBehaviourSingleton<MainMenuUI>.instance && (visibilityType != VisibilityType.InGame))
                        ||
						(MonoBehaviourSingleton<InGameMenuUI>.instance && (visibilityType != VisibilityType.MainMenu))
					);
				isVisible
					=
                    isVisible
                    &&
                    Utils.HasFlag(this.platformType, PlatformType.PC);

                return isVisible;
            }
        }

        /// <summary>
        /// Binds the matching widget component and tells it which setting it edits. List boxes also
        /// get upper-case option texts, one per entry, which UpdateText later overwrites by index.
        /// </summary>
        internal void Init(SettingType settingType)
        {
            // set up ui
            if (this.type == ControlType.ListBox)
            {
                listBox = gameObject.GetComponent<ListBoxUI>();
                listBox.settingType = settingType;
                int listCount = this.list.Length;
                for (int l = 0; l < listCount; l++)
                {
                    string s1 = this.list[l].ToUpper();
                    listBox.options.Add(s1);
                }
                listBox.UpdateValue();
            }
            else if (this.type == ControlType.Slider)
            {
                slider = gameObject.GetComponent<SliderUI>();
                slider.settingType = settingType;
            }
        }
        internal void UpdateText(SettingType key)
        {
            // The setting's enum name is used as the localization key for its row label.
            string s = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key.ToString()).ToUpper();

            if (this.type == ControlType.ListBox)
            {
                listBox.transform.Find(UIText.name).gameObject.GetComponent<Text>().text = s;

                // Replaces the options by index, so the widget must already have one option per
                // list entry from Init. Entries marked as not localized, such as monitor or
                // resolution texts, are only converted to upper case.
                for (int l = 0, count = this.list.Length; l < count; l++)
                {
                    if (SettingsUI.settings[key].localizeList)
                    {
                        listBox.options[l] = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(this.list[l]).ToUpper();
                    }
                    else
                    {
                        listBox.options[l] = this.list[l].ToUpper();
                    }
                }
                listBox.UpdateValue();
            }
            else if (this.type == ControlType.Slider)
            {
                slider.transform.Find(UIText.name).gameObject.GetComponent<Text>().text = s;
            }
        }

        /// <summary>
        /// Rebuilds the option list from scratch, so its length follows a replaced list, as when
        /// the render-scale labels change. It does nothing for sliders or before a list box is
        /// bound.
        /// </summary>
        internal void UpdateOptionTexts()
        {
            if (this.type != ControlType.ListBox || !listBox)
                return;

            listBox.options = new List<string>(this.list);
            for (int l = 0, count = this.list.Length; l < count; l++)
            {
                if (localizeList)
                {
                    listBox.options[l] = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(this.list[l]).ToUpper();
                }
                else
                {
                    listBox.options[l] = this.list[l].ToUpper();
                }
            }
            listBox.UpdateValue();
        }

        /// <summary>
        /// Allocates a new array holding the old entries followed by the new ones; the existing
        /// list must not be null.
        /// </summary>
        internal void AppendItems(string[] items)
        {
            string[] previous = list;
            list = new string[previous.Length + items.Length];

            previous.CopyTo(list, 0);
            items.CopyTo(list, previous.Length);
        }
    }

    /// <summary>
    /// Localization keys and the child object name that UpdateText looks up to find a widget's
    /// label.
    /// </summary>
    private static class UIText
    {
        public const string settingsSuffix = "Settings";
        public const string name = "Name";
        public const string back = "Back";
        public const string accept = "Accept";
        public const string off = "Off";
        public const string on = "On";
        public const string low = "Low";
        public const string medium = "Medium";
        public const string high = "High";
    }
}
