/// <summary>
/// How a trailer is hitched to its tractor; TeleportTrailer puts it in place at once.
/// </summary>
[System.Flags]
public enum HitchOptions
{
	None = 0,
	TeleportTrailer = 1
}
