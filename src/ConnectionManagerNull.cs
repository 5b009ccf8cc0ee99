/*
 * Single-machine variant: the constructor makes this instance the server without creating a
 * transport host, so Update finds no events, broadcasts reach no one and messages addressed to the
 * local id run in-process. Every address hook throws NotSupportedException, since no connection is
 * ever made.
 */
using System.IO;
using UnityEngine.Networking;

public class AddressInfoNull
{
}

public class ConnectionManagerNull
    : ConnectionManager<AddressInfoNull>
{
    public ConnectionManagerNull()
    {
        AddServerPeer();
    }

    protected override void ConnectToPeer(Peer peer)
    {
        throw new System.NotSupportedException();
    }

    protected override AddressInfoNull GetAddressInfo(int connectionId)
    {
        throw new System.NotSupportedException();
    }

    protected override bool Equals(AddressInfoNull addr1, AddressInfoNull addr2)
    {
        throw new System.NotSupportedException();
    }

    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoNull addr)
    {
        throw new System.NotSupportedException();
    }

    protected override AddressInfoNull ReadAddressInfo(BinaryReader reader)
    {
        throw new System.NotSupportedException();
    }
}
