/*
 * Exercises the multiplayer layer at three depths: a lobby's binary round trip, the network-less
 * connection manager that handles messages locally, and two LAN managers on the loopback address.
 * The LAN managers must hand the client a peer id and carry its message to the server. PollUntil
 * pumps the managers' Update methods until a condition holds or its bound runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// One class, so the tests that bind the LAN ports of this machine never run at the same time.
public class MultiplayerTests
{
	static void PollUntil(Func<bool> done, params Action[] updates)
	{
		// At most 500 rounds with a 10 ms sleep bound the wait at roughly five seconds. A timeout
		// returns without error, and the assertions that follow report it.
		for (int i = 0; i < 500 && !done(); i++)
		{
			foreach (var update in updates)
				update();
			Thread.Sleep(10);
		}
	}

	[Fact]
	public void LobbyMessageRoundTripKeepsSlotsAndOpenSlotsStayWithoutPeer()
	{
		var lobby = new MultiplayerLobby();
		lobby.InitAsServer(4, "Host", "h1", 7);
		lobby.mission = Missions.MP01;
		lobby.gameType = GameType.Classic;
		Assert.True(lobby.AddPeer(PeerId.Peer1, "Guest", "g1"));
		var stream = new MemoryStream();
		lobby.Serialize(new BinaryWriter(stream));
		// The stream is rewound before reading, since writing left its position at the end.
		stream.Position = 0;
		var copy = MultiplayerLobby.Deserialize(new BinaryReader(stream));
		Assert.Equal(PlayerId.Player2, copy.GetPlayerId(PeerId.Peer1));
		Assert.Equal("Guest", copy.GetPlayerName(PeerId.Peer1));
		// Peer1 took the second player's place, and slot 2 stays open with no peer. Looking up the
		// Invalid peer id finds no slot rather than matching an open one.
		Assert.Equal(PeerId.Invalid, copy.slots[2].peerId);
		Assert.Null(copy.GetSlot(PeerId.Invalid));
		Assert.Equal(MultiplayerLobby.SlotState.Disabled, copy.slots[4].state);
		Assert.Equal(GameType.Classic, copy.gameType);
	}

	[Fact]
	public void WithoutNetworkAMessageToAllIsHandledAtOnceAsFromServerToServer()
	{
		var manager = new ConnectionManagerNull();
		var got = new List<string>();
		var game = manager.RegisterMessageType("GameMessage", NetworkChannelType.ReliableSequenced, (source, target, reader) => got.Add(source + ">" + target + ":" + reader.ReadInt32()));
		manager.SendMessageToAll(game, writer => writer.Write(7));
		manager.SendMessageToAll(game, writer => writer.Write(8));
		// Both messages are handled inside SendMessageToAll, in send order, before this assert
		// runs.
		Assert.Equal(new[] { "Server>Server:7", "Server>Server:8" }, got);
		Assert.Equal(PeerId.Server, Assert.Single(manager.ValidPeersIncludingLocal).peerId);
	}

	[Fact]
	public void LanClientGetsPeerIdFromServerAndItsMessagesReachTheServer()
	{
		var server = new ConnectionManagerLan();
		var client = new ConnectionManagerLan();
		foreach (IConnectionManager m in new IConnectionManager[] { server, client })
		{
			m.LocalPeerIdRecieved = () => { };
			m.PeerDisconnectedFromServer = p => { };
			m.DisconnectedFromServer = r => { };
			m.PeerDisconnected = p => { };
		}
		var received = new List<string>();
		var serverHello = server.RegisterMessageType("Hello", NetworkChannelType.ReliableSequenced, (source, target, reader) => received.Add(source + ">" + target + ":" + reader.ReadString() + reader.ReadInt32()));
		var clientHello = client.RegisterMessageType("Hello", NetworkChannelType.ReliableSequenced, (source, target, reader) => { });
		try
		{
			server.StartServer();
			client.StartClient("127.0.0.1");
			PollUntil(() => client.LocalPeerId != PeerId.Invalid, server.Update, client.Update);
			// The first client to connect is assigned Peer1, and the server also lists that peer
			// among its valid peers.
			Assert.Equal(PeerId.Peer1, client.LocalPeerId);
			Assert.Contains(server.ValidPeers, p => p.peerId == PeerId.Peer1);

			client.SendMessage(clientHello, PeerId.Server, writer => { writer.Write("hi"); writer.Write(42); });
			PollUntil(() => received.Count > 0, server.Update, client.Update);
			Assert.Equal(new[] { "Peer1>Server:hi42" }, received);
		}
		finally
		{
			// Disconnecting in finally shuts down both managers even when an assert fails.
			client.Disconnect();
			server.Disconnect();
		}
	}
}
