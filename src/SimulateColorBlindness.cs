using UnityEngine;

/// <summary>
/// A post effect on the interface camera that shows the picture as a player with a colour vision
/// deficiency sees it, to check the colour-blind palette: 1 protanopia, 2 deuteranopia,
/// 3 tritanopia, 0 none.
/// </summary>
public class SimulateColorBlindness : MonoBehaviour
{
	public Material material;

	internal int colorBlindnessType;

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		if (colorBlindnessType == 0 || !material)
		{
			Graphics.Blit(source, destination);
			return;
		}
		Graphics.Blit(source, destination, material, colorBlindnessType - 1);
	}
}
