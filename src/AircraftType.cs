/// <summary>
/// The kinds of air support. Slot 0 (None) holds artillery; Fighter up to MaxAircraftTypes are the aircraft a player can call.
/// EXTERNAL_AIR_SUPPORT_COUNT marks aircraft that come from outside the player's support.
/// </summary>
public enum AircraftType
{
	Invalid = -1,
	None = 0,
	Fighter = 1,
	Recon = 2,
	TacBomber = 3,
	HeavyBomber = 4,
	ParatrooperPlane = 5,
	NavalBomber = 6,
	NavalTorpedoBomber = 7,
	MaxAircraftTypes = 8,
	COUNT = 8,
	EXTERNAL_AIR_SUPPORT_COUNT = 9
}
