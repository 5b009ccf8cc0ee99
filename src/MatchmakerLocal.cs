/*
 * Session data types: Match pairs a session name with its connection manager behind hide, destroy
 * and leave operations that subclasses implement, and MatchInfo carries relay and listing details,
 * converted implicitly from Unity's match types.
 */
using System;
using UnityEngine;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public abstract class Match
{
    public string sessionName;
	public IConnectionManager connectionManager;

	public abstract void Hide();
    public abstract void Destroy();
    public abstract void Leave();
}

public class MatchInfo
{
    public string address;
    public int port;
    public NetworkID networkId;
    public NodeID nodeId;
    public string name;
    public string publicClientAddress;
    public string privateClientAddress;
    public float expirationTime;
    public IMatchmakingManager origin;

    /// <summary>
    /// Copies only the relay endpoint and ids needed to connect; name and client addresses stay
    /// null.
    /// </summary>
    public static implicit operator MatchInfo(UnityEngine.Networking.Match.MatchInfo unityMatchInfo)
    {
        return new MatchInfo {
            address = unityMatchInfo.address,
            port = unityMatchInfo.port,
            networkId = unityMatchInfo.networkId,
            nodeId = unityMatchInfo.nodeId
        };
    }

    /// <summary>
    /// Listing entry built from the first directConnectInfos entry, so the snapshot needs at least
    /// one.
    /// </summary>
    public static implicit operator MatchInfo(UnityEngine.Networking.Match.MatchInfoSnapshot unityMatchInfoSnapshot)
    {
        return new MatchInfo {
            name = DecodeUnityRelayMatchName(unityMatchInfoSnapshot.name),
            networkId = unityMatchInfoSnapshot.networkId,
            publicClientAddress = unityMatchInfoSnapshot.directConnectInfos[0].publicAddress,
            privateClientAddress = unityMatchInfoSnapshot.directConnectInfos[0].privateAddress
        };
    }

    /// <summary>
    /// Undoes bracket escaping in relay match names, e.g. "a[_]b[[]c" becomes "a_b[c".
    /// </summary>
    private static string DecodeUnityRelayMatchName(string name)
    {
        name = name.Replace("[_]", "_");
        name = name.Replace("[%]", "%");
        name = name.Replace("[[]", "[");
        return name;
    }
}
