namespace DynamicMaps
{
	/// <summary>
	/// The game's files name this namespace in `using` lines but use nothing from it; this empty
	/// class is what makes the namespace exist.
	/// </summary>
	internal static class DynamicMapsNamespace
	{
	}
}
