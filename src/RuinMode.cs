/// <summary>
/// How a destroyed prop shows its ruin. The prop data keeps the setting; no mode is named yet.
/// </summary>
public enum RuinMode
{
}
