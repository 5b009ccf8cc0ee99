/// <summary>
/// The rules of a multiplayer game. The value is the lobby dropdown's index (Normal, then
/// Classic), travels as one byte in the lobby message and as one digit in the match name.
/// </summary>
public enum GameType
{
	Normal = 0,
	Classic = 1,
	Skirmish = 2
}
