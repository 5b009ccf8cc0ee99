/// <summary>
/// Results of Kite.Frustum.CheckSphere and CheckBounds. The camera frustum's planes face outward,
/// so a shape wholly in front of any plane is outside (1), and one behind all four is inside (-1).
/// </summary>
internal static class FrustumIntersection
{
	internal const int Outside = 1;
	internal const int Intersecting = 0;
	internal const int Inside = -1;
}
