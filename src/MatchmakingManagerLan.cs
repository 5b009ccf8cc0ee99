/*
 * Runs matchmaking on the local network using Unity's legacy NetworkTransport broadcast discovery.
 * Hosting opens a broadcast host that keeps announcing the match name as a length-prefixed UTF-8
 * string, and it also starts a LAN server. Searching opens a listen host on the shared port with
 * the same key and versions. Update must be called regularly: it drains received broadcasts and
 * keeps one entry per sender address. Each entry expires 2.5 seconds after its last announcement,
 * and the list is reported only when it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class MatchmakingManagerLan : IMatchmakingManager
{
	// LAN match making ====
	private readonly ConnectionConfig connectionConfig;
	private readonly HostTopology hostTopology;

	private int broadcastHostId = -1;

	private const int BroadcastPort = 47778;
	private const int BroadcastKey = 2222;
	/// <summary>
	/// This comes from the constructor; hosts and searchers only see each other when the key,
	/// version and subversion all match.
	/// </summary>
	private int broadcastVersion;
	private const int BroadcastSubVersion = 1;
	private const int BroadcastInterval = 1000;

	/// <summary>
	/// Hiding and destroying both just stop the announcement; neither touches the connection
	/// manager.
	/// </summary>
	private class MatchLan : Match
	{
		public MatchmakingManagerLan matchmakingManagerLan;

		public override void Hide()
		{
			matchmakingManagerLan.StopBroadcast();
		}

		public override void Destroy()
		{
			matchmakingManagerLan.StopBroadcast();
		}

		public override void Leave()
		{
		}
	}

	/// <summary>
	/// In seconds; with the 1000 ms broadcast interval, an entry survives about two missed
	/// announcements before it is pruned.
	/// </summary>
	private const float MatchInfoExpiration = 2.5f;

	private int listenHostId = -1;
	private const int BufferSize = 1500;
	private readonly byte[] recBuffer = new byte[BufferSize];
	private List<MatchInfo> matchInfos = new List<MatchInfo>();
	private OnMatchListDelegate matchListDelegate;

	public MatchmakingManagerLan(int broadcastVersion)
	{
		connectionConfig = new ConnectionConfig();
		connectionConfig.SendDelay = 0;
		connectionConfig.AddChannel(QosType.Unreliable);

		// Both the broadcast host and the listen host use this topology, which has one unreliable
		// channel and room for one connection.
		hostTopology = new HostTopology(connectionConfig, 1);

		this.broadcastVersion = broadcastVersion;
	}

	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		broadcastHostId = NetworkTransport.AddHost(hostTopology);
		Debug.Log("CreateMatch, hostId: " + broadcastHostId);

		using (var stream = new MemoryStream())
		using (var writer = new BinaryWriter(stream, Encoding.UTF8))
		{
			writer.Write(matchName);

			byte error;
			// GetBuffer can be longer than the data written, so the length passed is
			// stream.Length. The error byte is ignored, and only the returned bool decides the
			// result.
			var communicationResult = NetworkTransport.StartBroadcastDiscovery(broadcastHostId, BroadcastPort, BroadcastKey, broadcastVersion, BroadcastSubVersion, stream.GetBuffer(), (int)stream.Length, BroadcastInterval, out error) ? CommunicationResult.Success : CommunicationResult.GenericError;

			var connectionManager = new ConnectionManagerLan();
			connectionManager.StartServer();

			// The match is reported even if discovery failed; the failure shows only in the result
			// code.
			onCreateMatch(communicationResult, new MatchLan
			{
				matchmakingManagerLan = this,
				connectionManager = connectionManager,
			});
		}
	}

	private void StopBroadcast()
	{
		if (broadcastHostId != -1)
		{
			NetworkTransport.StopBroadcastDiscovery();
			NetworkTransport.RemoveHost(broadcastHostId);
			broadcastHostId = -1;
		}
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		var connectionManager = new ConnectionManagerLan();
		// The address is the broadcast sender's address that PollNetwork recorded.
		connectionManager.StartClient(match.address);

		onJoinMatchDelegate(CommunicationResult.Success, new MatchLan
		{
			matchmakingManagerLan = this,
			connectionManager = connectionManager,
		});
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		matchInfos.Clear();

		matchListDelegate = onMatchListDelegate;
		// Binding to BroadcastPort is what lets this host receive the announcements sent to that
		// port.
		listenHostId = NetworkTransport.AddHost(hostTopology, BroadcastPort);
		Debug.Log("StartSearchingForMatches, hostId: " + listenHostId);

		byte error;
		NetworkTransport.SetBroadcastCredentials(listenHostId, BroadcastKey, broadcastVersion, BroadcastSubVersion, out error);
	}

	public void StopSearchingForMatches()
	{
		if (listenHostId != -1)
		{
			NetworkTransport.RemoveHost(listenHostId);
			listenHostId = -1;
		}
	}

	public void Update()
	{
		PollNetwork();
	}

	private void PollNetwork()
	{
		bool updateList = false;
		var now = Time.realtimeSinceStartup;

		while (true)
		{
			// While not searching, this returns before pruning or reporting, so the stored list
			// stays frozen.
			if (listenHostId == -1)
			{
				return;
			}

			NetworkEventType networkEvent = NetworkTransport.ReceiveFromHost(listenHostId, out int connectionId, out int channelId, recBuffer, BufferSize, out int receivedSize, out byte error);
			if (networkEvent == NetworkEventType.Nothing)
			{
				break;
			}

			if (networkEvent == NetworkEventType.BroadcastEvent)
			{
				// The payload is copied into recBuffer over the event data, and receivedSize now
				// holds the payload length.
				NetworkTransport.GetBroadcastConnectionMessage(listenHostId, recBuffer, BufferSize, out receivedSize, out error);

				NetworkTransport.GetBroadcastConnectionInfo(listenHostId, out var address, out var port, out error);

				string matchName;
				try
				{
					using (var stream = new MemoryStream(recBuffer, 0, receivedSize))
					using (var reader = new BinaryReader(stream, Encoding.UTF8))
					{
						matchName = reader.ReadString();
					}
				}
				catch (Exception)
				{
					// A payload that does not read as a length-prefixed string is skipped and
					// leaves the list unchanged.
					continue;
				}

				// Matches are keyed by sender address. A repeat with the same name only extends
				// the expiry and does not trigger a report; a renamed match does.
				var found = matchInfos.Find(info => info.address == address);
				if (found != null)
				{
					found.expirationTime = now + MatchInfoExpiration;
					if (found.name != matchName)
					{
						found.name = matchName;
					}
					else
					{
						continue;
					}
				}
				else
				{
					matchInfos.Add(new MatchInfo
					{
						name = matchName,
						address = address,
						expirationTime = now + MatchInfoExpiration,
					});
				}

				updateList = true;
			}
		}

		// The expiry check reads the clock again, while entries added in this poll used the time
		// taken at its start.
		if (matchInfos.RemoveAll(matchInfo => matchInfo.expirationTime < Time.realtimeSinceStartup) > 0)
		{
			updateList = true;
		}

		if (updateList)
		{
			// The delegate receives the live list itself, which later polls go on changing.
			matchListDelegate(CommunicationResult.Success, matchInfos);
		}
	}
}
