/// <summary>
/// Whether an uploaded score replaces the stored one only when better, or always.
/// </summary>
public enum LeaderboardUploadType
{
	keepBest,
	forceUpload
}
