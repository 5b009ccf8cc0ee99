/// <summary>
/// What a prop does when a class of interaction meets it: nothing, takes damage, is evaded
/// (blocks that movement class), is destroyed outright, or overrides the ground's default block
/// flags.
/// </summary>
public enum PropInteraction
{
	None,
	Damage,
	Evade,
	Destroy,
	Override
}
