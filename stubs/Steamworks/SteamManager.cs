// Stand-in for the Steamworks.NET SteamManager component: the Steam client is not running on this
// machine, so the API never initializes. While a component is alive it runs the callbacks each frame.
using UnityEngine;

namespace Steamworks
{
	public class SteamManager : MonoBehaviour
	{
		public static bool Initialized
		{
			get { return SteamAPI.IsRunning; }
		}

		private void Update()
		{
			SteamAPI.RunCallbacks();
		}
	}
}
