// Stand-in for the PS4 network platform plugin (Sony.NP): the console's online services are absent
// on this machine, so no response ever carries parental-control data.
namespace Sony.NP
{
	public static class NpUtils
	{
		public class GetParentalControlInfoResponse
		{
			public int? Age;
			public bool? ChatRestriction;
			public bool? UGCRestriction;
		}
	}
}
