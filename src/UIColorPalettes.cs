using UnityEngine;

/// <summary>
/// The colours that tell units and players apart. In the four colour mode (the classic one) a unit
/// is coloured by how it stands to the local player: own, allied, enemy or neutral. In the nine
/// colour mode each of the eight players has a colour of their own and neutral units a ninth. With
/// the colour-blind option the four colours become ones that stay apart for red-green blindness.
/// </summary>
public class UIColorPalettes : MonoBehaviourSingleton<UIColorPalettes>
{
	internal enum ColorMode
	{
		Four,
		Nine,
		FourColor = Four
	}

	internal static class UIColorMode
	{
		internal const ColorMode Classic = ColorMode.Four;
	}

	internal ColorMode colorMode = ColorMode.Four;

	static readonly Color[] fourColors = { new Color32(64, 200, 64, 255), new Color32(64, 140, 255, 255), new Color32(230, 40, 40, 255), new Color32(230, 230, 230, 255) };
	static readonly Color[] fourColorsColorBlind = { new Color32(0, 114, 178, 255), new Color32(86, 180, 233, 255), new Color32(230, 159, 0, 255), new Color32(230, 230, 230, 255) };
	static readonly Color[] nineColors =
	{
		new Color32(230, 40, 40, 255), new Color32(40, 100, 255, 255), new Color32(40, 190, 60, 255), new Color32(240, 220, 40, 255),
		new Color32(160, 60, 220, 255), new Color32(255, 140, 20, 255), new Color32(40, 220, 220, 255), new Color32(255, 110, 200, 255)
	};
	static readonly Color neutralColorNine = new Color32(200, 200, 200, 255);

	static Color[] FourColors
	{
		get { return SettingsUI.settingsArray[(int)SettingsUI.SettingType.ColorblindMode].value >= 1f ? fourColorsColorBlind : fourColors; }
	}

	internal static Color OwnUnitColorFourCMP { get { return FourColors[0]; } }
	internal static Color AllyUnitColorFourCMP { get { return FourColors[1]; } }
	internal static Color EnemyUnitColorFourCMP { get { return FourColors[2]; } }
	internal static Color NeutralUnitColorFourCMP { get { return FourColors[3]; } }

	internal static Color GetUnitColorFourCMP(Unit.UnitAlignment alignment)
	{
		switch (alignment)
		{
			case Unit.UnitAlignment.Own:
				return OwnUnitColorFourCMP;
			case Unit.UnitAlignment.Allied:
				return AllyUnitColorFourCMP;
			case Unit.UnitAlignment.Enemy:
				return EnemyUnitColorFourCMP;
			default:
				return NeutralUnitColorFourCMP;
		}
	}

	/// <summary>
	/// The colour of the player in the nine colour mode; players past the eighth share the neutral
	/// colour.
	/// </summary>
	internal static Color GetUnitColorNineCMP(PlayerId player)
	{
		int index = (int)player;
		return index >= 0 && index < nineColors.Length ? nineColors[index] : neutralColorNine;
	}

	internal static Color GetNeutralColorNineCMP()
	{
		return neutralColorNine;
	}

	internal void ToogleColorMode()
	{
		colorMode = colorMode == ColorMode.Four ? ColorMode.Nine : ColorMode.Four;
		UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;
	}

	internal void SetToDefault()
	{
		colorMode = ColorMode.Four;
		UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;
	}
}
