// Stand-in for the Steamworks interfaces the game calls. No Steam client runs here: user data
// answers as without a signed-in user, stats and achievements live in memory for the run (stored
// and received callbacks report success), online
// leaderboard requests fail through their call results, and cloud storage holds no files.
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamUserStats
	{
		private static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
		private static readonly HashSet<string> achieved = new HashSet<string>();

		public static bool RequestCurrentStats()
		{
			SteamAPI.Broadcast(new UserStatsReceived_t { m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool GetStat(string pchName, out int pData)
		{
			return stats.TryGetValue(pchName, out pData);
		}

		public static bool SetStat(string pchName, int nData)
		{
			stats[pchName] = nData;
			return true;
		}

		/// <summary>
		/// Any name counts here: the answer is true and follows whatever SetAchievement stored,
		/// while Steam returns false for a name the app does not define.
		/// </summary>
		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = achieved.Contains(pchName);
			return true;
		}

		public static bool SetAchievement(string pchName)
		{
			achieved.Add(pchName);
			return true;
		}

		/// <summary>
		/// Always empty in this stub; Steam gives the achievement's name or description for the
		/// keys "name" and "desc".
		/// </summary>
		public static string GetAchievementDisplayAttribute(string pchName, string pchKey)
		{
			return "";
		}

		public static bool StoreStats()
		{
			SteamAPI.Broadcast(new UserStatsStored_t { m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool ResetAllStats(bool bAchievementsToo)
		{
			stats.Clear();
			if (bAchievementsToo)
				achieved.Clear();
			return true;
		}

		public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
		{
			return SteamAPI.Post(new LeaderboardFindResult_t(), true);
		}

		public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
		{
			return SteamAPI.Post(new LeaderboardFindResult_t(), true);
		}

		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
		{
			return SteamAPI.Post(new LeaderboardScoreUploaded_t { m_hSteamLeaderboard = hSteamLeaderboard, m_nScore = nScore }, true);
		}
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID()
		{
			return new AppId_t(0);
		}

		public static string GetIPCountry()
		{
			return "";
		}
	}

	public static class SteamFriends
	{
		public static string GetPersonaName()
		{
			return "";
		}
	}

	public static class SteamApps
	{
		public static string GetCurrentGameLanguage()
		{
			return "";
		}
	}

	public static class SteamRemoteStorage
	{
		public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
		{
			return false;
		}

		public static int GetFileCount()
		{
			return 0;
		}

		public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
		{
			pnFileSizeInBytes = 0;
			return "";
		}

		public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
		{
			return 0;
		}
	}
}
