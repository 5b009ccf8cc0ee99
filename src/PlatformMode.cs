/// <summary>
/// Whether units can stand on a prop.
/// </summary>
public enum PlatformMode
{
	None
}
