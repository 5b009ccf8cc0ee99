/*
 * Puts several matchmakers behind one interface. Creating a match always uses the first child
 * added, while searching, stopping and updating reach every child. Each child's latest successful
 * list is kept separately, and any child's success reports the merged list of all children.
 * Joining goes back to the child that reported the match.
 */
using System.Collections.Generic;
using System.Linq;

public class MatchmakingManagerComposite : IMatchmakingManager
{
	private class SubManager
	{
		public IMatchmakingManager manager;
		public List<MatchInfo> matchList = new List<MatchInfo>();
	}

	private readonly List<SubManager> subManagers = new List<SubManager>();

	public void Add(IMatchmakingManager subManager)
	{
		subManagers.Add(new SubManager
		{
			manager = subManager,
		});
	}

	/// <summary>
	/// A match is made with one matchmaker only: the first child makes it.
	/// </summary>
	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		// This needs at least one prior Add, since index 0 must exist; any later children are
		// never used to create a match.
		subManagers[0].manager.CreateMatch(matchName, maxPlayers, matchPassword, onCreateMatch);
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		match.origin.JoinMatch(match, matchPassword, onJoinMatchDelegate);
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		foreach (SubManager manager in subManagers)
		{
			manager.manager.StartSearchingForMatches((result, matchList) =>
			{
				// A failed search from one child is dropped here, so the caller never sees that
				// failure.
				if (result != CommunicationResult.Success)
				{
					return;
				}

				foreach (var info in matchList)
				{
					// Stamping the origin here is what lets JoinMatch send the join back to the
					// child that found the match.
					info.origin = manager.manager;
				}

				manager.matchList = matchList;
				onMatchListDelegate(CommunicationResult.Success, subManagers.SelectMany(m => m.matchList).ToList());
			});
		}
	}

	public void StopSearchingForMatches()
	{
		foreach (SubManager manager in subManagers)
		{
			manager.manager.StopSearchingForMatches();
		}
	}

	public void Update()
	{
		foreach (SubManager manager in subManagers)
		{
			manager.manager.Update();
		}
	}
}
