// Stand-in for the PS4 plugin's UI input module: no PS4 pad is attached here, so it is an input
// module that the game can find and switch on or off, and that feeds no events.
using UnityEngine.EventSystems;

public class PS4InputModule : BaseInputModule
{
	public override void Process()
	{
	}
}
