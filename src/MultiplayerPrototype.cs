using System;
using UnityEngine;

/// <summary>
/// Rules of multiplayer and skirmish games: the commanders and their shops, the delivery of bought
/// units by train or landing craft, capture-the-flag prestige and the AI's help requests.
/// Times are in seconds.
/// </summary>
public class MultiplayerPrototype : ScriptableObject
{
	/// <summary>
	/// One entry of a commander's shop: the unit, its crew, its price in prestige and the
	/// factory's cooldown after it.
	/// </summary>
	[Serializable]
	public class FactoryItem
	{
		public UnitPrototype prototype;
		public UnitPrototype[] crewPrototypes;
		public int price;
		public float cooldown;
	}

	[Serializable]
	public class AirSupportPrice
	{
		public AircraftType aircraftType;
		public int price;
	}

	[Serializable]
	public class CaptureTheFlag
	{
		public int basePrestige;
		public int maxPrestige;
		[Tooltip("Sec between two prestige payments of a captured factory")]
		public float prestigeTime = 1f;
		public int globalFlagMax = 1;
		public int globalUnitMax = 1;
		public float[] tierThresholds = new float[0];
	}

	[Serializable]
	public class SkirmishSupport
	{
		[Tooltip("Units with less fuel than this ratio ask for fuel")]
		public float fuelRefillRatio = 0.5f;
		[Tooltip("Ammo is refilled up to this ratio")]
		public float ammoRefillRatio = 1f;
	}

	[Serializable]
	public class HelpRequest
	{
		public int requiredMinorHelpInfantryCount;
		public float attackWaitTime;
		public float defendWaitTime;
		public float moveOutOfEngagementTime;
		[Tooltip("Part of the source group that must stay after sending help")]
		public float mainGroupRemainingUnitRatio;
	}

	private const string assetPath = "Assets/GameData/Units/MultiplayerPrototype.asset";

	private static MultiplayerPrototype loaded;

	public MultiplayerGeneral[] generals = new MultiplayerGeneral[0];

	public int secondsInStartTime;

	public TrainSetup trainSetup;

	public UnitPrototype heavyLandingCraft;

	public int maxUnitsByTrain;

	public float trainCooldownTime;

	public float boatCooldownTime;

	public float airSupportCooldownTime;

	public AirSupportPrice[] airSupportPrices = new AirSupportPrice[0];

	public CaptureTheFlag captureTheFlag = new CaptureTheFlag();

	public SkirmishSupport skirmishSupport = new SkirmishSupport();

	public HelpRequest helpRequest = new HelpRequest();

	/// <summary>
	/// The running game's asset, or outside a game the one in the game data bundle (null when the
	/// bundle is absent).
	/// </summary>
	public static MultiplayerPrototype instance
	{
		get
		{
			GameLogic gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
			if (gameLogic != null && gameLogic.multiplayerPrototype != null)
			{
				return gameLogic.multiplayerPrototype;
			}
			if (loaded == null)
			{
				loaded = AssetBundleManager.LoadAsset(AssetBundleManager.AssetBundleNames.GameData, assetPath) as MultiplayerPrototype;
			}
			return loaded;
		}
	}

	/// <summary>
	/// The prestige an air support of the type costs, or -1 when the shop does not sell it.
	/// </summary>
	internal int GetAirsupportPriceByAircraftType(AircraftType type)
	{
		foreach (AirSupportPrice entry in airSupportPrices)
		{
			if (entry.aircraftType == type)
			{
				return entry.price;
			}
		}
		return -1;
	}
}
