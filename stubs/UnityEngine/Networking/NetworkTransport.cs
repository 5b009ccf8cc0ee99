// Stand-in for the Unity engine: the low-level transport of UnityEngine.Networking (NetworkTransport,
// ConnectionConfig, HostTopology). A small working replacement over UDP: every host binds 127.0.0.1 and
// every packet goes to 127.0.0.1 (any address the game passes is mapped to it), so two processes of the
// game on this machine find and talk to each other. Broadcast discovery sends to the broadcast port on
// loopback, never to a network. Reliable channels retransmit until acknowledged and deliver in order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking
{
	public enum NetworkEventType { DataEvent, ConnectEvent, DisconnectEvent, Nothing, BroadcastEvent }

	public enum NetworkError { Ok, WrongHost, WrongConnection, WrongChannel, NoResources, BadMessage, Timeout, MessageToLong, WrongOperation, VersionMismatch, CRCMismatch, DNSFailure, UsageError }

	/// <summary>
	/// Only two of Unity's channel kinds exist here; every channel that is not Unreliable is
	/// acknowledged, resent until acknowledged and delivered in order, as ReliableSequenced is in
	/// Unity.
	/// </summary>
	public enum QosType { Unreliable, ReliableSequenced }

	public class ConnectionConfig
	{
		/// <summary>
		/// SendDelay and NetworkDropThreshold are only stored, and no code in this transport reads
		/// them; Unity uses them to delay and group sends and to adjust sending when packets get
		/// dropped.
		/// </summary>
		public uint SendDelay { get; set; } = 10;
		public uint DisconnectTimeout { get; set; } = 2000;
		public byte NetworkDropThreshold { get; set; } = 5;
		internal readonly List<QosType> channels = new List<QosType>();

		public byte AddChannel(QosType value)
		{
			channels.Add(value);
			return (byte)(channels.Count - 1);
		}
	}

	public class HostTopology
	{
		public ConnectionConfig DefaultConfig { get; }
		public int MaxDefaultConnections { get; }

		public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
		{
			DefaultConfig = defaultConfig;
			MaxDefaultConnections = maxDefaultConnections;
		}
	}

	public static class Utility
	{
		public static SourceID GetSourceID()
		{
			return (SourceID)(ulong)Environment.ProcessId;
		}
	}

	public static class NetworkTransport
	{
		// Packet kinds: the first byte of every datagram.
		const byte Connect_ = 0, Accept = 1, Data = 2, Ack = 3, Bye = 4, KeepAlive = 5, Broadcast = 6;
		/// <summary>
		/// Connect retries are fixed here instead of being read from the config, where Unity takes
		/// MaxConnectionAttempt and ConnectTimeout. Connect sends attempt 1 and Pump sends another
		/// every 500 ms up to 20, so an unanswered Connect ends in a Timeout DisconnectEvent after
		/// about 10 seconds.
		/// </summary>
		const long ResendMs = 200, ConnectRetryMs = 500, ConnectAttempts = 20, KeepAliveMs = 500;

		class Pending { public ushort seq; public byte[] packet; public long sentAt; }

		class Channel
		{
			public QosType qos;
			public ushort nextSend, expected;
			public readonly List<Pending> unacked = new List<Pending>();
			public readonly Dictionary<ushort, byte[]> early = new Dictionary<ushort, byte[]>();
		}

		class Connection
		{
			public int id;
			public IPEndPoint remote;
			public bool connected;
			public uint token;
			public int attempts;
			public long lastHeard, lastSent;
			public Channel[] channels;
		}

		struct Event
		{
			public NetworkEventType type;
			public int connectionId, channelId;
			public byte[] data;
			public NetworkError error;
		}

		class Host
		{
			public Socket socket;
			public HostTopology topology;
			public readonly Dictionary<int, Connection> connections = new Dictionary<int, Connection>();
			public int nextConnectionId = 1;
			public readonly Queue<Event> events = new Queue<Event>();
			public bool listening;
			public int key, version, subversion;
			public byte[] broadcastMessage = new byte[0];
			public IPEndPoint broadcastSender;
		}

		static readonly object sync = new object();
		static readonly Dictionary<int, Host> hosts = new Dictionary<int, Host>();
		static int nextHostId;
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static readonly System.Random tokens = new System.Random();
		static readonly byte[] receiveBuffer = new byte[65536];
		static Timer broadcastTimer;
		static int broadcastHostId = -1;

		static long Now => clock.ElapsedMilliseconds;

		/// <summary>
		/// The body is empty because all state lives in static fields made when the class loads,
		/// while Unity's Init starts the native transport and must come before other calls.
		/// </summary>
		public static void Init()
		{
		}

		public static void Shutdown()
		{
			lock (sync)
			{
				foreach (var id in new List<int>(hosts.Keys))
					RemoveHost(id);
			}
		}

		/// <summary>
		/// The ip argument is ignored, unlike Unity, which binds the given address. With port 0 the
		/// system picks a free port, and a failed bind, such as a port already taken, closes the
		/// socket and gives -1.
		/// </summary>
		public static int AddHost(HostTopology topology, int port = 0, string ip = null)
		{
			lock (sync)
			{
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
				}
				catch (SocketException)
				{
					socket.Close();
					return -1;
				}
				socket.Blocking = false;
				var hostId = nextHostId++;
				hosts[hostId] = new Host { socket = socket, topology = topology };
				return hostId;
			}
		}

		public static bool RemoveHost(int hostId)
		{
			lock (sync)
			{
				if (!hosts.TryGetValue(hostId, out var host))
					return false;
				if (broadcastHostId == hostId)
					StopBroadcastDiscovery();
				foreach (var connection in host.connections.Values)
					SendBye(host, connection);
				host.socket.Close();
				hosts.Remove(hostId);
				return true;
			}
		}

		public static int Connect(int hostId, string address, int port, int exceptionConnectionId, out byte error)
		{
			lock (sync)
			{
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host))
					return 0;
				error = (byte)NetworkError.Ok;
				// Every address leads to this machine: the transport never leaves loopback.
				var connection = NewConnection(host, new IPEndPoint(IPAddress.Loopback, port), (uint)tokens.Next());
				SendConnect(host, connection);
				return connection.id;
			}
		}

		// The relay service of the online matchmaker cannot be reached from here.
		public static void ConnectAsNetworkHost(int hostId, string address, int port, NetworkID network, SourceID source, NodeID node, out byte error)
		{
			error = (byte)NetworkError.Timeout;
		}

		public static int ConnectToNetworkPeer(int hostId, string address, int port, int exceptionConnectionId, int relaySlotId, NetworkID network, SourceID source, NodeID node, out byte error)
		{
			error = (byte)NetworkError.Timeout;
			return 0;
		}

		public static bool Disconnect(int hostId, int connectionId, out byte error)
		{
			lock (sync)
			{
				if (!FindConnection(hostId, connectionId, out var host, out var connection, out error))
					return false;
				SendBye(host, connection);
				host.connections.Remove(connectionId);
				return true;
			}
		}

		public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
		{
			lock (sync)
			{
				if (!FindConnection(hostId, connectionId, out var host, out var connection, out error))
					return false;
				if (!connection.connected)
				{
					error = (byte)NetworkError.WrongConnection;
					return false;
				}
				if (channelId < 0 || channelId >= connection.channels.Length)
				{
					error = (byte)NetworkError.WrongChannel;
					return false;
				}
				if (size > 65000)
				{
					error = (byte)NetworkError.MessageToLong;
					return false;
				}
				var channel = connection.channels[channelId];
				var packet = new byte[size + 4];
				packet[0] = Data;
				packet[1] = (byte)channelId;
				var seq = channel.nextSend++;
				packet[2] = (byte)(seq >> 8);
				packet[3] = (byte)seq;
				Buffer.BlockCopy(buffer, 0, packet, 4, size);
				if (channel.qos != QosType.Unreliable)
					channel.unacked.Add(new Pending { seq = seq, packet = packet, sentAt = Now });
				SendPacket(host, connection, packet);
				return true;
			}
		}

		public static NetworkEventType ReceiveFromHost(int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
		{
			lock (sync)
			{
				connectionId = 0;
				channelId = 0;
				receivedSize = 0;
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host))
					return NetworkEventType.Nothing;
				error = (byte)NetworkError.Ok;
				// All network work happens inside this call, not on Unity's separate network
				// thread. Reading the socket, resends, keep-alives, connect retries and time-outs
				// run only while ReceiveFromHost is called for this host, so a host left unpolled
				// goes silent and its peers time it out.
				Pump(host);
				if (host.events.Count == 0)
					return NetworkEventType.Nothing;
				var e = host.events.Dequeue();
				connectionId = e.connectionId;
				channelId = e.channelId;
				error = (byte)e.error;
				if (e.data != null)
				{
					receivedSize = e.data.Length;
					if (receivedSize > bufferSize)
						error = (byte)NetworkError.MessageToLong;
					else
						Buffer.BlockCopy(e.data, 0, buffer, 0, receivedSize);
				}
				return e.type;
			}
		}

		public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out NetworkID network, out NodeID dstNode, out byte error)
		{
			lock (sync)
			{
				address = string.Empty;
				port = 0;
				network = NetworkID.Invalid;
				dstNode = NodeID.Invalid;
				if (!FindConnection(hostId, connectionId, out _, out var connection, out error))
					return;
				address = connection.remote.Address.ToString();
				port = connection.remote.Port;
			}
		}

		public static bool StartBroadcastDiscovery(int hostId, int broadcastPort, int key, int version, int subversion, byte[] buffer, int size, int timeout, out byte error)
		{
			lock (sync)
			{
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host))
					return false;
				if (broadcastTimer != null)
				{
					error = (byte)NetworkError.UsageError;
					return false;
				}
				error = (byte)NetworkError.Ok;
				var packet = new byte[size + 13];
				packet[0] = Broadcast;
				WriteInt(packet, 1, key);
				WriteInt(packet, 5, version);
				WriteInt(packet, 9, subversion);
				Buffer.BlockCopy(buffer, 0, packet, 13, size);
				var target = new IPEndPoint(IPAddress.Loopback, broadcastPort);
				broadcastHostId = hostId;
				broadcastTimer = new Timer(_ =>
				{
					lock (sync)
					{
						if (broadcastHostId == hostId)
							SendTo(host, packet, target);
					}
				}, null, 0, Math.Max(timeout, 1));
				return true;
			}
		}

		public static void StopBroadcastDiscovery()
		{
			lock (sync)
			{
				broadcastTimer?.Dispose();
				broadcastTimer = null;
				broadcastHostId = -1;
			}
		}

		public static bool SetBroadcastCredentials(int hostId, int key, int version, int subversion, out byte error)
		{
			lock (sync)
			{
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host))
					return false;
				error = (byte)NetworkError.Ok;
				host.listening = true;
				host.key = key;
				host.version = version;
				host.subversion = subversion;
				return true;
			}
		}

		public static void GetBroadcastConnectionMessage(int hostId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
		{
			lock (sync)
			{
				receivedSize = 0;
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host))
					return;
				receivedSize = host.broadcastMessage.Length;
				if (receivedSize > bufferSize)
				{
					error = (byte)NetworkError.MessageToLong;
					return;
				}
				error = (byte)NetworkError.Ok;
				Buffer.BlockCopy(host.broadcastMessage, 0, buffer, 0, receivedSize);
			}
		}

		public static void GetBroadcastConnectionInfo(int hostId, out string address, out int port, out byte error)
		{
			lock (sync)
			{
				address = string.Empty;
				port = 0;
				error = (byte)NetworkError.WrongHost;
				if (!hosts.TryGetValue(hostId, out var host) || host.broadcastSender == null)
					return;
				error = (byte)NetworkError.Ok;
				address = host.broadcastSender.Address.ToString();
				port = host.broadcastSender.Port;
			}
		}

		static bool FindConnection(int hostId, int connectionId, out Host host, out Connection connection, out byte error)
		{
			connection = null;
			error = (byte)NetworkError.WrongHost;
			if (!hosts.TryGetValue(hostId, out host))
				return false;
			error = (byte)NetworkError.WrongConnection;
			if (!host.connections.TryGetValue(connectionId, out connection))
				return false;
			error = (byte)NetworkError.Ok;
			return true;
		}

		static Connection NewConnection(Host host, IPEndPoint remote, uint token)
		{
			var config = host.topology.DefaultConfig;
			var connection = new Connection { id = host.nextConnectionId++, remote = remote, token = token, lastHeard = Now, channels = new Channel[config.channels.Count] };
			for (int i = 0; i < connection.channels.Length; i++)
				connection.channels[i] = new Channel { qos = config.channels[i] };
			host.connections[connection.id] = connection;
			return connection;
		}

		static void Enqueue(Host host, NetworkEventType type, Connection connection, int channelId = 0, byte[] data = null, NetworkError error = NetworkError.Ok)
		{
			host.events.Enqueue(new Event { type = type, connectionId = connection.id, channelId = channelId, data = data, error = error });
		}

		static void SendTo(Host host, byte[] packet, IPEndPoint target)
		{
			try
			{
				host.socket.SendTo(packet, target);
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		static void SendPacket(Host host, Connection connection, byte[] packet)
		{
			connection.lastSent = Now;
			SendTo(host, packet, connection.remote);
		}

		static void SendConnect(Host host, Connection connection)
		{
			var packet = new byte[5];
			packet[0] = Connect_;
			WriteInt(packet, 1, (int)connection.token);
			connection.attempts++;
			SendPacket(host, connection, packet);
		}

		static void SendBye(Host host, Connection connection)
		{
			// Loopback hardly loses datagrams; the farewell goes twice, a lost one ends in a time-out.
			SendPacket(host, connection, new[] { Bye });
			SendPacket(host, connection, new[] { Bye });
		}

		static void WriteInt(byte[] packet, int at, int value)
		{
			packet[at] = (byte)(value >> 24);
			packet[at + 1] = (byte)(value >> 16);
			packet[at + 2] = (byte)(value >> 8);
			packet[at + 3] = (byte)value;
		}

		static int ReadInt(byte[] packet, int at)
		{
			return packet[at] << 24 | packet[at + 1] << 16 | packet[at + 2] << 8 | packet[at + 3];
		}

		static void Pump(Host host)
		{
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Loopback, 0);
				int length;
				try
				{
					if (host.socket.Available == 0)
						break;
					length = host.socket.ReceiveFrom(receiveBuffer, ref from);
				}
				catch (SocketException)
				{
					continue;
				}
				if (length > 0)
					Handle(host, (IPEndPoint)from, length);
			}
			var now = Now;
			var timeout = Math.Max(host.topology.DefaultConfig.DisconnectTimeout, 500u);
			foreach (var connection in new List<Connection>(host.connections.Values))
			{
				if (!connection.connected)
				{
					if (now - connection.lastSent < ConnectRetryMs)
						continue;
					if (connection.attempts < ConnectAttempts)
						SendConnect(host, connection);
					else
					{
						host.connections.Remove(connection.id);
						Enqueue(host, NetworkEventType.DisconnectEvent, connection, error: NetworkError.Timeout);
					}
					continue;
				}
				if (now - connection.lastHeard > timeout)
				{
					host.connections.Remove(connection.id);
					Enqueue(host, NetworkEventType.DisconnectEvent, connection, error: NetworkError.Timeout);
					continue;
				}
				foreach (var channel in connection.channels)
					foreach (var pending in channel.unacked)
						if (now - pending.sentAt >= ResendMs)
						{
							pending.sentAt = now;
							SendPacket(host, connection, pending.packet);
						}
				if (now - connection.lastSent >= KeepAliveMs)
					SendPacket(host, connection, new[] { KeepAlive });
			}
		}

		/// <summary>
		/// Peers are told apart by port alone, because every remote is on loopback, whereas Unity
		/// matches the full address; two hosts that bind the same port cannot both be reached.
		/// </summary>
		static Connection FindByRemote(Host host, IPEndPoint remote)
		{
			foreach (var connection in host.connections.Values)
				if (connection.remote.Port == remote.Port)
					return connection;
			return null;
		}

		static void Handle(Host host, IPEndPoint from, int length)
		{
			var packet = receiveBuffer;
			var connection = FindByRemote(host, from);
			if (connection != null)
				connection.lastHeard = Now;
			switch (packet[0])
			{
				case Connect_:
					if (length < 5)
						return;
					var token = (uint)ReadInt(packet, 1);
					if (connection != null && connection.connected && connection.token != token)
					{
						// The other side started over: the old connection is gone.
						host.connections.Remove(connection.id);
						Enqueue(host, NetworkEventType.DisconnectEvent, connection);
						connection = null;
					}
					if (connection == null)
					{
						if (host.connections.Count >= host.topology.MaxDefaultConnections)
							return;
						connection = NewConnection(host, new IPEndPoint(IPAddress.Loopback, from.Port), token);
					}
					if (!connection.connected)
					{
						connection.connected = true;
						connection.token = token;
						Enqueue(host, NetworkEventType.ConnectEvent, connection);
					}
					var accept = new byte[5];
					accept[0] = Accept;
					WriteInt(accept, 1, (int)token);
					SendPacket(host, connection, accept);
					break;
				case Accept:
					if (connection != null && !connection.connected && length >= 5 && (uint)ReadInt(packet, 1) == connection.token)
					{
						connection.connected = true;
						Enqueue(host, NetworkEventType.ConnectEvent, connection);
					}
					break;
				case Data:
					if (connection == null || !connection.connected || length < 4 || packet[1] >= connection.channels.Length)
						return;
					var channelId = packet[1];
					var channel = connection.channels[channelId];
					var seq = (ushort)(packet[2] << 8 | packet[3]);
					var data = new byte[length - 4];
					Buffer.BlockCopy(packet, 4, data, 0, data.Length);
					if (channel.qos == QosType.Unreliable)
					{
						Enqueue(host, NetworkEventType.DataEvent, connection, channelId, data);
						return;
					}
					SendPacket(host, connection, new byte[] { Ack, channelId, packet[2], packet[3] });
					var ahead = (short)(seq - channel.expected);
					if (ahead < 0)
						return;
					channel.early[seq] = data;
					while (channel.early.TryGetValue(channel.expected, out var next))
					{
						channel.early.Remove(channel.expected);
						channel.expected++;
						Enqueue(host, NetworkEventType.DataEvent, connection, channelId, next);
					}
					break;
				case Ack:
					if (connection == null || length < 4 || packet[1] >= connection.channels.Length)
						return;
					var acked = (ushort)(packet[2] << 8 | packet[3]);
					connection.channels[packet[1]].unacked.RemoveAll(p => p.seq == acked);
					break;
				case Bye:
					if (connection == null)
						return;
					host.connections.Remove(connection.id);
					Enqueue(host, NetworkEventType.DisconnectEvent, connection);
					break;
				case Broadcast:
					if (!host.listening || length < 13 || ReadInt(packet, 1) != host.key || ReadInt(packet, 5) != host.version || ReadInt(packet, 9) != host.subversion)
						return;
					host.broadcastMessage = new byte[length - 13];
					Buffer.BlockCopy(packet, 13, host.broadcastMessage, 0, host.broadcastMessage.Length);
					host.broadcastSender = from;
					host.events.Enqueue(new Event { type = NetworkEventType.BroadcastEvent });
					break;
			}
		}
	}
}
