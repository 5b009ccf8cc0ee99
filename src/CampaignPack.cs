/// <summary>
/// The base game and its add-ons. The values index the add-on tables (0 is the base game, 1 to 4 the
/// add-ons) and equal MenuType.MainCampaign to DLC4Campaign; COUNT is the number of packs.
/// </summary>
public enum CampaignPack
{
	None = -1,
	BaseGame,
	Addon1,
	Addon2,
	Addon3,
	Addon4,
	COUNT
}
