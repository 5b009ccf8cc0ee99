namespace UI.Lobby
{
	/// <summary>
	/// The way the quick match general list scrolls.
	/// </summary>
	public enum MUGeneralNavigation
	{
		Left,
		Right
	}
}
