// Stand-in for the Unity engine: the online matchmaker and relay of UnityEngine.Networking.Match. That
// service cannot be had from here, so every request answers, on the next frame through its callback,
// that it failed because no service is reachable.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking.Match
{
	public class MatchInfo
	{
		public string address;
		public int port;
		public NetworkID networkId = NetworkID.Invalid;
		public NodeID nodeId = NodeID.Invalid;
	}

	public class MatchInfoDirectConnectSnapshot
	{
		public string publicAddress;
		public string privateAddress;
	}

	public class MatchInfoSnapshot
	{
		public string name;
		public NetworkID networkId = NetworkID.Invalid;
		public List<MatchInfoDirectConnectSnapshot> directConnectInfos = new List<MatchInfoDirectConnectSnapshot>();
	}

	public class NetworkMatch : MonoBehaviour
	{
		public delegate void BasicResponseDelegate(bool success, string extendedInfo);
		public delegate void DataResponseDelegate<T>(bool success, string extendedInfo, T responseData);

		const string NoService = "no service reachable";

		public Uri baseUri;

		public Coroutine CreateMatch(string matchName, uint matchSize, bool matchAdvertise, string matchPassword, string publicClientAddress, string privateClientAddress, int eloScoreForMatch, int requestDomain, DataResponseDelegate<MatchInfo> callback)
		{
			return StartCoroutine(Fail(() => callback(false, NoService, null)));
		}

		public Coroutine JoinMatch(NetworkID netId, string matchPassword, string publicClientAddress, string privateClientAddress, int eloScoreForClient, int requestDomain, DataResponseDelegate<MatchInfo> callback)
		{
			return StartCoroutine(Fail(() => callback(false, NoService, null)));
		}

		// The list handed back is empty: no match can be found without the service.
		public Coroutine ListMatches(int startPageNumber, int resultPageSize, string matchNameFilter, bool filterOutPrivateMatchesFromResults, int eloScoreTarget, int requestDomain, DataResponseDelegate<List<MatchInfoSnapshot>> callback)
		{
			return StartCoroutine(Fail(() => callback(false, NoService, new List<MatchInfoSnapshot>())));
		}

		public Coroutine SetMatchAttributes(NetworkID networkId, bool isListed, int requestDomain, BasicResponseDelegate callback)
		{
			return StartCoroutine(Fail(() => callback(false, NoService)));
		}

		public Coroutine DestroyMatch(NetworkID netId, int requestDomain, BasicResponseDelegate callback)
		{
			return StartCoroutine(Fail(() => callback(false, NoService)));
		}

		static IEnumerator Fail(Action answer)
		{
			yield return null;
			answer();
		}
	}
}
