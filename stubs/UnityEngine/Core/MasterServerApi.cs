// Stand-in for the client library of Unity's master server (namespace Unity.MasterServer.API). The
// game only imports the namespace; the service cannot be had, so this holds nothing that reaches it.
namespace Unity.MasterServer.API
{
	public static class MasterServerApi
	{
	}
}
