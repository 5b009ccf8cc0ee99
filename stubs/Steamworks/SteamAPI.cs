// Stand-in for the Steamworks API: the Steam client is not running on this machine. Calls answer as
// the API does without a client; stats and achievements live in memory for the run; call results
// and callbacks are queued and dispatched by RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamAPI
	{
		/// <summary>False: no Steam client runs here.</summary>
		public static bool IsRunning { get; private set; }

		private static readonly Queue<Action> pending = new Queue<Action>();
		private static ulong nextCall = 1;

		internal static SteamAPICall_t Post<T>(T result, bool ioFailure)
		{
			SteamAPICall_t handle = new SteamAPICall_t(nextCall++);
			pending.Enqueue(() => CallResult<T>.Dispatch(handle, result, ioFailure));
			return handle;
		}

		internal static void Broadcast<T>(T data)
		{
			pending.Enqueue(() => Callback<T>.Dispatch(data));
		}

		public static void RunCallbacks()
		{
			int count = pending.Count;
			for (int i = 0; i < count; i++)
				pending.Dequeue()();
		}
	}

	public struct SteamAPICall_t
	{
		public ulong m_SteamAPICall;
		public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
	}

	public struct AppId_t
	{
		public uint m_AppId;
		public AppId_t(uint value) { m_AppId = value; }
		public static explicit operator uint(AppId_t id) { return id.m_AppId; }
		public override string ToString() { return m_AppId.ToString(); }
	}

	public struct SteamLeaderboard_t
	{
		public ulong m_SteamLeaderboard;
	}

	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultNoConnection = 3,
		k_EResultInvalidParam = 8,
	}

	public enum ELeaderboardSortMethod
	{
		k_ELeaderboardSortMethodNone,
		k_ELeaderboardSortMethodAscending,
		k_ELeaderboardSortMethodDescending,
	}

	public enum ELeaderboardDisplayType
	{
		k_ELeaderboardDisplayTypeNone,
		k_ELeaderboardDisplayTypeNumeric,
		k_ELeaderboardDisplayTypeTimeSeconds,
		k_ELeaderboardDisplayTypeTimeMilliSeconds,
	}

	public enum ELeaderboardUploadScoreMethod
	{
		k_ELeaderboardUploadScoreMethodNone,
		k_ELeaderboardUploadScoreMethodKeepBest,
		k_ELeaderboardUploadScoreMethodForceUpdate,
	}

	public enum ELeaderboardDataRequest
	{
		k_ELeaderboardDataRequestGlobal,
		k_ELeaderboardDataRequestGlobalAroundUser,
		k_ELeaderboardDataRequestFriends,
		k_ELeaderboardDataRequestUsers,
	}

	public struct UserStatsReceived_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserStatsStored_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserAchievementStored_t
	{
		public ulong m_nGameID;
		public string m_rgchAchievementName;
		public uint m_nCurProgress;
		public uint m_nMaxProgress;
	}

	public struct LeaderboardFindResult_t
	{
		public SteamLeaderboard_t m_hSteamLeaderboard;
		public byte m_bLeaderboardFound;
	}

	public struct LeaderboardScoreUploaded_t
	{
		public byte m_bSuccess;
		public SteamLeaderboard_t m_hSteamLeaderboard;
		public int m_nScore;
		public byte m_bScoreChanged;
		public int m_nGlobalRankNew;
	}

	public struct PersonaStateChange_t
	{
	}

	public struct GameOverlayActivated_t
	{
		public byte m_bActive;
	}
}
