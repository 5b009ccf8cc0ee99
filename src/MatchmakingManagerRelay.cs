/*
 * Runs internet matchmaking through Unity's legacy NetworkMatch relay service. Creating or joining
 * calls the service, and on success starts a relay connection manager with the returned info. That
 * manager is wrapped in a match that can later hide or destroy the listing. Searching is polled:
 * while the search flag is set, Update asks for the list at most every two seconds.
 */
using UnityEngine;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;
using UnityEngine.Networking;

public class MatchmakingManagerRelay : IMatchmakingManager
{
	private class MatchRelay : Match
	{
		public NetworkMatch matchMaker;
		public NetworkID networkId;
		public int multiplayerVersion;

		public override void Hide()
		{
			// Hiding sets the listing to not advertised; the replies to this call and to
			// DestroyMatch are ignored.
			matchMaker.SetMatchAttributes(networkId, false, multiplayerVersion, (success, info) => { });
		}

		public override void Destroy()
		{
			matchMaker.DestroyMatch(networkId, multiplayerVersion, (success, info) => { });
		}

		public override void Leave()
		{
		}
	}

	// Internet match making ====
	private bool isSearchingForMatches;
	private const float SearchForMatchesInterval = 2f;
	private float nextMatchSearchTime;
	private OnMatchListDelegate matchListDelegate;
	private readonly NetworkMatch matchMaker;
	private int multiplayerVersion;

	public MatchmakingManagerRelay(NetworkMatch matchMaker, int multiplayerVersion)
	{
		this.matchMaker = matchMaker;
		this.multiplayerVersion = multiplayerVersion;
	}

	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		// The match is advertised from the start, with empty client addresses and an ELO score of
		// 0. multiplayerVersion is passed as the request domain.
		matchMaker.CreateMatch(matchName, (uint)maxPlayers, true, matchPassword, string.Empty, string.Empty, 0, multiplayerVersion, (success, extendedInfo, matchInfo) =>
		{
			if (success)
			{
				var connectionManager = new ConnectionManagerRelay();
				connectionManager.StartServer((MatchInfo)matchInfo);

				onCreateMatch(CommunicationResult.Success, new MatchRelay
				{
					matchMaker = matchMaker,
					networkId = matchInfo.networkId,
					connectionManager = connectionManager,
					multiplayerVersion = multiplayerVersion,
				});
			}
			else
			{
				// On failure the caller gets ServiceError and no match.
				onCreateMatch(CommunicationResult.ServiceError, null);
			}
		});
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		matchMaker.JoinMatch(match.networkId, matchPassword, match.publicClientAddress, match.privateClientAddress, 0, 0, (success, extendedInfo, matchInfo) =>
		{
			if (success)
			{
				var connectionManager = new ConnectionManagerRelay();
				connectionManager.StartClient((MatchInfo)matchInfo);

				onJoinMatchDelegate(CommunicationResult.Success, new MatchRelay
				{
					matchMaker = matchMaker,
					networkId = matchInfo.networkId,
					connectionManager = connectionManager,
					multiplayerVersion = multiplayerVersion,
				});
			}
			else
			{
				onJoinMatchDelegate(CommunicationResult.ServiceError, null);
			}
		});
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		matchListDelegate = onMatchListDelegate;
		isSearchingForMatches = true;
	}

	public void StopSearchingForMatches()
	{
		isSearchingForMatches = false;
	}

	public void Update()
	{
		// nextMatchSearchTime starts at zero, so the first search goes out on the first Update
		// after searching begins.
		if (isSearchingForMatches && Time.realtimeSinceStartup >= nextMatchSearchTime)
		{
			// This asks for the first page of up to 20 matches, with no name filter and private
			// matches included, in the multiplayerVersion domain.
			matchMaker.ListMatches(0, 20, string.Empty, false, 0, multiplayerVersion, (success, extendedInfo, matchList) =>
			{
				// A reply can arrive after StopSearchingForMatches, so the flag is checked again
				// and late replies are dropped.
				if (isSearchingForMatches)
                {
					if (success)
						matchListDelegate(CommunicationResult.Success, matchList.ConvertAll(input => (MatchInfo)input));
					else
						matchListDelegate(CommunicationResult.ServiceError, null);
				}
			});
			// The next time is set when the request is sent, not when the reply arrives, so
			// requests go out every two seconds whether or not earlier replies have returned.
			nextMatchSearchTime = Time.realtimeSinceStartup + SearchForMatchesInterval;
		}
	}
}
