// Stand-in for the Unity engine: UnityEngine.Ping, an ICMP echo to a host. No ping leaves this
// machine: every ping is done at once without a reply, so its time is -1.
namespace UnityEngine
{
	public sealed class Ping
	{
		public Ping(string address)
		{
		}

		public bool isDone => true;
		public int time => -1;
	}
}
