/// <summary>
/// A three-step strength rating, counting from Weak (0) to Strong (2).
/// </summary>
public enum RelativePower
{
	Weak,
	Normal,
	Strong
}
