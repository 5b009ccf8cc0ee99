using UnityEngine;

/// <summary>
/// Marks a debug mesh tile that TerrainManager builds over the terrain to show a debug map; the
/// manager shows, hides and removes the tiles by this component.
/// </summary>
[ExecuteInEditMode]
public class TerrainDebugger : MonoBehaviour
{
}
