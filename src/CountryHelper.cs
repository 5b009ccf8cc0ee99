/// <summary>
/// Reports a Country as valid unless it equals COUNT or NONE.
/// </summary>
public static class CountryHelper
{
    public static bool IsValid(this Country country)
    {
        return country != Country.COUNT && country != Country.NONE;
    }
}
