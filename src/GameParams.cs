/*
 * Holds the game's fixed tuning data as constants and static readonly tables, grouped into nested
 * structs: version strings, mission lists and slot limits, badge and skill values, per-terrain
 * movement, detection and damage tables for units, AI thresholds, command-button layouts, effect
 * lifetimes, and assorted input, pathfinding and physics values. Almost every value is set inline
 * or in one of the two static constructors and is only read by other code. The only members that
 * compute anything are IsBonusMission, the three EffectParams properties and GetLengthByUnitProto.
 * UnitParams copies its four private terrain dictionaries into arrays indexed by the terrain's
 * integer value, so each of those dictionaries must hold a key for every value from 0 to 33. Every
 * table is filled through Dictionary.Add, so a duplicated key makes type initialization throw.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The static constructor below runs once, before the first use of a static readonly field. The
/// const members are compile-time constants, so reading one of them does not run the constructor.
/// </summary>
public static class GameParams
{
	/// <summary>
	/// Built in the static constructor as "Build " followed by BuildInfo.buildNumber.
	/// </summary>
	public static readonly string versionText;

	/// <summary>
	/// finalVersionText is formatted from a literal 1.15f rather than from this constant, so
	/// editing this value alone leaves that string unchanged.
	/// </summary>
	public const float versionNumber = 1.15f;

	public static readonly string finalVersionText;

	/// <summary>
	/// Fifteen missions. skirmishMissions holds these plus MP05, MP43, MP44, MP21 and MP22.
	/// </summary>
	public static readonly Missions[] multiplayerMissions;

	public static readonly Missions[] skirmishMissions;

	/// <summary>
	/// Six ascending choices that start at 0; the same index layout is used by
	/// multiplayerTimeUntilCaptureZeppelin.
	/// </summary>
	public static readonly float[] multiplayerTimeUntilDefeat;

	public static readonly float[] multiplayerTimeUntilCaptureZeppelin;

	/// <summary>
	/// Keyed by mission. There are no entries for MP06, MP07, MP08 or MP09, although
	/// multiplayerMissions lists them, so an indexer lookup for those keys throws
	/// KeyNotFoundException. MP33 to MP37 have entries even though neither mission list contains
	/// them.
	/// </summary>
	public static readonly Dictionary<Missions, int> multiplayerSlotLimits;

	/// <summary>
	/// Holds every key and value of multiplayerSlotLimits, plus MP06 = 8, MP07 = 8, MP08 = 4 and
	/// MP09 = 6, so it covers every mission in multiplayerMissions.
	/// </summary>
	public static readonly Dictionary<Missions, int> classicMultiplayerSlotLimits;

	/// <summary>
	/// Only five missions have an entry, so a lookup for any other mission needs ContainsKey or
	/// TryGetValue to avoid KeyNotFoundException.
	/// </summary>
	public static readonly Dictionary<Missions, CampaignPack> missionAvailability;

	/// <summary>
	/// Three entries, searched linearly by IsBonusMission.
	/// </summary>
	public static readonly Missions[] bonusMissions;

	/// <summary>
	/// Assigns the readonly fields in source order; the version strings read BuildInfo.buildNumber,
	/// which must be available when this class is first touched.
	/// </summary>
	static GameParams()
	{
		versionText = "Build " + BuildInfo.buildNumber;
		// InvariantCulture keeps the decimal point a '.' in every locale, and "0.00" rounds the
		// float to two places. For example, 1.15f with build number 42 gives "v1.15.42".
		finalVersionText = string.Format(CultureInfo.InvariantCulture, "v{0:0.00}.{1}", new object[2] { 1.15f, BuildInfo.buildNumber });
		// Order is kept as written; MP23 and MP24 come after MP42 and before MP45.
		multiplayerMissions = new Missions[15]
		{
			Missions.MP01,
			Missions.MP02,
			Missions.MP03,
			Missions.MP04,
			Missions.MP06,
			Missions.MP07,
			Missions.MP08,
			Missions.MP09,
			Missions.MP31,
			Missions.MP32,
			Missions.MP41,
			Missions.MP42,
			Missions.MP23,
			Missions.MP24,
			Missions.MP45
		};
		// Twenty entries, grouped by number range: MP01–MP09, MP31–MP32, MP41–MP45, then
		// MP21–MP24.
		skirmishMissions = new Missions[20]
		{
			Missions.MP01,
			Missions.MP02,
			Missions.MP03,
			Missions.MP04,
			Missions.MP05,
			Missions.MP06,
			Missions.MP07,
			Missions.MP08,
			Missions.MP09,
			Missions.MP31,
			Missions.MP32,
			Missions.MP41,
			Missions.MP42,
			Missions.MP43,
			Missions.MP44,
			Missions.MP45,
			Missions.MP21,
			Missions.MP22,
			Missions.MP23,
			Missions.MP24
		};
		// Element 0 is 0; the other elements are 1, 3, 5, 10 and 20, so index order is value
		// order.
		multiplayerTimeUntilDefeat = new float[6] { 0f, 1f, 3f, 5f, 10f, 20f };
		// Same shape as multiplayerTimeUntilDefeat: six ascending values starting at 0 and ending
		// at 10.
		multiplayerTimeUntilCaptureZeppelin = new float[6] { 0f, 0.5f, 1f, 2f, 5f, 10f };
		// A single local is reused for both slot tables. Add throws ArgumentException on a
		// repeated mission, which would surface as a type initialization failure.
		Dictionary<Missions, int> dictionary = new Dictionary<Missions, int>();
		dictionary.Add(Missions.MP01, 6);
		dictionary.Add(Missions.MP02, 4);
		dictionary.Add(Missions.MP03, 4);
		dictionary.Add(Missions.MP04, 4);
		dictionary.Add(Missions.MP05, 4);
		dictionary.Add(Missions.MP31, 6);
		dictionary.Add(Missions.MP33, 4);
		dictionary.Add(Missions.MP34, 4);
		dictionary.Add(Missions.MP35, 4);
		dictionary.Add(Missions.MP36, 4);
		dictionary.Add(Missions.MP37, 4);
		dictionary.Add(Missions.MP41, 6);
		dictionary.Add(Missions.MP42, 6);
		dictionary.Add(Missions.MP43, 6);
		dictionary.Add(Missions.MP44, 4);
		dictionary.Add(Missions.MP45, 4);
		dictionary.Add(Missions.MP21, 4);
		dictionary.Add(Missions.MP22, 4);
		dictionary.Add(Missions.MP23, 4);
		dictionary.Add(Missions.MP24, 4);
		multiplayerSlotLimits = dictionary;
		// A fresh instance is created, so the two slot tables never share storage and changes to
		// one cannot show in the other.
		dictionary = new Dictionary<Missions, int>();
		dictionary.Add(Missions.MP01, 6);
		dictionary.Add(Missions.MP02, 4);
		dictionary.Add(Missions.MP03, 4);
		dictionary.Add(Missions.MP04, 4);
		dictionary.Add(Missions.MP05, 4);
		dictionary.Add(Missions.MP06, 8);
		dictionary.Add(Missions.MP07, 8);
		dictionary.Add(Missions.MP08, 4);
		dictionary.Add(Missions.MP09, 6);
		dictionary.Add(Missions.MP31, 6);
		dictionary.Add(Missions.MP33, 4);
		dictionary.Add(Missions.MP34, 4);
		dictionary.Add(Missions.MP35, 4);
		dictionary.Add(Missions.MP36, 4);
		dictionary.Add(Missions.MP37, 4);
		dictionary.Add(Missions.MP41, 6);
		dictionary.Add(Missions.MP42, 6);
		dictionary.Add(Missions.MP43, 6);
		dictionary.Add(Missions.MP44, 4);
		dictionary.Add(Missions.MP45, 4);
		dictionary.Add(Missions.MP21, 4);
		dictionary.Add(Missions.MP22, 4);
		dictionary.Add(Missions.MP23, 4);
		dictionary.Add(Missions.MP24, 4);
		classicMultiplayerSlotLimits = dictionary;
		// The five keys are exactly the missions that skirmishMissions has and multiplayerMissions
		// lacks. MP05 is mapped to CampaignPack.COUNT, while the others map to Addon4 or Addon2.
		missionAvailability = new Dictionary<Missions, CampaignPack>
		{
			{
				Missions.MP05,
				CampaignPack.COUNT
			},
			{
				Missions.MP43,
				CampaignPack.Addon4
			},
			{
				Missions.MP44,
				CampaignPack.Addon4
			},
			{
				Missions.MP21,
				CampaignPack.Addon2
			},
			{
				Missions.MP22,
				CampaignPack.Addon2
			}
		};
		// Fixed order with three entries; IsBonusMission only checks membership, so the order does
		// not affect it.
		bonusMissions = new Missions[3]
		{
			Missions.B01_Falais,
			Missions.B02_BEL,
			Missions.B03_DesertRaid
		};
	}

	/// <summary>
	/// Array.IndexOf compares with the enum's default equality and returns -1 when the value is
	/// absent, so the result is true only for the three missions in bonusMissions. The scan is
	/// linear, which costs little for three elements.
	/// </summary>
	public static bool IsBonusMission(Missions mission)
	{
		return System.Array.IndexOf(bonusMissions, mission) >= 0;
	}

	/// <summary>
	/// Holds static data only; no instance of this struct is used here.
	/// </summary>
	public struct MissionParams
	{
		/// <summary>
		/// Each base badge except DestoryAirplane, Wounded, Housing, Demolisher and AirSupport has
		/// an Extended partner with a larger number, for example SteelWall 3 against
		/// SteelWallExtended 12 and Headshot 1 against HeadshotExtended 10. A badge type missing
		/// from this table throws KeyNotFoundException on an indexer lookup.
		/// </summary>
		public static readonly Dictionary<BadgeType, int> badgeParams = new Dictionary<BadgeType, int>
		{
			{
				BadgeType.SteelWall,
				3
			},
			{
				BadgeType.SteelWallExtended,
				12
			},
			{
				BadgeType.KilledVehicleByInfantry,
				1
			},
			{
				BadgeType.KilledVehicleByInfantryExtended,
				5
			},
			{
				BadgeType.Backstab,
				1
			},
			{
				BadgeType.BackstabExtended,
				3
			},
			{
				BadgeType.CaptureEnemyUnit,
				1
			},
			{
				BadgeType.CaptureEnemyUnitExtended,
				10
			},
			{
				BadgeType.Headshot,
				1
			},
			{
				BadgeType.HeadshotExtended,
				10
			},
			{
				BadgeType.DestoryAirplane,
				1
			},
			{
				BadgeType.Wounded,
				3
			},
			{
				BadgeType.Housing,
				1
			},
			{
				BadgeType.Demolisher,
				1
			},
			{
				BadgeType.AirSupport,
				1
			}
		};

		/// <summary>
		/// Each skill maps to an object[] of boxed ints, and the arrays range from zero to three
		/// elements. Readers must unbox with (int) before converting, because casting a boxed int
		/// straight to float throws InvalidCastException. ATEquipments has an empty array, so
		/// reading any index of it throws IndexOutOfRangeException. The element meanings differ per
		/// skill and are not stated here.
		/// </summary>
		public static readonly Dictionary<SkillType, object[]> skillParams = new Dictionary<SkillType, object[]>
		{
			{
				SkillType.InfantryTraining,
				new object[1] { 20 }
			},
			{
				SkillType.ExtraMagazine,
				new object[1] { 20 }
			},
			{
				SkillType.Resistance,
				new object[1] { 10 }
			},
			{
				SkillType.ArmyTelemeter,
				new object[1] { 10 }
			},
			{
				SkillType.FastLoading,
				new object[1] { 50 }
			},
			{
				SkillType.FirePower,
				new object[1] { 20 }
			},
			{
				SkillType.APCRAmmo,
				new object[2] { 3, 50 }
			},
			{
				SkillType.ImprovedHEAmmo,
				new object[1] { 20 }
			},
			{
				SkillType.ATEquipments,
				new object[0]
			},
			{
				SkillType.HandGrenade,
				new object[1] { 2 }
			},
			{
				SkillType.Mine,
				new object[1] { 2 }
			},
			{
				SkillType.SmokeGrenadeTank,
				new object[3] { 3, 8, 10 }
			},
			{
				SkillType.SmokeGrenadeSoldier,
				new object[3] { 3, 25, 10 }
			},
			{
				SkillType.HandheldWeaponTraining,
				new object[2] { 45, 45 }
			},
			{
				SkillType.Sprint,
				new object[1] { 15 }
			},
			{
				SkillType.HighQualityFuel,
				new object[1] { 10 }
			},
			{
				SkillType.SandbagCover,
				new object[2] { 25, 25 }
			},
			{
				SkillType.SandbagBunker,
				new object[3] { 40, 40, 40 }
			},
			{
				SkillType.ExtraShield,
				new object[1] { 5 }
			},
			{
				SkillType.CamouflageOnVehicle,
				new object[2] { 22, 35 }
			},
			{
				SkillType.Periscope,
				new object[1] { 34 }
			},
			{
				SkillType.Repair,
				new object[1] { 50 }
			},
			{
				SkillType.UseHatch,
				new object[1] { 38 }
			},
			{
				SkillType.TravelOnVehicles,
				new object[1] { 4 }
			},
			{
				SkillType.ExtendedCamouflage,
				new object[2] { 22, 35 }
			},
			{
				SkillType.ToughGuy,
				new object[1] { 10 }
			},
			{
				SkillType.ExplosiveEquipmentsUpgrade,
				new object[3] { 2, 1, 1 }
			},
			{
				SkillType.PrecisionAttack,
				new object[1] { 50 }
			},
			{
				SkillType.Backpack,
				new object[1] { 1 }
			},
			{
				SkillType.ExtraShield2,
				new object[1] { 25 }
			},
			{
				SkillType.BattlefieldPillager,
				new object[1] { 20 }
			},
			{
				SkillType.FragGrenades,
				new object[1] { 2 }
			},
			{
				SkillType.FieldMedic,
				new object[1] { 50 }
			},
			{
				SkillType.Reinforce,
				new object[2] { 3, 50 }
			},
			{
				SkillType.ExplosiveEquipmentsUpgrade2,
				new object[3] { 2, 1, 1 }
			},
			{
				SkillType.ExplosiveUpgrade,
				new object[3] { 1, 1, 1 }
			},
			{
				SkillType.ExtraPayload,
				new object[1] { 25 }
			},
			{
				SkillType.RepairPacific,
				new object[2] { 50, 50 }
			},
			{
				SkillType.AdvancedCombustion,
				new object[1] { 50 }
			}
		};

		/// <summary>
		/// The three badge scores ascend: 0.005 &lt; 0.01 &lt; 0.03.
		/// </summary>
		public const float minBadgeScore = 0.005f;

		public const float mediumBadgeScore = 0.01f;

		public const float maxBadgeScore = 0.03f;

		public const float damageReceivedMultiplier = 1f;

		/// <summary>
		/// Together with minimumDamageForSteelWall, this holds the two SteelWall thresholds;
		/// SteelWall also appears in badgeParams with the value 3.
		/// </summary>
		public const float steelWallTimeOutTimer = 15f;

		public const float minimumDamageForSteelWall = 20f;

		/// <summary>
		/// Integer rather than float, unlike the score constants above.
		/// </summary>
		public const int maxBadgeCountMultiplier = 10;
	}

	/// <summary>
	/// Besides constants, this struct builds the index-addressed terrain arrays in its static
	/// constructor below.
	/// </summary>
	public struct UnitParams
	{
		/// <summary>
		/// LoadDistance is 3 and BrakeDistance is 1.5, so the brake distance is half the load
		/// distance.
		/// </summary>
		public const float LoadDistance = 3f;

		public const float BrakeDistance = 1.5f;

		public const float BrakeTime = 0.5f;

		/// <summary>
		/// The multipliers ReverseMultiplier (0.7) and DamagedMultiplier (0.5) are below 1, and
		/// RushMultiplier (1.6) is above 1.
		/// </summary>
		public const float ReverseMultiplier = 0.7f;

		public const float DamagedMultiplier = 0.5f;

		public const float RushMultiplier = 1.6f;

		public const float ProximityRange = 100f;

		/// <summary>
		/// 3.5 times ProximityRange; HearingRange equals ProximityRange at 100.
		/// </summary>
		public const float NavalProximityRange = 350f;

		public const float HearingRange = 100f;

		/// <summary>
		/// Paired with idleTimerMax, this gives a range of 10 to 15; the suffering pair below is
		/// narrower, at 4 to 5.
		/// </summary>
		public const float idleTimerMin = 10f;

		public const float idleTimerMax = 15f;

		public const float sufferingIdleTimerMin = 4f;

		public const float sufferingIdleTimerMax = 5f;

		public const float surrenderingTime = 1f;

		/// <summary>
		/// The fighting optimum pair bounds the range 0.1 to 0.9; approachMultiplierMin (0.35) lies
		/// below approachMultiplier (0.5).
		/// </summary>
		public const float fightingOptimumMultiplierMax = 0.9f;

		public const float fightingOptimumMultiplierMin = 0.1f;

		public const float approachMultiplierMin = 0.35f;

		public const float approachMultiplier = 0.5f;

		public const float supplyingOptimumMultiplierMax = 0.8f;

		public const float speedMultiplierFlee = 2f;

		/// <summary>
		/// All three crew-shortfall factors below are 0.8 or 1.1. Applied to a speed, 0.8 slows it;
		/// applied to a time, 1.1 lengthens it, for example 2 s × 1.1 = 2.2 s.
		/// </summary>
		public const float speedMultiplierWhenNotCompletelyCrewed = 0.8f;

		public const float turretSpeedMultiplierWhenNotCompletelyCrewed = 0.8f;

		public const float reshotTimeMultiplierWhenNotCompletelyCrewed = 1.1f;

		public const float turretSpeedMultiplierWhenIdle = 0.5f;

		/// <summary>
		/// The turret's idle angle limit pairs with a wait between turns that ranges from 5 to 10
		/// (the Min and Max fields below).
		/// </summary>
		public const float turretIdleAngleLimit = 20f;

		public const float turretIdleTimeBetweenTurnsMin = 5f;

		public const float turretIdleTimeBetweenTurnsMax = 10f;

		public static readonly Color debugHighlightColor = Color.magenta;

		/// <summary>
		/// RGBA components (1, 0.645, 0, 1): full red, partial green, no blue, fully opaque.
		/// </summary>
		public static readonly Color coopHighlightColor = new Color(1f, 0.645f, 0f, 1f);

		/// <summary>
		/// Private; other code reads it through speedMultipliersArray, which the static constructor
		/// fills by terrain index. Each row has five columns. Column 5 is 1 in every row. Column 4
		/// is 0.7 everywhere except Riverbed, OceanDeepWater, SailableDeepWater and
		/// SailableOceanDeepWater, where it is 1. Every one of the 34 terrain keys must stay
		/// present, or the static constructor throws.
		/// </summary>
		private static readonly Dictionary<SurfaceTypes.TerrainType, float[]> speedMultipliers = new Dictionary<SurfaceTypes.TerrainType, float[]>
		{
			{
				SurfaceTypes.TerrainType.Field,
				new float[5] { 1f, 1f, 1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.WheatField,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.LightVegetation,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.DenseVegetation,
				new float[5] { 0.75f, 1f, 1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.DirtRoad,
				new float[5] { 1f, 1.1f, 1.1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SolidRoad,
				new float[5] { 1f, 1.2f, 1.2f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Mud,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Snow,
				new float[5] { 0.5f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Ford,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Bridge,
				new float[5] { 1f, 1.2f, 1.2f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.DestroyedVegetation,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Riverbed,
				new float[5] { 0.5f, 0.5f, 0.5f, 1f, 1f }
			},
			{
				SurfaceTypes.TerrainType.LightRuin,
				new float[5] { 1f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.DenseRuin,
				new float[5] { 0.75f, 1f, 1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.RestrictingRuin,
				new float[5] { 0.75f, 1f, 1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyField,
				new float[5] { 1f, 1f, 1f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.ShallowMud,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Ice,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.MudWithLightVegetation,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyFord,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.Swamp,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SwampWithLightVegetation,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.FordWithLightVegetation,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.RoughTerrain,
				new float[5] { 1f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.DeepSand,
				new float[5] { 0.75f, 0.75f, 0.75f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.OceanFord,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.OceanDeepWater,
				new float[5] { 0.5f, 0.5f, 0.5f, 1f, 1f }
			},
			{
				SurfaceTypes.TerrainType.OceanInfantryOnlyFord,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SailableFord,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SailableDeepWater,
				new float[5] { 0.5f, 0.5f, 0.5f, 1f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SailableOceanFord,
				new float[5] { 0.5f, 0.5f, 0.5f, 0.7f, 1f }
			},
			{
				SurfaceTypes.TerrainType.SailableOceanDeepWater,
				new float[5] { 0.5f, 0.5f, 0.5f, 1f, 1f }
			}
		};

		/// <summary>
		/// A fraction, 0.5, alongside the trample and ice factors that follow.
		/// </summary>
		public const float stuckWheelPercentage = 0.5f;

		public const float trampleVerticalFactor = 2f;

		/// <summary>
		/// The ice values ascend: trample 1, unit trample 1.5, vehicle crack 1.5, armor crack 2.
		/// </summary>
		public const float iceTrampleFactor = 1f;

		public const float iceUnitTrampleFactor = 1.5f;

		public const float iceVehicleCrackFactor = 1.5f;

		public const float iceArmorCrackFactor = 2f;

		/// <summary>
		/// A 3×3 table read as [row, column]. Each row is non-increasing from left to right, every
		/// entry above the main diagonal is 0, and the last row is all 1.
		/// </summary>
		public static readonly float[,] towingSpeedMultipliers = new float[3, 3]
		{
			{ 0.35f, 0f, 0f },
			{ 0.75f, 0.5f, 0f },
			{ 1f, 1f, 1f }
		};

		/// <summary>
		/// Private; read through detectionRangesArray. Each entry is either -1 or a positive
		/// distance. Column 2 is -1 in every row and column 5 is 100 in every row. The 18 and 22
		/// values equal snowyProneInfantryDetectionRange and proneInfantryDetectionRange. A plain
		/// "distance &lt;= range" test is never true for -1, so callers must handle that value
		/// explicitly.
		/// </summary>
		private static readonly Dictionary<SurfaceTypes.TerrainType, float[]> detectionRanges = new Dictionary<SurfaceTypes.TerrainType, float[]>
		{
			{
				SurfaceTypes.TerrainType.Field,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.WheatField,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.LightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.DenseVegetation,
				new float[5] { 18f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.DirtRoad,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SolidRoad,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Mud,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Snow,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Ford,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Bridge,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.DestroyedVegetation,
				new float[5] { -1f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Riverbed,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.LightRuin,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.DenseRuin,
				new float[5] { 18f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.RestrictingRuin,
				new float[5] { 18f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyField,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.ShallowMud,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Ice,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.MudWithLightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyFord,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.Swamp,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SwampWithLightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.FordWithLightVegetation,
				new float[5] { 18f, -1f, 22f, 22f, 100f }
			},
			{
				SurfaceTypes.TerrainType.RoughTerrain,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.DeepSand,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.OceanFord,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.OceanDeepWater,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.OceanInfantryOnlyFord,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SailableFord,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SailableDeepWater,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SailableOceanFord,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			},
			{
				SurfaceTypes.TerrainType.SailableOceanDeepWater,
				new float[5] { -1f, -1f, -1f, -1f, 100f }
			}
		};

		/// <summary>
		/// Both vegetation densities hold the same value.
		/// </summary>
		internal const float denseVegetationDensity = 1.8181819f;

		internal const float lightVegetationDensity = 1.8181819f;

		/// <summary>
		/// Same value (18) as the first-column entries in detectionRanges;
		/// proneInfantryDetectionRange (22) likewise matches the third and fourth columns.
		/// </summary>
		internal const float snowyProneInfantryDetectionRange = 18f;

		internal const float proneInfantryDetectionRange = 22f;

		internal const float snowyVehicleDetectionRange = 35f;

		/// <summary>
		/// The cave detection range and spotting radius are both 10; the cave timer is 1.
		/// </summary>
		internal const float hiddenReserveCaveDetectionRange = 10f;

		internal const float hiddenReserveCaveSpottingRadius = 10f;

		internal const float hiddenReserveCaveTimer = 1f;

		/// <summary>
		/// Private; read through surfaceDamageReductionsArray. The values are 0, 10 or 20, with 20
		/// only on DenseVegetation and DenseRuin; every vegetation variant and WheatField has 10.
		/// </summary>
		private static readonly Dictionary<SurfaceTypes.TerrainType, int> surfaceDamageReductions = new Dictionary<SurfaceTypes.TerrainType, int>
		{
			{
				SurfaceTypes.TerrainType.Field,
				0
			},
			{
				SurfaceTypes.TerrainType.WheatField,
				10
			},
			{
				SurfaceTypes.TerrainType.LightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.DenseVegetation,
				20
			},
			{
				SurfaceTypes.TerrainType.DirtRoad,
				0
			},
			{
				SurfaceTypes.TerrainType.SolidRoad,
				0
			},
			{
				SurfaceTypes.TerrainType.Mud,
				0
			},
			{
				SurfaceTypes.TerrainType.Snow,
				0
			},
			{
				SurfaceTypes.TerrainType.Ford,
				0
			},
			{
				SurfaceTypes.TerrainType.Bridge,
				0
			},
			{
				SurfaceTypes.TerrainType.DestroyedVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.Riverbed,
				0
			},
			{
				SurfaceTypes.TerrainType.LightRuin,
				0
			},
			{
				SurfaceTypes.TerrainType.DenseRuin,
				20
			},
			{
				SurfaceTypes.TerrainType.RestrictingRuin,
				0
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyField,
				0
			},
			{
				SurfaceTypes.TerrainType.ShallowMud,
				0
			},
			{
				SurfaceTypes.TerrainType.Ice,
				0
			},
			{
				SurfaceTypes.TerrainType.MudWithLightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyFord,
				0
			},
			{
				SurfaceTypes.TerrainType.Swamp,
				0
			},
			{
				SurfaceTypes.TerrainType.SwampWithLightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.FordWithLightVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.RoughTerrain,
				0
			},
			{
				SurfaceTypes.TerrainType.DeepSand,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanFord,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanDeepWater,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanInfantryOnlyFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableDeepWater,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableOceanFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableOceanDeepWater,
				0
			}
		};

		/// <summary>
		/// Private; read through resistanceSurfaceDamageReductionsArray. The values are 0 or 10,
		/// with 10 only on DenseVegetation, DenseRuin and RestrictingRuin. RestrictingRuin is 10
		/// here but 0 in surfaceDamageReductions, so this table is not simply a reduced copy of
		/// that one.
		/// </summary>
		private static readonly Dictionary<SurfaceTypes.TerrainType, int> resistanceSurfaceDamageReductions = new Dictionary<SurfaceTypes.TerrainType, int>
		{
			{
				SurfaceTypes.TerrainType.Field,
				0
			},
			{
				SurfaceTypes.TerrainType.WheatField,
				0
			},
			{
				SurfaceTypes.TerrainType.LightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.DenseVegetation,
				10
			},
			{
				SurfaceTypes.TerrainType.DirtRoad,
				0
			},
			{
				SurfaceTypes.TerrainType.SolidRoad,
				0
			},
			{
				SurfaceTypes.TerrainType.Mud,
				0
			},
			{
				SurfaceTypes.TerrainType.Snow,
				0
			},
			{
				SurfaceTypes.TerrainType.Ford,
				0
			},
			{
				SurfaceTypes.TerrainType.Bridge,
				0
			},
			{
				SurfaceTypes.TerrainType.DestroyedVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.Riverbed,
				0
			},
			{
				SurfaceTypes.TerrainType.LightRuin,
				0
			},
			{
				SurfaceTypes.TerrainType.DenseRuin,
				10
			},
			{
				SurfaceTypes.TerrainType.RestrictingRuin,
				10
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyField,
				0
			},
			{
				SurfaceTypes.TerrainType.ShallowMud,
				0
			},
			{
				SurfaceTypes.TerrainType.Ice,
				0
			},
			{
				SurfaceTypes.TerrainType.MudWithLightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyFord,
				0
			},
			{
				SurfaceTypes.TerrainType.Swamp,
				0
			},
			{
				SurfaceTypes.TerrainType.SwampWithLightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.FordWithLightVegetation,
				0
			},
			{
				SurfaceTypes.TerrainType.RoughTerrain,
				0
			},
			{
				SurfaceTypes.TerrainType.DeepSand,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanFord,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanDeepWater,
				0
			},
			{
				SurfaceTypes.TerrainType.OceanInfantryOnlyFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableDeepWater,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableOceanFord,
				0
			},
			{
				SurfaceTypes.TerrainType.SailableOceanDeepWater,
				0
			}
		};

		/// <summary>
		/// vehicleCoverRange is 10 and hideTimeout is 5.
		/// </summary>
		public const float vehicleCoverRange = 10f;

		public const float hideTimeout = 5f;

		/// <summary>
		/// With a chance of 1, the walking-dead case is always chosen wherever this is compared
		/// against a random value in [0, 1). The time then falls between walkingDeadMinTime (0.5)
		/// and walkingDeadMaxTime (3).
		/// </summary>
		public const float walkingDeadChance = 1f;

		public const float walkingDeadMinTime = 0.5f;

		public const float walkingDeadMaxTime = 3f;

		public const float ramDistance = 5f;

		/// <summary>
		/// banzaiChargeDistance (2.5) is much smaller than banzaiChargeMaxRange (30).
		/// </summary>
		public const float banzaiChargeDistance = 2.5f;

		public const float banzaiChargeSpeedMultiplier = 1.3f;

		public const float banzaiChargeMaxRange = 30f;

		/// <summary>
		/// dieTurretOffChance is 0.5 and walkingDieTurretOffChance is 0; a chance of 0 never passes
		/// a "random &lt; chance" test.
		/// </summary>
		public const float dieTurretOffChance = 0.5f;

		public const float walkingDieTurretOffChance = 0f;

		/// <summary>
		/// The four destroy delays are ints, unlike the float timers above: 60, 5, 30 and 1.
		/// </summary>
		public const int DestroyUnitTime = 60;

		public const int DestroyUnitWithOwnerTime = 5;

		public const int DestroySurrendredUnitTime = 30;

		public const int DestroyEngineerUnitTime = 1;

		public const float FadeDuration = 0.5f;

		/// <summary>
		/// Filled by the static constructor so that element i belongs to the terrain whose integer
		/// value is i. Each element is the same float[] object stored in the private dictionary,
		/// not a copy, so writing into an element also changes the dictionary's row.
		/// </summary>
		public static readonly float[][] speedMultipliersArray;

		public static readonly float[][] detectionRangesArray;

		/// <summary>
		/// Copies of the int values; unlike the float arrays, these are separate from the
		/// dictionaries once filled.
		/// </summary>
		public static readonly int[] surfaceDamageReductionsArray;

		public static readonly int[] resistanceSurfaceDamageReductionsArray;

		/// <summary>
		/// The three indicators are static readonly rather than const, so they are set during type
		/// initialization; each is 0.1.
		/// </summary>
		public static readonly float lowFuelIndicator = 0.1f;

		public static readonly float lowAmmoIndicator = 0.1f;

		public static readonly float lowCargoIndicator = 0.1f;

		/// <summary>
		/// Turns the four terrain dictionaries into arrays so callers can index by (int)terrain
		/// instead of doing a hash lookup. The inline dictionary initializers run before this body,
		/// so the dictionaries are already filled when the loop reads them.
		/// </summary>
		static UnitParams()
		{
			// The count 34 matches the number of keys in each of the four dictionaries. Adding a
			// terrain type means adding it to all four dictionaries and raising this count.
			int num = 34;
			speedMultipliersArray = new float[num][];
			detectionRangesArray = new float[num][];
			surfaceDamageReductionsArray = new int[num];
			resistanceSurfaceDamageReductionsArray = new int[num];
			for (int i = 0; i < num; i++)
			{
				// The cast assumes the integers 0 to 33 are exactly the enum's underlying values.
				// If any of them is not a key, the indexer throws KeyNotFoundException, and
				// UnitParams fails with TypeInitializationException on first use.
				speedMultipliersArray[i] = speedMultipliers[(SurfaceTypes.TerrainType)i];
				detectionRangesArray[i] = detectionRanges[(SurfaceTypes.TerrainType)i];
				surfaceDamageReductionsArray[i] = surfaceDamageReductions[(SurfaceTypes.TerrainType)i];
				resistanceSurfaceDamageReductionsArray[i] = resistanceSurfaceDamageReductions[(SurfaceTypes.TerrainType)i];
			}
		}
	}

	/// <summary>
	/// Contains constants and two static readonly threshold arrays.
	/// </summary>
	public struct AIParams
	{
		public const float TargetMemory = 3f;

		/// <summary>
		/// updateFrequency and skirmishUpdateFrequency are both 2; skirmishInitialDelay is 6.
		/// </summary>
		public const float updateFrequency = 2f;

		public const float skirmishUpdateFrequency = 2f;

		public const float skirmishInitialDelay = 6f;

		/// <summary>
		/// The defense radius is 50, and both help radii are 200.
		/// </summary>
		public const float defaultDefenseRadius = 50f;

		public const float defaultHelpGivingRadius = 200f;

		public const float defaultHelpAskingRadius = 200f;

		public const int defaultMaxHelpToCall = 1;

		public const int defaultMaxParallelEngager = 4;

		/// <summary>
		/// The comparison factors are threatWeightInComparison 2, isInRangeFactorInComparison 1.2,
		/// nonShootableTargetMultiplier 0.5 and previousTargetMultiplier 1.1; the last two sit
		/// below and above 1.
		/// </summary>
		public const float threatWeightInComparison = 2f;

		public const float isInRangeFactorInComparison = 1.2f;

		/// <summary>
		/// The skirmish forget time (6) is shorter than the general one (16).
		/// </summary>
		public const float timeToForgetCommand = 16f;

		public const float timeToForgetCommandInSkirmish = 6f;

		/// <summary>
		/// damageMemoryTime (20) is longer than artilleryDamageMemoryTime (5).
		/// </summary>
		public const float damageMemoryTime = 20f;

		public const float damageReactionTime = 2f;

		public const float artilleryDamageMemoryTime = 5f;

		public const float nonShootableTargetMultiplier = 0.5f;

		public const float previousTargetMultiplier = 1.1f;

		/// <summary>
		/// The joining ranges are retreat 50, skirmish 20 and group 10; arrival uses 6 with a
		/// 10-second give-up.
		/// </summary>
		public const float retreatJoiningRange = 50f;

		public const float groupJoiningRange = 10f;

		public const float skirmishJoiningRange = 20f;

		public const float groupArrivalRange = 6f;

		public const float arrivalGiveUpTime = 10f;

		public const float supportCallingHPLossLimit = 1f;

		public const float supportCallingDamageLimit = 1f;

		public const int supportCallingOutOfAmmoCount = 1;

		public const int supportCallingOutOfFuelCount = 1;

		public const float airSupportCallDelay = 4f;

		public const int defenderGroupOptimalInfantryCount = 8;

		public const float minTimeBetweenDuplicateAirSupportCalls = 30f;

		public const float aircraftPowerCalculationScale = 0.1f;

		/// <summary>
		/// Ascending thresholds that end in PositiveInfinity, so any finite ratio is below the last
		/// element; a scan for the first entry greater than a ratio always stops inside the four
		/// elements. For example, a ratio of 1.5 first falls below the element at index 2 (value
		/// 2).
		/// </summary>
		public static readonly float[] couragePowerRatios = new float[4]
		{
			0.5f,
			1f,
			2f,
			float.PositiveInfinity
		};

		/// <summary>
		/// Same layout as couragePowerRatios with larger steps: 1, 2, 5, then infinity; a ratio of
		/// 3 first falls below index 2 (value 5).
		/// </summary>
		public static readonly float[] surrenderPowerRatios = new float[4]
		{
			1f,
			2f,
			5f,
			float.PositiveInfinity
		};

		public const float skirmishEventDefaultLifetime = 30f;

		public const float skirmishAirstrikeOrientationRandom = 60f;

		public const int findUsefulVehiclesMinCrewSize = 2;

		public const float maxDistanceFromGroupWhenCapturingStationaryVehicle = 50f;

		public const float supportGroupFollowOffset = 50f;

		public const float normalSupportArrivalRange = 10f;

		/// <summary>
		/// 2500 is 50 squared; compared against a squared distance such as Vector3.sqrMagnitude, it
		/// stands for 50 units without a square root.
		/// </summary>
		public const float skirmishAPCTowingReconsiderMinSqrDistance = 2500f;

		public const float skirmishAICoopRequestCooldown = 10f;

		/// <summary>
		/// Also 2500, the square of 50.
		/// </summary>
		public const float helpRequestProximityRangeSqr = 2500f;

		/// <summary>
		/// The four formation line offsets descend: 10, 5, 0, -10.
		/// </summary>
		public const float firstFormationLinePosOffset = 10f;

		public const float secondFormationLinePosOffset = 5f;

		public const float thirdFormationLinePosOffset = 0f;

		public const float fourthFormationLinePosOffset = -10f;

		/// <summary>
		/// The follow pair is 2500 (50 squared) for the maximum and 625 (25 squared) for the
		/// minimum, so the minimum stays below the maximum.
		/// </summary>
		public const float followGroupMaxSqrDistance = 2500f;

		public const float followGroupMinSqrDistance = 625f;

		public const float followGroupBehindCenterOffset = 4f;
	}

	/// <summary>
	/// Maps command buttons to slot indices for two layouts and fixes the order used for group
	/// selection.
	/// </summary>
	public struct UIParams
	{
		/// <summary>
		/// Several buttons share a slot, for example AttackButton and FocusTargetButton both use 4,
		/// and NONE maps to -1. The factory buttons reuse slots 0 to 14 on their own, and the
		/// support buttons use 15 to 19.
		/// </summary>
		public static readonly Dictionary<InGameUI.CommandButtonType, int> commandUIPositions = new Dictionary<InGameUI.CommandButtonType, int>
		{
			{
				InGameUI.CommandButtonType.NONE,
				-1
			},
			{
				InGameUI.CommandButtonType.StopButton,
				0
			},
			{
				InGameUI.CommandButtonType.MoveButton,
				1
			},
			{
				InGameUI.CommandButtonType.RotateButton,
				2
			},
			{
				InGameUI.CommandButtonType.AttackGroundButton,
				3
			},
			{
				InGameUI.CommandButtonType.AttackButton,
				4
			},
			{
				InGameUI.CommandButtonType.FocusTargetButton,
				4
			},
			{
				InGameUI.CommandButtonType.LayButton,
				5
			},
			{
				InGameUI.CommandButtonType.StandButton,
				5
			},
			{
				InGameUI.CommandButtonType.BackMoveButton,
				5
			},
			{
				InGameUI.CommandButtonType.UnloadAllButton,
				6
			},
			{
				InGameUI.CommandButtonType.UnloadPassengersButton,
				6
			},
			{
				InGameUI.CommandButtonType.LoadButton,
				6
			},
			{
				InGameUI.CommandButtonType.UnloadToPointButton,
				6
			},
			{
				InGameUI.CommandButtonType.FlakBarrageButton,
				6
			},
			{
				InGameUI.CommandButtonType.OpenHatchButton,
				7
			},
			{
				InGameUI.CommandButtonType.CloseHatchButton,
				7
			},
			{
				InGameUI.CommandButtonType.DetonateTNTButton,
				7
			},
			{
				InGameUI.CommandButtonType.SatchelChargeButton,
				7
			},
			{
				InGameUI.CommandButtonType.DisarmMineButton,
				7
			},
			{
				InGameUI.CommandButtonType.SeaMineButton,
				7
			},
			{
				InGameUI.CommandButtonType.DeployHeavyGunButton,
				8
			},
			{
				InGameUI.CommandButtonType.UndeployHeavyGunButton,
				8
			},
			{
				InGameUI.CommandButtonType.RequestRescueTowButton,
				8
			},
			{
				InGameUI.CommandButtonType.RAMButton,
				8
			},
			{
				InGameUI.CommandButtonType.LaunchTorpedoButton,
				8
			},
			{
				InGameUI.CommandButtonType.FortifiedButton,
				9
			},
			{
				InGameUI.CommandButtonType.DigInButton,
				9
			},
			{
				InGameUI.CommandButtonType.ScatterButton,
				9
			},
			{
				InGameUI.CommandButtonType.OffensiveButton,
				10
			},
			{
				InGameUI.CommandButtonType.DefensiveButton,
				10
			},
			{
				InGameUI.CommandButtonType.SmokeGrenadeTank,
				11
			},
			{
				InGameUI.CommandButtonType.SmokeGrenadeSoldier,
				11
			},
			{
				InGameUI.CommandButtonType.AmmoResupplyButton,
				11
			},
			{
				InGameUI.CommandButtonType.HealingButton,
				11
			},
			{
				InGameUI.CommandButtonType.MedicineHealButton,
				11
			},
			{
				InGameUI.CommandButtonType.RepairButton,
				11
			},
			{
				InGameUI.CommandButtonType.DeployFighterButton,
				11
			},
			{
				InGameUI.CommandButtonType.BanzaiChargeButton,
				12
			},
			{
				InGameUI.CommandButtonType.FuelResupplyButton,
				12
			},
			{
				InGameUI.CommandButtonType.BridgeDeployButton,
				12
			},
			{
				InGameUI.CommandButtonType.PanzerfaustButton,
				12
			},
			{
				InGameUI.CommandButtonType.GrenadeATButton,
				12
			},
			{
				InGameUI.CommandButtonType.LayTNTButton,
				12
			},
			{
				InGameUI.CommandButtonType.LayMineButton,
				12
			},
			{
				InGameUI.CommandButtonType.LayMine2Button,
				12
			},
			{
				InGameUI.CommandButtonType.DemolishButton,
				12
			},
			{
				InGameUI.CommandButtonType.RescueTowButton,
				12
			},
			{
				InGameUI.CommandButtonType.RequestTowButton,
				12
			},
			{
				InGameUI.CommandButtonType.TowButton,
				12
			},
			{
				InGameUI.CommandButtonType.DeployBomberButton,
				12
			},
			{
				InGameUI.CommandButtonType.AttackWithAPCRButton,
				13
			},
			{
				InGameUI.CommandButtonType.AttackWithImprovedHEButton,
				13
			},
			{
				InGameUI.CommandButtonType.AttackWithFirepower2Button,
				13
			},
			{
				InGameUI.CommandButtonType.GrenadeButton,
				13
			},
			{
				InGameUI.CommandButtonType.FragGrenadesButton,
				13
			},
			{
				InGameUI.CommandButtonType.ReinforceButton,
				13
			},
			{
				InGameUI.CommandButtonType.DeployTorpedoBomberButton,
				13
			},
			{
				InGameUI.CommandButtonType.MedkitButton,
				14
			},
			{
				InGameUI.CommandButtonType.RepairkitButton,
				14
			},
			{
				InGameUI.CommandButtonType.TransferSupplyButton,
				14
			},
			{
				InGameUI.CommandButtonType.EmergencySuppliesButton,
				14
			},
			{
				InGameUI.CommandButtonType.FactoryButton01,
				0
			},
			{
				InGameUI.CommandButtonType.FactoryButton02,
				1
			},
			{
				InGameUI.CommandButtonType.FactoryButton03,
				2
			},
			{
				InGameUI.CommandButtonType.FactoryButton04,
				3
			},
			{
				InGameUI.CommandButtonType.FactoryButton05,
				4
			},
			{
				InGameUI.CommandButtonType.FactoryButton06,
				5
			},
			{
				InGameUI.CommandButtonType.FactoryButton07,
				6
			},
			{
				InGameUI.CommandButtonType.FactoryButton08,
				7
			},
			{
				InGameUI.CommandButtonType.FactoryButton09,
				8
			},
			{
				InGameUI.CommandButtonType.FactoryButton10,
				9
			},
			{
				InGameUI.CommandButtonType.FactoryButton11,
				10
			},
			{
				InGameUI.CommandButtonType.FactoryButton12,
				11
			},
			{
				InGameUI.CommandButtonType.FactoryButton13,
				12
			},
			{
				InGameUI.CommandButtonType.FactoryCancelButton,
				13
			},
			{
				InGameUI.CommandButtonType.FactoryConfirmButton,
				14
			},
			{
				InGameUI.CommandButtonType.ArtilleryButton,
				15
			},
			{
				InGameUI.CommandButtonType.FighterButton,
				15
			},
			{
				InGameUI.CommandButtonType.ArtilleryBarrageButton,
				15
			},
			{
				InGameUI.CommandButtonType.TacBomberButton,
				16
			},
			{
				InGameUI.CommandButtonType.ReconButton,
				17
			},
			{
				InGameUI.CommandButtonType.HeavyBomberButton,
				18
			},
			{
				InGameUI.CommandButtonType.ParatrooperPlaneButton,
				19
			}
		};

		/// <summary>
		/// This layout has no entry for NONE, StopButton, MoveButton, RotateButton or AttackButton,
		/// so indexer lookups for those throw KeyNotFoundException. OffensiveButton,
		/// DefensiveButton, LayButton and StandButton take the odd slots 1, 3, 5 and 7, while most
		/// other command buttons use even slots. FactoryCancelButton and FactoryConfirmButton are
		/// 14 and 13 here, the reverse of commandUIPositions.
		/// </summary>
		public static readonly Dictionary<InGameUI.CommandButtonType, int> commandUIPS4Positions = new Dictionary<InGameUI.CommandButtonType, int>
		{
			{
				InGameUI.CommandButtonType.AttackGroundButton,
				0
			},
			{
				InGameUI.CommandButtonType.SeaMineButton,
				0
			},
			{
				InGameUI.CommandButtonType.BanzaiChargeButton,
				2
			},
			{
				InGameUI.CommandButtonType.PanzerfaustButton,
				2
			},
			{
				InGameUI.CommandButtonType.GrenadeATButton,
				2
			},
			{
				InGameUI.CommandButtonType.LayTNTButton,
				2
			},
			{
				InGameUI.CommandButtonType.LayMineButton,
				2
			},
			{
				InGameUI.CommandButtonType.LayMine2Button,
				2
			},
			{
				InGameUI.CommandButtonType.LaunchTorpedoButton,
				2
			},
			{
				InGameUI.CommandButtonType.DemolishButton,
				2
			},
			{
				InGameUI.CommandButtonType.RAMButton,
				2
			},
			{
				InGameUI.CommandButtonType.RescueTowButton,
				2
			},
			{
				InGameUI.CommandButtonType.RequestTowButton,
				2
			},
			{
				InGameUI.CommandButtonType.TowButton,
				2
			},
			{
				InGameUI.CommandButtonType.FuelResupplyButton,
				2
			},
			{
				InGameUI.CommandButtonType.SmokeGrenadeTank,
				4
			},
			{
				InGameUI.CommandButtonType.SmokeGrenadeSoldier,
				4
			},
			{
				InGameUI.CommandButtonType.AmmoResupplyButton,
				4
			},
			{
				InGameUI.CommandButtonType.HealingButton,
				4
			},
			{
				InGameUI.CommandButtonType.MedicineHealButton,
				4
			},
			{
				InGameUI.CommandButtonType.RepairButton,
				4
			},
			{
				InGameUI.CommandButtonType.DisarmMineButton,
				4
			},
			{
				InGameUI.CommandButtonType.BackMoveButton,
				4
			},
			{
				InGameUI.CommandButtonType.AttackWithAPCRButton,
				6
			},
			{
				InGameUI.CommandButtonType.AttackWithImprovedHEButton,
				6
			},
			{
				InGameUI.CommandButtonType.AttackWithFirepower2Button,
				6
			},
			{
				InGameUI.CommandButtonType.GrenadeButton,
				6
			},
			{
				InGameUI.CommandButtonType.FragGrenadesButton,
				6
			},
			{
				InGameUI.CommandButtonType.ReinforceButton,
				6
			},
			{
				InGameUI.CommandButtonType.DeployTorpedoBomberButton,
				6
			},
			{
				InGameUI.CommandButtonType.OpenHatchButton,
				8
			},
			{
				InGameUI.CommandButtonType.CloseHatchButton,
				8
			},
			{
				InGameUI.CommandButtonType.DeployHeavyGunButton,
				8
			},
			{
				InGameUI.CommandButtonType.UndeployHeavyGunButton,
				8
			},
			{
				InGameUI.CommandButtonType.UnloadToPointButton,
				8
			},
			{
				InGameUI.CommandButtonType.BridgeDeployButton,
				8
			},
			{
				InGameUI.CommandButtonType.DeployBomberButton,
				8
			},
			{
				InGameUI.CommandButtonType.FortifiedButton,
				10
			},
			{
				InGameUI.CommandButtonType.DigInButton,
				10
			},
			{
				InGameUI.CommandButtonType.ScatterButton,
				10
			},
			{
				InGameUI.CommandButtonType.DeployFighterButton,
				10
			},
			{
				InGameUI.CommandButtonType.UnloadPassengersButton,
				12
			},
			{
				InGameUI.CommandButtonType.UnloadAllButton,
				12
			},
			{
				InGameUI.CommandButtonType.LoadButton,
				12
			},
			{
				InGameUI.CommandButtonType.SatchelChargeButton,
				12
			},
			{
				InGameUI.CommandButtonType.FocusTargetButton,
				12
			},
			{
				InGameUI.CommandButtonType.MedkitButton,
				14
			},
			{
				InGameUI.CommandButtonType.RepairkitButton,
				14
			},
			{
				InGameUI.CommandButtonType.DetonateTNTButton,
				14
			},
			{
				InGameUI.CommandButtonType.TransferSupplyButton,
				14
			},
			{
				InGameUI.CommandButtonType.EmergencySuppliesButton,
				14
			},
			{
				InGameUI.CommandButtonType.RequestRescueTowButton,
				14
			},
			{
				InGameUI.CommandButtonType.FlakBarrageButton,
				14
			},
			{
				InGameUI.CommandButtonType.OffensiveButton,
				1
			},
			{
				InGameUI.CommandButtonType.DefensiveButton,
				3
			},
			{
				InGameUI.CommandButtonType.LayButton,
				5
			},
			{
				InGameUI.CommandButtonType.StandButton,
				7
			},
			{
				InGameUI.CommandButtonType.FactoryButton01,
				0
			},
			{
				InGameUI.CommandButtonType.FactoryButton02,
				1
			},
			{
				InGameUI.CommandButtonType.FactoryButton03,
				2
			},
			{
				InGameUI.CommandButtonType.FactoryButton04,
				3
			},
			{
				InGameUI.CommandButtonType.FactoryButton05,
				4
			},
			{
				InGameUI.CommandButtonType.FactoryButton06,
				5
			},
			{
				InGameUI.CommandButtonType.FactoryButton07,
				6
			},
			{
				InGameUI.CommandButtonType.FactoryButton08,
				7
			},
			{
				InGameUI.CommandButtonType.FactoryButton09,
				8
			},
			{
				InGameUI.CommandButtonType.FactoryButton10,
				9
			},
			{
				InGameUI.CommandButtonType.FactoryButton11,
				10
			},
			{
				InGameUI.CommandButtonType.FactoryButton12,
				11
			},
			{
				InGameUI.CommandButtonType.FactoryButton13,
				12
			},
			{
				InGameUI.CommandButtonType.FactoryCancelButton,
				14
			},
			{
				InGameUI.CommandButtonType.FactoryConfirmButton,
				13
			},
			{
				InGameUI.CommandButtonType.FighterButton,
				15
			},
			{
				InGameUI.CommandButtonType.ArtilleryButton,
				15
			},
			{
				InGameUI.CommandButtonType.ArtilleryBarrageButton,
				15
			},
			{
				InGameUI.CommandButtonType.TacBomberButton,
				16
			},
			{
				InGameUI.CommandButtonType.ReconButton,
				17
			},
			{
				InGameUI.CommandButtonType.HeavyBomberButton,
				18
			},
			{
				InGameUI.CommandButtonType.ParatrooperPlaneButton,
				19
			}
		};

		/// <summary>
		/// Timing and blink values for the UI. The low ammo, fuel and cargo blinks and the sink
		/// blink all use 0.5.
		/// </summary>
		public const float barSpeed = 0.06f;

		public const float ghostCommandLifetime = 0.5f;

		public const float repairKitBlinkFrequency = 2f;

		public const float lowAmmoBlinkFrequency = 0.5f;

		public const float lowFuelBlinkFrequency = 0.5f;

		public const float lowCargoBlinkFrequency = 0.5f;

		public const float sinkBlinkFrequency = 0.5f;

		/// <summary>
		/// The damaged feedback lasts 2.5, of which 2 is the fade.
		/// </summary>
		public const float damagedFeedbackDuration = 2.5f;

		public const float damagedFeedbackFadeDuration = 2f;

		public const float unitsRecievedBlinkFrequency = 1f;

		public const float unitsRecievedBlinkDuration = 3f;

		/// <summary>
		/// Thirty-two subtypes listed in a fixed order, with Subtype.None at index 0 and the tank
		/// subtypes next. A subtype that is not listed gets -1 from Array.IndexOf.
		/// </summary>
		public static readonly Subtype[] groupSelectionOrder = new Subtype[32]
		{
			Subtype.None,
			Subtype.HeavyTank,
			Subtype.MediumTank,
			Subtype.LightTank,
			Subtype.SPAntiTank,
			Subtype.Rifle,
			Subtype.SMG,
			Subtype.ATRifle,
			Subtype.Sniper,
			Subtype.TowedAntiTank,
			Subtype.TowedArtillery,
			Subtype.SPArtillery,
			Subtype.ReconCar,
			Subtype.MG,
			Subtype.Panzerschreck,
			Subtype.Medic,
			Subtype.Officer,
			Subtype.Mortar,
			Subtype.SPAA,
			Subtype.AA,
			Subtype.Transporter,
			Subtype.Repair,
			Subtype.Supply,
			Subtype.MedicalTruck,
			Subtype.Captureable,
			Subtype.TankCrew,
			Subtype.Pilot,
			Subtype.Paratrooper,
			Subtype.Engineer,
			Subtype.CivilCar,
			Subtype.Airplane,
			Subtype.SandbagInstallation
		};
	}

	/// <summary>
	/// Chooses effect lifetimes from the graphics effect-lifetime setting.
	/// </summary>
	public struct EffectParams
	{
		/// <summary>
		/// Three levels per effect, where index 0 is the shortest. Track marks and impact decals
		/// share 20, 60 and 120, and prop decals are half of those.
		/// </summary>
		private static readonly float[] trackMarkLifeTimes = new float[3] { 20f, 60f, 120f };

		private static readonly float[] impactDecalLifeTimes = new float[3] { 20f, 60f, 120f };

		private static readonly float[] propDecalLifeTimes = new float[3] { 10f, 30f, 60f };

		/// <summary>
		/// Indexed by GraphicsSettings.effectLifeTime each time it is read, so a settings change
		/// takes effect on the next read; a value outside 0 to 2 throws IndexOutOfRangeException.
		/// For example, a setting of 1 gives 60 here and 30 for propDecalLifeTime.
		/// </summary>
		public static float trackMarkLifeTime => trackMarkLifeTimes[GraphicsSettings.effectLifeTime];

		public static float impactDecalLifeTime => impactDecalLifeTimes[GraphicsSettings.effectLifeTime];

		public static float propDecalLifeTime => propDecalLifeTimes[GraphicsSettings.effectLifeTime];
	}

	/// <summary>
	/// Holds three private lengths and a lookup by unit prototype.
	/// </summary>
	public struct RescueTowingRodLength
	{
		private static readonly float heavyArmor = 2.5f;

		private static readonly float lightNormalArmor = 2f;

		private static readonly float vehicle = 2f;

		/// <summary>
		/// Armor whose subtype is HeavyTank gets 2.5, all other armor gets 2, and every non-armor
		/// type gets vehicle (2), so only the heavy tank case differs.
		/// </summary>
		public static float GetLengthByUnitProto(UnitPrototype proto)
		{
			// Each branch below overwrites this 0, so 0 is never returned.
			float result = 0f;
			if (proto.type == UnitType.Armor)
			{
				if (proto.subtype == Subtype.HeavyTank)
				{
					result = heavyArmor;
				}
				else
				{
					result = lightNormalArmor;
				}
			}
			else
			{
				result = vehicle;
			}
			return result;
		}
	}

	/// <summary>
	/// The compression values are minimalMaxRadius 17, maxRadiusFactor 0.3 and
	/// innerCompressionFactor 0.35.
	/// </summary>
	public struct Compression
	{
		public const float minimalMaxRadius = 17f;

		public const float maxRadiusFactor = 0.3f;

		public const float innerCompressionFactor = 0.35f;
	}

	/// <summary>
	/// modelScale and crewModelScale hold the same value.
	/// </summary>
	public struct InfantryParams
	{
		public const float modelScale = 0.78f;

		public const float crewModelScale = 0.78f;

		public const float returnMaxTime = 3f;

		/// <summary>
		/// The stance transition (1) is shorter than the weapon change (2.5).
		/// </summary>
		public const float stanceTransitionTime = 1f;

		public const float weaponChangeTime = 2.5f;

		public const float autoChangeStanceRange = 45f;

		public const float repairFinishingTime = 1f;

		public const float mineLayingDistanceWhenLying = 0.6f;

		public const float seatTeleportFactor = 10f;
	}

	/// <summary>
	/// The reverse thresholds ascend: base 15, aligned 30, auto angle 90, strict angle 120.
	/// </summary>
	public struct InputParams
	{
		public const float reverseBaseThreshold = 15f;

		public const float reverseAlignedThreshold = 30f;

		/// <summary>
		/// doubleClickTimeThreshold is the time window for a double click, at 0.3.
		/// </summary>
		public const float doubleClickTimeThreshold = 0.3f;

		public const float autoReverseAngleThreshold = 90f;

		public const float strictReverseAngleThreshold = 120f;

		public const float minimumSelectionDiameter = 2f;

		/// <summary>
		/// The selection circle values ascend: threshold 0.01, small minimum 0.4, small maximum
		/// 0.85, large maximum 2.
		/// </summary>
		public const float selectionCircleThreshold = 0.01f;

		public const float selectionCircleLargeMax = 2f;

		public const float selectionCircleSmallMax = 0.85f;

		public const float selectionCircleSmallMin = 0.4f;

		public const float artilleryStrikeOffsetFactor = 1f;
	}

	/// <summary>
	/// Holds ints for the shootability lifetime and the per-frame calculation budget, plus a float
	/// shooting height.
	/// </summary>
	public struct ObstructionParams
	{
		public const float shootingHeight = 1f;

		public const int shootabilityLifetime = 20;

		/// <summary>
		/// This per-frame count caps how many calculations are done in one frame, spreading larger
		/// batches over several frames.
		/// </summary>
		public const int numOfShootabilityCalculationsPerFrame = 6;
	}

	/// <summary>
	/// The path change values are minimum 2.5, maximum 20 and a fixed threshold of 5 that lies
	/// between them.
	/// </summary>
	public struct Pathfinding
	{
		public const float PathChangeThresholdMin = 2.5f;

		public const float PathChangeThresholdMax = 20f;

		public const float PathChangeRangeFactor = 0.005f;

		public const float PathChangeThreshold = 5f;

		public const float AlignmentChangeThreshold = 5f;

		public const float maxPathCleanupLength = 10f;
	}

	/// <summary>
	/// Ship mine laying uses a distance of 50, a height of 3, a timer of 3 and an int counter of 3.
	/// </summary>
	public struct ShipParams
	{
		public const float mineLayingDistance = 50f;

		public const float mineLayingHeight = 3f;

		public const float mineLayingTimer = 3f;

		public const int mineLayingCounter = 3;
	}

	/// <summary>
	/// The air-support weights range from 0.2 to 2.5, and hasInvincibleUnitModifier (0.4) is below
	/// 1.
	/// </summary>
	public struct UnitGroupAirSupportParams
	{
		public const float weightMin = 0.2f;

		public const float weightMax = 2.5f;

		public const float airRequestTimeMin = 10f;

		public const float hasInvincibleUnitModifier = 0.4f;
	}

	/// <summary>
	/// Vehicle recoil and impulse values. ramImpulse (6) is twice the shoot and impact impulses
	/// (3).
	/// </summary>
	public struct VehicleParams
	{
		public const float cannonOscillation = 1.5f;

		public const float cannonDamping = 1.5f;

		public const float cannonMaxRecoil = 1f;

		public const float shootImpulse = 3f;

		public const float impactImpulse = 3f;

		public const float ramImpulse = 6f;

		public const float timeToHeavyIceBreak = 5f;
	}
}
