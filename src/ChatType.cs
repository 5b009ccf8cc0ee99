/// <summary>
/// Who a chat line is for; it travels as one byte. Global is the in-game name of the channel to
/// all players, so it is All.
/// </summary>
public enum ChatType
{
	All = 0,
	Global = All,
	Team,
	Whisper,
	System,
	AI,
	Ping
}
