using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Draws the outlines of units; the silhouette pass draws units with its own material through it.
/// Turning the component off hides the outlines.
/// </summary>
public class OutlineRenderer : MonoBehaviour
{
	/// <summary>
	/// Adds the unit's outline renderers to the command buffer, each with the material.
	/// </summary>
	internal static void DrawUnitWithMaterial(CommandBuffer cb, Unit unit, Material material)
	{
		foreach (Renderer renderer in unit.feedback.outlineRenderers)
		{
			if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy)
			{
				cb.DrawRenderer(renderer, material);
			}
		}
	}
}
