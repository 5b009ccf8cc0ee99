using UnityEngine;

/// <summary>
/// Marks a river, lake or road spline as water and holds the water material its tiles use. The
/// shader of the material follows the water detail setting.
/// </summary>
public class Water : MonoBehaviour
{
	public Material material;

	/// <summary>
	/// Water detail 1 and above turns refractions on, 2 and above reflections.
	/// </summary>
	internal static void SetShaderKeywords()
	{
		Utils.SetShaderKeyword("WATER_REFRACTIONS", GraphicsSettings.waterDetail > 0);
		Utils.SetShaderKeyword("WATER_REFLECTIONS", GraphicsSettings.waterDetail > 1);
	}
}
