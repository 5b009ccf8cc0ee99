/// <summary>
/// The face shown beside a mission chatter line: the speaker's nation and rank.
/// </summary>
public enum Portrait
{
	Narration,
	GE_Commander,
	GE_Pilot,
	GE_Commander_desert,
	GE_Sergeant_desert,
	GE_Rifleman_desert,
	SU_Commander,
	SU_Sergeant,
	SU_Rifleman,
	SU_Pilot,
	US_Commander,
	US_Sergeant,
	US_Rifleman,
	US_AirbSgt,
	US_AirbSld,
	US_AirbSniper,
	US_AirbMedic,
	US_NavyCommander,
	US_NavySergeant,
	USMC_Commander,
	USMC_Sergeant,
	USMC_Rifle,
	JP_Commander,
	JP_NavyCommander,
	JP_NavySergeant,
	FIN_Commander,
	FIN_Officer,
	FIN_Rifleman
}
