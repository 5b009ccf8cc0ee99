using UnityEngine;

/// <summary>
/// Put on the generated mesh tiles of a water spline (river, or a road spline marked as water) so
/// they are told apart from ground tiles.
/// </summary>
public class WaterTile : MonoBehaviour
{
}
