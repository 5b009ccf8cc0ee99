/// <summary>
/// The size of an objective marker.
/// </summary>
public enum MarkerSize
{
	Large,
	Small
}
