/*
 * Direct-address transport: a server listens on fixed port 3458, while a client opens a host on
 * any port, records the server's address with that port in the server slot and connects at once.
 * Peers are identified by the address and port the transport reports, and these travel in PeerList
 * messages as a string followed by an Int32.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;

public class AddressInfoLan
{
    public string address = string.Empty;
    public int port;
}

public class ConnectionManagerLan
    : ConnectionManager<AddressInfoLan>
{
    private const int ServerPort = 3458;

    public void StartServer()
    {
        InitNetwork(ServerPort);
        AddServerPeer();
    }

    public void StartClient(string serverAddress)
    {
        InitNetwork();

        // 外部からサーバアドレスを指定
        var addressInfo = new AddressInfoLan {address = serverAddress, port = ServerPort};
        AddServerPeer(addressInfo);
        ConnectToPeer(peers[(int)PeerId.Server]);
    }

    protected override void ConnectToPeer(Peer peer)
    {
        byte error;
        // The connection id is stored right away so the later ConnectEvent matches this slot in
        // PollNetwork; a transport error is only logged.
        var connectionId = NetworkTransport.Connect(hostId, peer.addressInfo.address, peer.addressInfo.port, 0, out error);
        Debug.Log($"Connect, peerId: {hostId}, connectionId: {connectionId}, address: {peer.addressInfo.address} port: {peer.addressInfo.port} error: {(NetworkError)error}");
        peer.connectionId = connectionId;
        peer.connectionState = PeerInfo.ConnectionState.Connecting;
    }

    protected override AddressInfoLan GetAddressInfo(int connectionId)
    {
        string address;
        int port;
        NetworkID network;
        byte dstNode;
        NodeID dstNodeId;
        NetworkTransport.GetConnectionInfo(hostId, connectionId, out address, out port, out network, out dstNodeId, out dstNode);
        return new AddressInfoLan {address = address, port = port};
    }

    protected override bool Equals(AddressInfoLan addr1, AddressInfoLan addr2)
    {
        // Both fields must match; the same address on another port counts as a different peer.
        return addr1.address == addr2.address && addr1.port == addr2.port;
    }

    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoLan addr)
    {
        writer.Write(addr.address);
        writer.Write(addr.port);
    }

    protected override AddressInfoLan ReadAddressInfo(BinaryReader reader)
    {
        return new AddressInfoLan
        {
            address = reader.ReadString(),
            port = reader.ReadInt32()
        };
    }
}
