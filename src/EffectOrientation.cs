/// <summary>
/// How a prop's destruction effect or decal is turned: at random, or along the damage direction.
/// </summary>
public enum EffectOrientation
{
	Random,
	Directed
}
