using System;
using UnityEngine;

/// <summary>
/// Global damage, supply, capture and suffering rules: the designers' asset that GameLogic holds.
/// Percent values are whole numbers (20 means 20%); times are in seconds.
/// </summary>
public class DamageSystemPrototype : ScriptableObject
{
	/// <summary>
	/// Chances of the secondary effects of one hit, as slice widths of a roll from 0 to 99.
	/// </summary>
	[Serializable]
	public class Strength
	{
		public int track;
		public int engine;
		public int crew;
		public int gun;
		public int minimumDamage;
		public int explosion;
	}

	[Serializable]
	public class Dir
	{
		public Strength front;
		public Strength right;
		public Strength left;
		public Strength back;
		public Strength top;
		public Strength bottom;
	}

	/// <summary>
	/// One table per damage strength: a hit that did no damage, a normal hit and a critical hit.
	/// </summary>
	[Serializable]
	public class SecondaryAttackTable
	{
		public Dir zero;
		public Dir normal;
		public Dir crit;
	}

	/// <summary>
	/// Summed percent reductions of the damage a soldier takes, by the cover he is in.
	/// </summary>
	[Serializable]
	public class DamageReducions
	{
		public int inHatch;
		public int behindSandbag;
		public int inTrench;
		public int inBuilding;
		public int inMgSeat;
		public int stored;
		public int lying;
		public int toughGuySkill;
	}

	[Serializable]
	public class FortifiedDamageMultiplier
	{
		public float frontArmor = 1f;
		public float sideArmor = 1f;
		public float backArmor = 1f;
		public float topArmor = 1f;
	}

	[Serializable]
	public class ExtraArmor
	{
		public int frontArmor;
		public int sideArmor;
		public int backArmor;
		public int topArmor;
	}

	[Serializable]
	public class FireProperties
	{
		public float fireAreaStartRadius = 1f;
		public float fireAreaEndRadius = 3f;
		public float fireAreaLifeTime = 10f;
		public int fireAreaDamage = 1;
		public float fireAreaDamageInterval = 1f;
		public float minTimeBetweenFireAreaCreations = 1f;
	}

	[Serializable]
	public class NavalParams
	{
		public float oceanBottom = -20f;
		public float collisionTransversalFactor = 1f;
		public float collisionLongitudalFactor = 1f;
		public float collisionImpactSqrThreshold = 1f;
		public float collisionBrakeThreshold = 1f;
	}

	/// <summary>
	/// The easy difficulty: damage to the player and to the enemy are scaled, and a hit takes at
	/// least minimumDamage of its damage before armor.
	/// </summary>
	[Serializable]
	public class EasyModeParams
	{
		public float playerDamageMultiplier = 1f;
		public float enemyDamageMultiplier = 1f;
		public float minimumDamage;
		public float resourceLoadingMultiplier = 1f;
		[Tooltip("% hp")]
		public int repairThreshold = 50;
		[Tooltip("% hp")]
		public int repairThresholdWithSkill = 50;
	}

	[Serializable]
	public class Addon4Resources
	{
		public WeaponPrototype fragGrenadePrototype;
		public ProjectilePrototype fragGrenadeProjectilePrototypeForSecondaryExplosion;
	}

	/// <summary>
	/// Custom keeps a prop's own hp and armor; every other class reads objectIntegrities at its
	/// value less one.
	/// </summary>
	public enum ObjectIntegrityClass
	{
		Custom
	}

	[Serializable]
	public class ObjectIntegrityInfo
	{
		public float hp;
		public int armor;
	}

	/// <summary>
	/// A multiplier of the damage that a projectile type fired by the given subtypes does to the
	/// given unit types.
	/// </summary>
	[Serializable]
	public class DamageMultiplier
	{
		public ProjectileType projectileType;
		[BitMask(typeof(Subtype))]
		public Subtype attackerSubtypes;
		[BitMask(typeof(UnitType))]
		public UnitType targetTypes;
		public float multiplier = 1f;
	}

	[Serializable]
	public class BanzaiCharge
	{
	}

	public enum UnitEffectorType
	{
	}

