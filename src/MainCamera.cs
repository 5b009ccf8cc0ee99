using UnityEngine;

/// <summary>
/// The game's main camera. renderScale is the share of the screen resolution it renders at, as
/// the graphics settings choose it.
/// </summary>
public class MainCamera : MonoBehaviour
{
	internal float renderScale = 1f;
}
