/// <summary>
/// Two towing classes; Normal is zero, the default value of an unset field.
/// </summary>
public enum TowingClass
{
	Normal,
	Heavy
}