	public float warningSignalRange = 50f;
	public float warningSignalTime = 5f;
	public float attackedMinimapWarningRepeatTime = 10f;
	public float outOfCombatTime = 5f;
	public float shootingTime = 1f;
	public float regenTime = 1f;
	[Tooltip("%")]
	public float sufferLimit = 20f;
	public float sufferHPLoseTime = 1f;
	public float sufferSight = 10f;
	[Tooltip("%")]
	public float burstMinChance;
	[Tooltip("%")]
	public float burstMaxChance;
	public float critDamageMultiplier = 1f;
	public float deflectDamageMultiplier;
	public float minimumDamage;
	public float minimumDamageForSecondaryAttackMultiplier = 1f;
	[Tooltip("%")]
	public float minimumAreaDamage;
	[Tooltip("%")]
	public float improvedHEDamageIncrease;
	public int apcrArmorReduction;
	public float friendlyFireDamageMultiplier = 1f;
	public float friendlyProtectionDamage;
	public float hostileProtectionDamage;
	public float infantryLyingSizeModifier = 1f;
	public float heavyImpactThreshold;
	public float missShootCollisionLimit;
	public float missedDirectShootImpackExtraRange;
	public int missedBurstShootSections = 1;
	public int missedBurstShootSectionsForFragment = 1;
	public float maxRangeIncreaseOfWeaponTraining;
	public float scatterDecreaseOfWeaponTraining;
	public float tempDisableGunnersTime;
	public float heavyMGDeployedIdleTimeTreshold;
	public float fortifyTime = 1f;
	public FortifiedDamageMultiplier fortifiedDamageMultiplier = new FortifiedDamageMultiplier();
	public FortifiedDamageMultiplier fortifiedBunkerDamageMultiplier = new FortifiedDamageMultiplier();
	public ExtraArmor extraArmor = new ExtraArmor();
	public DamageReducions damageReductions = new DamageReducions();
	public DamageReducions fireDamageReductions = new DamageReducions();
	public FireProperties fireProperties = new FireProperties();
	public NavalParams navalParams = new NavalParams();
	public EasyModeParams easyModeParams = new EasyModeParams();
	public Addon4Resources addon4resources = new Addon4Resources();
	public DamageMultiplier[] damageMultipliers = new DamageMultiplier[0];
	public ObjectIntegrityInfo[] objectIntegrities = new ObjectIntegrityInfo[0];

	public SecondaryAttackTable secondaryAttackTableArmor;
	public SecondaryAttackTable secondaryAttackTableVehicles;
	public SecondaryAttackTable secondaryAttackTableTowedUnits;
	public SecondaryAttackTable secondaryAttackTableSoldiers;
	public SecondaryAttackTable secondaryAttackTableAircraft;

	[Header("Capture")]
	public float captureRange = 10f;
	public float captureSight = 10f;
	public float captureSpeed = 0.01f;

	[Header("Supply")]
	public float resupplyTime = 1f;
	public float resupplyAmount = 1f;
	public float fuelResupplyAmount = 1f;
	public float ammoTransferAmount = 1f;
	public float fuelTransferAmount = 1f;
	public float fuelConsumption;
	public float repairTime = 1f;
	public bool infantryExtraEquipmentResupplyAllowed;

	[Header("Prototypes")]
	public UnitPrototype deployableFoxholePrototype;
	public UnitPrototype smokePrototype;
	public UnitPrototype satchelChargePrototype;
	public UnitPrototype satchelChargePrototypeAttached;
	public UnitPrototype seaMinePrototype;
	public UnitPrototype minePrototype;
	public UnitPrototype tntPrototype;
	public UnitPrototype USDeployableHMGPrototype;
	public UnitPrototype JPDeployableHMGPrototype;
	public ProjectilePrototype tntProjectile;
	public ProjectilePrototype satchelChargeProjectile;
	public ProjectilePrototype firePower2Projectile;
	public GunnerInfo[] highPriorityInfantryGunners = new GunnerInfo[0];
	public GunnerInfo[] extraInfantryGunners = new GunnerInfo[0];
	public GunnerInfo[] extraArmorGunners = new GunnerInfo[0];
	public DriverInfo[] extraInfantryDrivers = new DriverInfo[0];

	/// <summary>
	/// The asset of the running game.
	/// </summary>
	public static DamageSystemPrototype instance
	{
		get
		{
			return MonoBehaviourSingleton<GameLogic>.instance.damageSystemPrototype;
		}
	}

	/// <summary>
	/// The product of the multipliers whose projectile type matches and whose masks hold the
	/// attacker's subtype and the target's type; 1 when none does.
	/// </summary>
	internal float GetDamageMultiplier(ProjectileType projectileType, Subtype attackerSubtype, UnitType targetType)
	{
		float result = 1f;
		foreach (DamageMultiplier entry in damageMultipliers)
		{
			if (entry.projectileType == projectileType && (entry.attackerSubtypes & attackerSubtype) != 0 && (entry.targetTypes & targetType) != 0)
			{
				result *= entry.multiplier;
			}
		}
		return result;
	}
}
