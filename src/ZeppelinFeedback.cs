using UnityEngine;

/// <summary>
/// The feedback of a zeppelin, which carries a side's reinforcements; its minimap icon takes the
/// colour of the side that holds it.
/// </summary>
public class ZeppelinFeedback : UnitFeedbackBase
{
	/// <summary>
	/// The zeppelin's colour for the local player in the chosen colour mode.
	/// </summary>
	internal Color GetColor()
	{
		Unit.UnitAlignment alignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
		{
			return UIColorPalettes.GetUnitColorFourCMP(alignment);
		}
		return alignment == Unit.UnitAlignment.Neutral ? UIColorPalettes.GetNeutralColorNineCMP() : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
	}
}
