/*
 * Reaches peers through a Unity relay server described by a MatchInfo. The server joins the relay
 * as network host; a client connects to relay slot 0 as the server, and later to other peers by
 * the slot ids shared in PeerList messages, each written as one Int32 taken from the connection's
 * node id. Update also measures round trips to the relay address with UnityEngine.Ping about every
 * 2 seconds and shares each result with all peers, itself included, under an extra message type.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public class AddressInfoRelay
{
    public int relaySlotId = -1;
}

public class ConnectionManagerRelay
    : ConnectionManager<AddressInfoRelay>
{
    private MatchInfo relayInfo;
    private Ping ping;
    /// <summary>
    /// Separate from the base class's ping timer; it paces only the relay Ping.
    /// </summary>
    private float lastTimePingMessageSent;

    private NetworkMessageType pingMessage;

    /// <summary>
    /// Registered after the base types, so this Ping takes the next free id and is distinct from
    /// the base's own Ping type.
    /// </summary>
    internal ConnectionManagerRelay()
    {
        pingMessage = RegisterMessageType("Ping", NetworkChannelType.Unreliable, HandlePingMessage);
    }

    public override MatchInfo GetRelayInfo()
    {
        return relayInfo;
    }

    public void StartServer(MatchInfo matchInfo)
    {
        relayInfo = matchInfo;
        InitNetwork();
        AddServerPeer();

        byte error;
        NetworkTransport.ConnectAsNetworkHost(hostId, matchInfo.address, matchInfo.port, matchInfo.networkId, Utility.GetSourceID(), matchInfo.nodeId, out error);
        Debug.Log($"ConnectAsNetworkHost, hostId: {hostId}, error: {(NetworkError)error}");
    }

    public void StartClient(MatchInfo matchInfo)
    {
        relayInfo = matchInfo;
        InitNetwork();

        // 外部からサーバアドレスを指定
        var addressInfo = new AddressInfoRelay { relaySlotId = 0 };
        AddServerPeer(addressInfo);
        ConnectToPeer(peers[(int)PeerId.Server]);
    }

    protected override void ConnectToPeer(Peer peer)
    {
        byte error;
        var connectionId = NetworkTransport.ConnectToNetworkPeer(hostId, relayInfo.address, relayInfo.port, 0, peer.addressInfo.relaySlotId, relayInfo.networkId, Utility.GetSourceID(), relayInfo.nodeId, out error);
        Debug.Log($"ConnectToNetworkPeer, hostId: {hostId}, connectionId: {connectionId}, relaySlotId: {peer.addressInfo.relaySlotId} error: {(NetworkError)error}");
        peer.connectionId = connectionId;
        peer.connectionState = PeerInfo.ConnectionState.Connecting;
    }

    protected override AddressInfoRelay GetAddressInfo(int connectionId)
    {
        string address;
        int port;
        NetworkID network;
        byte dstNode;
        NodeID dstNodeId;
        NetworkTransport.GetConnectionInfo(hostId, connectionId, out address, out port, out network, out dstNodeId, out dstNode);
        // The node id is stored as the slot id and compared in Equals when a client identifies an
        // incoming link.
        return new AddressInfoRelay {relaySlotId = (int)dstNodeId};
    }

    protected override bool Equals(AddressInfoRelay addr1, AddressInfoRelay addr2)
    {
        return addr1.relaySlotId == addr2.relaySlotId;
    }

    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoRelay addr)
    {
        writer.Write(addr.relaySlotId);
    }

    protected override AddressInfoRelay ReadAddressInfo(BinaryReader reader)
    {
        return new AddressInfoRelay
        {
            relaySlotId = reader.ReadInt32()
        };
    }

    public override void Update()
    {
        base.Update();
        UpdatePings();
    }
    private void UpdatePings()
    {
        if (LocalPeerId == PeerId.Invalid)
            return;

        // A finished measurement is broadcast before a new one may start; one still running after
        // 2 seconds is replaced.
        if (ping != null && ping.isDone)
        {
            SendMessageToAll(pingMessage, writer => writer.Write(ping.time));
            ping = null;
        }

        if (Time.realtimeSinceStartup > lastTimePingMessageSent + 2.0f)
        {
            ping = new Ping(relayInfo.address);
            lastTimePingMessageSent = Time.realtimeSinceStartup;
        }
    }


    private void HandlePingMessage(PeerId source, PeerId target, BinaryReader reader)
    {
		// source was range-checked in OnDataEvent, or is the local id for the in-process copy, so
		// the index is in range; a freed slot ignores the value.
		var peer = peers[(int)source];
		if (peer == null)
			return;

		var pingTime = reader.ReadInt32();
        peer.pingTime = pingTime;
    }
}
