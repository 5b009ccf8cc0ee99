/// <summary>
/// A player slot. Slots count from 0 (Player1) to 7 (Player8); ids travel over the network as
/// one byte, so Invalid is a byte value that no slot uses.
/// </summary>
public enum PlayerId
{
	Player1 = 0,
	Player2 = 1,
	Player3 = 2,
	Player4 = 3,
	Player5 = 4,
	Player6 = 5,
	Player7 = 6,
	Player8 = 7,
	// The first slot, which holds the human player outside multiplayer.
	PLAYER0 = Player1,
	Human = Player1,
	Invalid = 255
}
