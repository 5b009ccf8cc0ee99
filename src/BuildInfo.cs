/// <summary>
/// The number of this build, shown in the version texts and the test reports.
/// </summary>
internal static class BuildInfo
{
	internal const int buildNumber = 1;
}
