/// <summary>
/// The side a player fights for; each gives a default country.
/// </summary>
public enum Nation
{
	German,
	Allied,
	Russian
}
