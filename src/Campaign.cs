/// <summary>
/// The single-player campaigns. Profiles index generals and skill trees by value, and
/// PlayerProfile.ResetSkills walks each pack's two campaigns in value order; the second names
/// (DunkirkGreatBritain, PacificAmerica, FinlandRussian, AfricaAlly) are the same campaigns.
/// </summary>
public enum Campaign
{
	German,
	Allied,
	Soviet,
	DunkirkGerman,
	DunkirkAllied,
	PacificJapan,
	PacificUs,
	FinlandFinn,
	FinlandSoviet,
	AfricaAxis,
	AfricaAllied,
	DunkirkGreatBritain = DunkirkAllied,
	PacificAmerica = PacificUs,
	FinlandRussian = FinlandSoviet,
	AfricaAlly = AfricaAllied
}
