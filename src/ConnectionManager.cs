/*
 * Runs a star-shaped peer session over Unity's low-level NetworkTransport, with one transport host
 * per manager and a fixed table of peer slots indexed by PeerId. Update drains transport events:
 * connects fill or identify slots, and data packets are parsed from a three-byte header (source
 * id, target id, message type id), then either relayed by the server or dispatched to a registered
 * handler. Every send goes through one shared payload stream that EncodeMessage fills before the
 * bytes are handled in-process or copied behind the header. The server broadcasts its slot table
 * as a PeerList message, from which clients learn their own id and open links to other peers.
 * Subclasses supply how addresses are read, compared, serialized and connected to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Contract shared by the manager variants; callers register message types, address messages by
/// PeerId rather than by transport connection, and must call Update for any event or message to be
/// received.
/// </summary>
public interface IConnectionManager
{
    PeerId LocalPeerId { get; }
	IEnumerable<PeerInfo> ValidPeersIncludingLocal { get; }
	IEnumerable<PeerInfo> ValidPeers { get; }
	PeerInfo GetPeer(PeerId peerId);

    Action LocalPeerIdRecieved { get; set; }
    Action<PeerId> PeerDisconnectedFromServer { get; set; }
    Action<DisconnectReason> DisconnectedFromServer { get; set; }
    Action<PeerId> ServerChanged { get; set; }
    Action<PeerId> PeerDisconnected { get; set; }

    bool ConnectionsLocked { get; set; }

    NetworkMessageType RegisterMessageType(string name, NetworkChannelType channelType, Action<PeerId, PeerId, BinaryReader> handleMessage);
    void Disconnect();
    void Update();

    void SendDisconnectMessage(PeerId target, DisconnectReason disconnectReason);

    MatchInfo GetRelayInfo();
    void ChangeServer(PeerId newServer);

    void SendMessage(NetworkMessageType messageType, PeerId targetPeerId, Action<BinaryWriter> messageSerializer = null);
    void SendMessageToAll(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null);
    void SendMessageToAllOthers(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null);
}

/// <summary>
/// TAddressInfo describes where a peer can be reached for one transport; the base class stores it
/// per slot and only touches it through the abstract hooks.
/// </summary>
public abstract class ConnectionManager<TAddressInfo>
    : IConnectionManager
{
    /// <summary>
    /// One slot of the table: the address learned from the transport or from a PeerList, and the
    /// transport connection id, which is -1 while no connection is open.
    /// </summary>
    protected class Peer
		: PeerInfo
    {
        public TAddressInfo addressInfo;
        public int connectionId = -1;
    }

    /// <summary>
    /// A connection kept open only until expirationTime, in Time.realtimeSinceStartup seconds,
    /// after which UpdateDecayingConnections closes it.
    /// </summary>
    private class DecayingConnection
    {
        public int connectionId;
        public float expirationTime;
    }

    private readonly ConnectionConfig connectionConfig;
    private readonly HostTopology hostTopology;
    private readonly int reliableChannelId;
    private readonly int unreliableChannelId;
    private const int BufferSize = 1500;
    private const int MaxPeerCount = 8;

    /// <summary>
    /// -1 means no transport host exists; PollNetwork stops and Disconnect skips RemoveHost in that
    /// state.
    /// </summary>
    protected int hostId = -1;
    /// <summary>
    /// Indexed by (int)PeerId; the PeerId.Server slot describes the current server, whether this
    /// machine or a remote one, and null marks a free slot.
    /// </summary>
    protected readonly Peer[] peers = new Peer[MaxPeerCount];
    /// <summary>
    /// Stays Invalid on a client until the first PeerList message assigns it.
    /// </summary>
    private PeerId localPeerId = PeerId.Invalid;

    /// <summary>
    /// Both buffers cap a packet at 1500 bytes, header included; ReceiveFromHost writes at most
    /// that many into recBuffer.
    /// </summary>
    private readonly byte[] recBuffer = new byte[BufferSize];
    private readonly byte[] sendBuffer = new byte[BufferSize];
    /// <summary>
    /// Holds the payload of the message being sent; the writer fills it and the reader lets
    /// SendMessageLocal hand the same bytes to a handler, so only one outgoing payload exists at a
    /// time.
    /// </summary>
    private readonly MemoryStream messagePayloadBuffer;
    private readonly BinaryWriter messagePayloadWriter;
    private readonly BinaryReader messagePayloadReader;

    private List<DecayingConnection> decayingConnections = new List<DecayingConnection>();

    // Messages
#pragma warning disable 414
    private readonly NetworkMessageType peerListMessage;
    private readonly NetworkMessageType disconnectMessage;
    private readonly NetworkMessageType pingMessage;
    private readonly NetworkMessageType pongMessage;
#pragma warning restore 414

    /// <summary>
    /// A type's messageId is its index in this list, so both ends must register the same types in
    /// the same order for ids to agree on the wire.
    /// </summary>
    private readonly List<NetworkMessageType> messageTypes = new List<NetworkMessageType>();
    /// <summary>
    /// One timestamp for the whole ping round, so every pong is measured from the latest ping sent
    /// to any peer.
    /// </summary>
    private float lastTimePingMessageSent;

    /// <summary>
    /// The four built-in types are registered first, taking ids 0 to 3, so any type registered
    /// later by a subclass or caller starts at 4.
    /// </summary>
    protected ConnectionManager()
    {
        connectionConfig = new ConnectionConfig();
        connectionConfig.SendDelay = 0;
        // DisconnectTimeout is in milliseconds; the same 20000 also sets how long rejected or
        // kicked connections stay open in the decaying list.
        connectionConfig.DisconnectTimeout = 20000;
        connectionConfig.NetworkDropThreshold = 90;

        // SendMessage maps NetworkChannelType onto these two channel ids, while packets relayed by
        // the server keep the channel they arrived on.
        reliableChannelId = connectionConfig.AddChannel(UnityEngine.Networking.QosType.ReliableSequenced);
        unreliableChannelId = connectionConfig.AddChannel(UnityEngine.Networking.QosType.Unreliable);

        // The transport accepts up to 10 connections; a connection that finds no free slot is
        // still accepted and then turned away in OnPeerConnectedOnServer.
        hostTopology = new HostTopology(connectionConfig, 10);

        peerListMessage = RegisterMessageType("PeerList", NetworkChannelType.ReliableSequenced, HandlePeerListMessage);
        disconnectMessage = RegisterMessageType("Disconnect", NetworkChannelType.ReliableSequenced, HandleDisconnectMessage);
        pingMessage = RegisterMessageType("Ping", NetworkChannelType.Unreliable, HandlePingMessage);
        pongMessage = RegisterMessageType("Pong", NetworkChannelType.Unreliable, HandlePongMessage);

        messagePayloadBuffer = new MemoryStream(BufferSize);
        messagePayloadWriter = new BinaryWriter(messagePayloadBuffer, Encoding.UTF8);
        messagePayloadReader = new BinaryReader(messagePayloadBuffer, Encoding.UTF8);
    }

    public PeerId LocalPeerId
    {
        get { return localPeerId; }
    }

    /// <summary>
    /// When true, the server turns away every new connection with reason LobbyFull.
    /// </summary>
    public bool ConnectionsLocked { get; set; }

    /// <summary>
    /// Null unless a relay-based subclass overrides it.
    /// </summary>
    public virtual MatchInfo GetRelayInfo()
    {
        return null;
    }

    //-----
    // Events
    public Action LocalPeerIdRecieved { get; set; }
    /// <summary>
    /// These delegates, like LocalPeerIdRecieved, are called without a null check, so each needs a
    /// subscriber before its event can occur.
    /// </summary>
    public Action<PeerId> PeerDisconnectedFromServer { get; set; }
    public Action<DisconnectReason> DisconnectedFromServer { get; set; }
    public Action<PeerId> ServerChanged { get; set; }
    public Action<PeerId> PeerDisconnected { get; set; }
    //-----

    public NetworkMessageType RegisterMessageType(string name, NetworkChannelType channelType, Action<PeerId, PeerId, BinaryReader> handleMessage)
    {
        // messageId is the current count, so the first type gets 0; the header carries it in a
        // single byte.
        var messageType = new NetworkMessageType {
            messageId = (byte)messageTypes.Count,
            name = name,
            channelType = channelType,
            handleMessage = handleMessage
        };
        messageTypes.Add(messageType);
        return messageType;
    }

    /// <summary>
    /// Closes every open or pending link, empties all slots including the server slot, then removes
    /// the host; afterwards Update polls nothing until InitNetwork runs again.
    /// </summary>
    public void Disconnect()
    {
        for (var i = PeerId.Server; (int)i < MaxPeerCount; i++)
        {
            DisconnectFromPeer(i);
			peers[(int)i] = null;
		}

		if (hostId != -1)
        {
            var result = NetworkTransport.RemoveHost(hostId);
            Debug.Log("RemoveHost, hostId: " + hostId + " " + result);
        }
            
        hostId = -1;
    }

    /// <summary>
    /// Only Connecting or Connected slots have a live transport link; Local and Disconnected
    /// entries are left alone. The entry stays in the table, marked Disconnected with connectionId
    /// -1.
    /// </summary>
    private void DisconnectFromPeer(PeerId peerId)
    {
        if (peers[(int)peerId] != null && (peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connecting || peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connected))
        {
            byte error;
            NetworkTransport.Disconnect(hostId, peers[(int)peerId].connectionId, out error);
            peers[(int)peerId].connectionId = -1;
            peers[(int)peerId].connectionState = PeerInfo.ConnectionState.Disconnected;
        }
    }

    /// <summary>
    /// Port 0 calls the AddHost overload without a port, as clients do; a server passes its fixed
    /// port.
    /// </summary>
    protected void InitNetwork(int port = 0)
    {
        hostId = port == 0 ? NetworkTransport.AddHost(hostTopology) : NetworkTransport.AddHost(hostTopology, port);
        Debug.Log("InitNetwork, hostId: " + hostId);
    }

    /// <summary>
    /// Hooks per transport: ConnectToPeer opens an outgoing link for a slot, GetAddressInfo reads a
    /// connection's address from the transport, Equals matches addresses for IdentifyPeer, and the
    /// Write/Read pair serialize addresses inside PeerList messages, so they must use the same
    /// format.
    /// </summary>
    protected abstract void ConnectToPeer(Peer peer);
    protected abstract TAddressInfo GetAddressInfo(int connectionId);
    protected abstract bool Equals(TAddressInfo addr1, TAddressInfo addr2);
    protected abstract void WriteAddressInfo(BinaryWriter writer, TAddressInfo addr);
    protected abstract TAddressInfo ReadAddressInfo(BinaryReader reader);

    // サーバとなるクライアントを作成します。
    protected void AddServerPeer()
    {
        // Marked Local with no connection, and the local id is known at once, so sends and
        // ValidPeers work without waiting for a PeerList.
        peers[(int)PeerId.Server] = new Peer { peerId = PeerId.Server, connectionState = PeerInfo.ConnectionState.Local };
        localPeerId = PeerId.Server;
    }

    // 外部から指定したアドレスでサーバを追加します。
    protected void AddServerPeer(TAddressInfo addressInfo)
    {
        // A client's record of the server before joining; no state is set here, and localPeerId
        // stays Invalid until the server's PeerList arrives.
        peers[(int)PeerId.Server] = new Peer { peerId = PeerId.Server, addressInfo = addressInfo };
    }

    /// <summary>
    /// Takes the first free slot from Peer1 upward; the server slot is never handed out, and null
    /// means the table is full.
    /// </summary>
    private Peer AllocateNewPeer()
    {
        for (var i = PeerId.Peer1; (int)i < MaxPeerCount; i++)
        {
            if (peers[(int)i] == null)
            {
                var newPeer = new Peer();
                peers[(int)i] = newPeer;
                newPeer.peerId = i;
                return newPeer;
            }
        }
        return null;
    }

    /// <summary>
    /// Linear search by address that skips the server slot; a client uses it to tie an incoming
    /// connection to a slot it learned from a PeerList.
    /// </summary>
    private Peer IdentifyPeer(TAddressInfo addressInfo)
    {
        for (var i = PeerId.Peer1; (int)i < MaxPeerCount; i++)
        {
            if (peers[(int)i] != null && Equals(peers[(int)i].addressInfo, addressInfo))
            {
                return peers[(int)i];
            }
        }
        return null;
    }

    /// <summary>
    /// Order per call: expired decaying connections are closed, all pending transport events are
    /// handled, then a ping round starts if more than 2 seconds have passed since the last.
    /// </summary>
    public virtual void Update()
    {
        UpdateDecayingConnections();
        PollNetwork();

        if (Time.realtimeSinceStartup > lastTimePingMessageSent + 2.0f)
        {
            SendPingMessageToAll();
        }
    }

    /// <summary>
    /// Loops until ReceiveFromHost reports Nothing, so every queued event is handled within one
    /// Update.
    /// </summary>
    private void PollNetwork()
    {
        while (true)
        {
            if (hostId == -1)
                break;

            int connectionId;
            int channelId;
            int dataSize;
            byte error;

            // イベント受信
            NetworkEventType networkEvent = NetworkTransport.ReceiveFromHost(hostId, out connectionId, out channelId, recBuffer, BufferSize, out dataSize, out error);
			if (networkEvent == NetworkEventType.Nothing)
				break;

			// Slots are matched by transport connection id; null means the connection is not yet
			// tied to any slot.
			var peer = peers.FirstOrDefault(p => p != null && p.connectionId == connectionId);
			switch (networkEvent)
			{
				// A known slot means this machine's own ConnectToPeer completed. An unknown one is
				// a new client on the server, or, on a client, a peer with a smaller id connecting
				// in after reading the same PeerList.
				case NetworkEventType.ConnectEvent:
					if (peer != null)
						peer.connectionState = PeerInfo.ConnectionState.Connected;
					else if (localPeerId == PeerId.Server)
						OnPeerConnectedOnServer(connectionId);
					else
						TryToIdentifyConnection(connectionId);
					break;
				// Disconnects on connections that never held a slot, such as rejected ones, are
				// ignored.
				case NetworkEventType.DisconnectEvent:
					if (peer != null)
					{
						peer.connectionId = -1;
						peer.connectionState = PeerInfo.ConnectionState.Disconnected;

						OnDisconnect(peer);
					}
					break;
				// On a client, data can come from a connection not yet matched, so it is
				// identified by address before the packet is accepted.
				case NetworkEventType.DataEvent:
					if (peer == null && localPeerId != PeerId.Server)
						peer = TryToIdentifyConnection(connectionId);

					// Packets from the server are accepted with any source id, since the server
					// relays other peers' messages; from any other peer the header's source byte
					// must equal that peer's id. Unidentified connections are dropped.
					if (peer != null && (peer.peerId == PeerId.Server || (PeerId)recBuffer[0] == peer.peerId))
						OnDataEvent(channelId, dataSize);
					break;
			}
		}
    }

	public PeerInfo GetPeer(PeerId peerId)
	{
		return peers[(int)peerId];
	}

	/// <summary>
	/// Example: with connections unlocked and Peer1 free, the connection takes Peer1 and the other
	/// peers receive the updated list. Otherwise the client gets a Disconnect message and the
	/// connection is closed later.
	/// </summary>
	private void OnPeerConnectedOnServer(int connectionId)
    {
        var newPeer = ConnectionsLocked ? null : AllocateNewPeer();
        if (newPeer != null)
        {
            newPeer.addressInfo = GetAddressInfo(connectionId);
            newPeer.connectionId = connectionId;
            newPeer.connectionState = PeerInfo.ConnectionState.Connected;

            SendPeerListMessageToAll();
        }
        else
        {
            // A full table with connections unlocked is reported as InvalidCode.
            var disconnectReason = ConnectionsLocked ? DisconnectReason.LobbyFull : DisconnectReason.InvalidCode;
            EncodeMessage((writer) =>
            {
                writer.Write((byte)disconnectReason);
            });
            // The rejected client has no peer id, so the header's target is Invalid; the payload
            // encoded just above is what gets copied behind it.
            SendMessage(disconnectMessage, connectionId, PeerId.Invalid);
            // Closing waits for the disconnect timeout, leaving the reliable Disconnect message
            // time to go out.
            AddDecayingConnection(connectionId);
        }
    }

    /// <summary>
    /// Returns null when the address matches no known slot, and the caller then ignores the event.
    /// </summary>
    private Peer TryToIdentifyConnection(int connectionId)
    {
        var newPeer = IdentifyPeer(GetAddressInfo(connectionId));
        if (newPeer == null)
            return null;

        newPeer.connectionId = connectionId;
        newPeer.connectionState = PeerInfo.ConnectionState.Connected;
        return newPeer;
    }

    /// <summary>
    /// On the server the slot is freed, the list rebroadcast and the departed peer reported. A
    /// client that lost the server reports ConnectionLost; one that lost a direct peer link only
    /// reports that peer and keeps its slot, so messages still reach it through the server.
    /// </summary>
    private void OnDisconnect(Peer peer)
    {
        if (localPeerId == PeerId.Server)
        {
            peers[(int)peer.peerId] = null;
            SendPeerListMessageToAll();
            PeerDisconnectedFromServer(peer.peerId);
        }
        else if (peer.peerId == PeerId.Server)
        {
            DisconnectedFromServer(DisconnectReason.ConnectionLost);
        }
        else
        {
            PeerDisconnected(peer.peerId);
        }
    }

    /// <summary>
    /// Reads the three header bytes first, leaving the reader at the payload for the handler;
    /// source ids outside the table are dropped.
    /// </summary>
    private void OnDataEvent(int channelId, int dataSize)
    {
        using (var recBufferStream = new MemoryStream(recBuffer, 0, dataSize))
        using (var recBufferReader = new BinaryReader(recBufferStream, Encoding.UTF8))
        {
            var sourcePeerId = (PeerId)recBufferReader.ReadByte();
            var targetPeerId = (PeerId)recBufferReader.ReadByte();
            var messageTypeId = recBufferReader.ReadByte();

            if ((int)sourcePeerId < 0 || (int)sourcePeerId >= MaxPeerCount)
                return;

            // The server relays packets meant for another peer byte for byte on the same channel
            // without handling them, and drops them if the target is outside the table or not
            // directly connected.
            if (localPeerId == PeerId.Server && targetPeerId != PeerId.Server)
            {
                // N:1
                if ((int)targetPeerId < 0 || (int)targetPeerId >= MaxPeerCount)
                    return;

                if(peers[(int)targetPeerId] == null || peers[(int)targetPeerId].connectionState != PeerInfo.ConnectionState.Connected)
                    return;

                var targetConnectionId = peers[(int)targetPeerId].connectionId;

                byte error;
                NetworkTransport.Send(hostId, targetConnectionId, channelId, recBuffer, dataSize, out error);
                return;
            }

            // Type ids beyond the registered list are dropped.
            if (messageTypeId >= messageTypes.Count)
                return;

            var messageType = messageTypes[messageTypeId];
            messageType.handleMessage(sourcePeerId, targetPeerId, recBufferReader);
        }
    }

    /// <summary>
    /// Empty until the local id is known. A slot is yielded if it is this machine, directly
    /// connected, or reachable because the server slot is connected; e.g. a client linked to the
    /// server but not to Peer3 still lists Peer3, and its messages go through the server.
    /// </summary>
    public IEnumerable<PeerInfo> ValidPeersIncludingLocal
    {
        get
        {
            if(localPeerId == PeerId.Invalid)
                yield break;

			for (var peerId = PeerId.Server; (int)peerId < MaxPeerCount; peerId++)
            {
                if (peers[(int)peerId] != null)
                {
                    if(peerId == localPeerId || peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connected || peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
                        yield return peers[(int)peerId];
                }
            }
        }
    }

    /// <summary>
    /// Same rule as ValidPeersIncludingLocal without this machine's own slot; every broadcast
    /// iterates this set.
    /// </summary>
    public IEnumerable<PeerInfo> ValidPeers
    {
        get
        {
            if(localPeerId == PeerId.Invalid)
                yield break;
            
			for (var peerId = PeerId.Server; (int)peerId < MaxPeerCount; peerId++)
            {
                if (peerId != localPeerId && peers[(int)peerId] != null)
                {
                    if(peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connected || peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
                        yield return peers[(int)peerId];
                }
            }
        }
    }

    /// <summary>
    /// Prefers the direct link and falls back to the server's connection, which the server relays
    /// on; -1 is logged here and makes the connection-id SendMessage overload drop the message.
    /// </summary>
    private int GetConnectionIdForPeerId(PeerId targetPeerId)
    {
        if (peers[(int)targetPeerId].connectionState == PeerInfo.ConnectionState.Connected)
            return peers[(int)targetPeerId].connectionId;
        
        if (peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
            return peers[(int)PeerId.Server].connectionId;

        Debug.LogError("Cannot send message to player: " + targetPeerId);
        return -1;
    }

    /// <summary>
    /// Encodes the payload, then runs the handler in-process when addressed to this machine, or
    /// sends over the chosen connection.
    /// </summary>
    public void SendMessage(NetworkMessageType messageType, PeerId targetPeerId, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);

        if (targetPeerId == localPeerId)
            SendMessageLocal(messageType);
        else
        {
            var connectionId = GetConnectionIdForPeerId(targetPeerId);
            SendMessage(messageType, connectionId, targetPeerId);
        }
    }

    /// <summary>
    /// The local handler runs before any copy goes out and all peers reuse the one encoded payload,
    /// so a handler called here must not send messages itself.
    /// </summary>
    public void SendMessageToAll(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);

        SendMessageLocal(messageType);

        foreach (var peer in ValidPeers)
        {
            var connectionId = GetConnectionIdForPeerId(peer.peerId);
            SendMessage(messageType, connectionId, peer.peerId);
        }
    }

    /// <summary>
    /// Like SendMessageToAll without the local dispatch; each recipient's own id goes into the
    /// header's target byte.
    /// </summary>
    public void SendMessageToAllOthers(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);

        foreach (var peer in ValidPeers)
        {
            var connectionId = GetConnectionIdForPeerId(peer.peerId);
            SendMessage(messageType, connectionId, peer.peerId);
        }
    }

    /// <summary>
    /// Truncating first leaves no bytes of the previous message behind; with no serializer the
    /// payload is empty and only the header is sent. The final seek lets SendMessageLocal's reader
    /// start at the payload.
    /// </summary>
    private void EncodeMessage(Action<BinaryWriter> messageSerializer)
    {
        messagePayloadBuffer.SetLength(0);

        if (messageSerializer != null)
            messageSerializer(messagePayloadWriter);
        
        messagePayloadWriter.Flush();
        messagePayloadWriter.Seek(0, SeekOrigin.Begin);
    }

    // 送信を介さずローカルにメッセージを処理させる
    private void SendMessageLocal(NetworkMessageType messageType)
    {
        // Looks the type up by id so the handler registered under that id runs, with this machine
        // as both source and target.
        var messageType2 = messageTypes[messageType.messageId];
        messageType2.handleMessage(localPeerId, localPeerId, messagePayloadReader);
        messagePayloadBuffer.Seek(0, SeekOrigin.Begin);
    }

    // バッファをセットして送信
    private void SendMessage(NetworkMessageType messageType, int connectionId, PeerId targetPeerId)
    {
        // Sends whatever EncodeMessage last wrote; a negative connectionId means no route, and the
        // message is dropped.
        if (connectionId < 0)
        {
            // 宛先Peerが不正
            return;
        }
        
        // メッセージバッファを構築
        sendBuffer[0] = (byte)localPeerId;
        // Bytes 0 to 2 form the header OnDataEvent parses; the source byte stays the original
        // sender's id even when the server relays the packet.
        sendBuffer[1] = (byte)targetPeerId;
        sendBuffer[2] = messageType.messageId;

        // ペイロードをセット
        var payloadSize = (int)messagePayloadBuffer.Length;
        // GetBuffer exposes the stream's backing array, so only the first Length bytes are copied;
        // a payload of n bytes gives a packet of n + 3, e.g. a one-byte disconnect reason makes 4.
        if (payloadSize > 0)
            Array.Copy(messagePayloadBuffer.GetBuffer(), 0, sendBuffer, 3, payloadSize);

        // チャンネルを切り替え
        var channelId = reliableChannelId;
        if (messageType.channelType == NetworkChannelType.Unreliable)
            channelId = unreliableChannelId;

        // 送信
        byte error;
        NetworkTransport.Send(hostId, connectionId, channelId, sendBuffer, payloadSize + 3, out error);
    }

    //-----
    // PeerList
    private void SendPeerListMessageToAll()
    {
        // Payload: for each slot from Peer1 upward, a presence flag followed, when set, by that
        // peer's address; the server slot is not written because receivers take the sender as
        // server.
        SendMessageToAllOthers(peerListMessage, (writer) =>
        {
			for (var peerId = PeerId.Peer1; (int)peerId < MaxPeerCount; peerId++)
            {
                if (peers[(int)peerId] != null)
                {
                    writer.Write(true);
                    WriteAddressInfo(writer, peers[(int)peerId].addressInfo);
                }
                else
                {
                    writer.Write(false);
                }
            }
        });
    }

    private void HandlePeerListMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        // 送信元がサーバIDでなければ、送信元を新しいサーバとする
        if (source != PeerId.Server)
            ChangeServer(source);

        // ID未確定ならターゲットIDがそのままローカルのIDになる
        if (localPeerId == PeerId.Invalid)
		{
			// Each list is addressed to the receiver's own slot, so the first one tells a new
			// client its id; e.g. a client placed in Peer1 receives target Peer1.
			localPeerId = target;
			LocalPeerIdRecieved.Invoke();
		}

		// Peer情報更新
		for (var peerId = PeerId.Peer1; (int)peerId < MaxPeerCount; peerId++)
        {
            // Reads must follow the writer's slot order exactly, since flags and addresses carry
            // no slot numbers.
            var exists = reader.ReadBoolean();
            if (exists)
            {
                if (peers[(int)peerId] == null)
                {
                    // The entry for this machine is marked Local; any other new entry starts
                    // Disconnected until a link is made.
                    peers[(int)peerId] = new Peer { peerId = peerId, connectionState = peerId == localPeerId ? PeerInfo.ConnectionState.Local : PeerInfo.ConnectionState.Disconnected };
                }
                peers[(int)peerId].addressInfo = ReadAddressInfo(reader);
            }
            else if (peers[(int)peerId] != null)
            {
                // A slot missing from the list means the peer left the server: it is reported, any
                // direct link is closed and the slot is freed.
                PeerDisconnectedFromServer(peerId);
                DisconnectFromPeer(peerId);
                peers[(int)peerId] = null;
            }
        }

        // Peer一覧の内、まだ未接続で自IDより大きい場合は接続要求
        foreach (var peer in ValidPeers)
        {
            // Only the side with the smaller id opens the link, so each pair connects once; the
            // larger-id side matches the incoming connection by address in
            // TryToIdentifyConnection.
            if (peer.peerId > localPeerId && peer.connectionState == PeerInfo.ConnectionState.Disconnected)
                ConnectToPeer((Peer)peer);
        }
    }
    //-----
    // Disconnect追加
    private void AddDecayingConnection(int connectionId)
    {
        // Expiry converts DisconnectTimeout from milliseconds to seconds: 20000 * 0.001 gives 20
        // seconds from now.
        decayingConnections.Add(new DecayingConnection { connectionId = connectionId, expirationTime = Time.realtimeSinceStartup + connectionConfig.DisconnectTimeout * 0.001f });
    }

    private void UpdateDecayingConnections()
    {
        // Closes and removes each entry whose time has passed; the rest wait for later calls.
        decayingConnections.RemoveAll(d =>
        {
            if (Time.realtimeSinceStartup > d.expirationTime)
            {
                byte error;
                NetworkTransport.Disconnect(hostId, d.connectionId, out error);
                return true;
            }
            return false;
        });
    }

    //-----
    // Disconnect
    public void SendDisconnectMessage(PeerId target, DisconnectReason disconnectReason)
    {
        // target must have a slot, since its connection id is read right after sending; the slot
        // is freed at once while the transport link lingers in the decaying list.
        SendMessage(disconnectMessage, target, (writer) =>
        {
            writer.Write((byte)disconnectReason);
        });
        AddDecayingConnection(peers[(int)target].connectionId);
        peers[(int)target] = null;

        // Only the server tells the remaining peers about the removal.
        if (localPeerId == PeerId.Server)
        {
            SendPeerListMessageToAll();
            PeerDisconnectedFromServer(target);
        }
    }

    /// <summary>
    /// Any Disconnect message ends the whole session locally: all links and the host are torn down
    /// before the reason is reported.
    /// </summary>
    private void HandleDisconnectMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        var disconnectReason = (DisconnectReason)reader.ReadByte();

        Disconnect();
        DisconnectedFromServer(disconnectReason);
    }
    //-----
    // ServerChange
    public void ChangeServer(PeerId newServer)
    {
        // Rejects the server slot itself and empty slots.
        if (newServer == PeerId.Server || peers[(int)newServer] == null)
        {
            Debug.LogError("ConnectionManager.ChangeServer: New server is invalid: " + newServer);
            return;
        }
            
        Debug.Log("ConnectionManager.ChangeServer: " + newServer);

        if (peers[(int)PeerId.Server] != null)
        {
            // Disconnect from old server
            DisconnectFromPeer(PeerId.Server);
            peers[(int)PeerId.Server] = null;
        }

        // Assign to server ID
        peers[(int)PeerId.Server] = peers[(int)newServer];
        // The moved entry keeps its address and connection but is renumbered as Server; e.g. when
        // Peer2 takes over, its entry moves to the Server slot and slot Peer2 empties.
        peers[(int)PeerId.Server].peerId = PeerId.Server;
        peers[(int)newServer] = null;

        // On the machine taking over, peers without a direct link are dropped, since they were
        // reachable only through the old server. The list is sent before localPeerId changes, so
        // its header still carries the old id as source, which makes each receiver call
        // ChangeServer with that id in HandlePeerListMessage.
        if (localPeerId == newServer)
        {
            // Disconnect and discard peers that were connected to old server but weren't connected to this computer
			for (var peerId = PeerId.Peer1; (int)peerId < MaxPeerCount; peerId++)
            {
                if (peers[(int)peerId] != null && peers[(int)peerId].connectionState != PeerInfo.ConnectionState.Connected)
                {
                    peers[(int)peerId] = null;
                    PeerDisconnectedFromServer(peerId);
                }
            }

            // Propagate changes to all
            SendPeerListMessageToAll();

            // Change my ID to server
            localPeerId = PeerId.Server;
        }

        // Reported with the new server's former id.
        ServerChanged(newServer);
    }

    //-----
    // Ping
    private void SendPingMessageToAll()
    {
        // The time is stored before sending, so pongs measure from this moment.
        lastTimePingMessageSent = Time.realtimeSinceStartup;
        SendMessageToAllOthers(pingMessage);
    }

    private void HandlePingMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        // Replies straight to the sender with an empty payload.
        SendMessage(pongMessage, source);
    }

    private void HandlePongMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (source < 0 || (int)source >= peers.Length || peers[(int)source] == null)
        {
            Debug.LogError("Received pong from invalid peer " + source);
            return;
        }
        
        // Round trip in milliseconds, e.g. a ping sent at 10.00 s and a pong handled at 10.25 s
        // give 250.
        peers[(int)source].pingTime = (int)((Time.realtimeSinceStartup - lastTimePingMessageSent) * 1000);
    }
}
