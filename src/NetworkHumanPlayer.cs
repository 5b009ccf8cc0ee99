/*
 * Holds per-peer network state for a human player: connection state, received packets keyed and
 * sorted by an int, the highest key received, and per-peer received-frame values.
 */
using System.Collections.Generic;
using UnityEngine;

internal class NetworkHumanPlayer
{
	internal PlayerId playerId;
	internal PeerId peerId;

	internal ConnectionState connectionState;
	internal bool readyToCountDown;
	internal bool hasInconsistency;

	internal SortedList<int,Packet> receivedPackets = new SortedList<int, Packet>();
	internal int maxReceivedFrameCount = -1;

	internal Dictionary<NetworkHumanPlayer, int> lastFramesRecievedByOthers = new Dictionary<NetworkHumanPlayer, int>();
	internal int confirmedLastFrame = int.MinValue;

	internal enum ConnectionState
	{
		Connected = 0,
		Disconnecting = 1,
		Disconnected = 2,
	}

	internal bool disconnected
	{
		get
		{
			return connectionState == ConnectionState.Disconnected;
		}
	}
}
