/// <summary>
/// The keys of the values sent with analytics events.
/// </summary>
public enum AnalyticsSubType
{
	Scene,
	MultiplayerType,
	PlayerNumber,
	ComputerNumber,
	MultiplayerVersion,
	Started,
	Finished,
	General,
	GameMode,
	Stars,
	Badge,
	Commands,
	BuildNumber,
	Platform,
	PCWithController,
	NewsButtonPressed,
	WelcomeSteamAnalytics,
	FacebookAnalytics,
	NewsletterAnalytics115
}
