// Stand-in for the Unity engine: the identifiers of UnityEngine.Networking.Types used by the relay and
// the online matchmaker (neither can be reached here; see NetworkMatch).
namespace UnityEngine.Networking.Types
{
	public enum NetworkID : ulong { Invalid = ulong.MaxValue }

	public enum NodeID : ushort { Invalid = 0 }

	public enum SourceID : ulong { Invalid = ulong.MaxValue }
}
