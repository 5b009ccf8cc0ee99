/// <summary>
/// Result of Kite.Frustum.CheckSphere and CheckBounds. The camera frustum's planes face outward,
/// so a shape wholly in front of any plane is outside (1).
/// </summary>
internal static class FrustumIntersection
{
	internal const int Outside = 1;
}
