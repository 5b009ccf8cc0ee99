/*
 * Drives one weapon of a server-side unit through its firing cycle: counting down the pre-shot
 * delay, choosing a projectile, spending ammo, resolving hits and misses, and spawning projectiles
 * with scatter. ServerStart must run first because every other method reads the unit, gunner and
 * prototypes it stores. Each frame, ServerPreUpdate counts down the shared shot timer in
 * gunner.state, and then ServerUpdate checks readiness, runs the pre-shot countdown and calls
 * Shoot. Shoot calls ShootTime to set the next timer and reset per-burst state, then
 * ShootProjectile and CreateProjectile place each projectile. The range, alignment and elevation
 * helpers feed these readiness checks and turret aiming.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class ServerWeapon
{
	private enum DamageDir
	{
		Sideways = 0,
		Above = 1,
		Below = 2
	}

	/// <summary>
	/// Multiplier on gunnerInfo.operativeHeight in IsInOperativeHeight; with an operative height of
	/// 10 the unit may be up to 15 above the surface.
	/// </summary>
	private const float heightTolerance = 1.5f;

	internal ServerUnit unit;

	internal Gunner gunner;

	internal int weaponId;

	/// <summary>
	/// Index of the barrel used for the next projectile. ShootProjectile advances it modulo the
	/// model's muzzle count, and CreateProjectile reads it to pick the launch transform and scatter
	/// pattern.
	/// </summary>
	internal int muzzleCounter;

	internal float controlledRandom;

	internal float scatter;

	internal int scatterCounter;

	internal Vector3 targetLastPosition;

	internal GunnerProperties gunnerInfo;

	internal WeaponPrototype weaponInfo;

	/// <summary>
	/// Counts down from GetPreshotDelay to zero before each shot. ServerUpdate treats a value equal
	/// to the full delay as the first frame of a new countdown.
	/// </summary>
	protected float preShotTime;

	/// <summary>
	/// Set when a pre-shot countdown starts and cleared by Shoot, so the group-wide delayed-shot
	/// gate in ServerUpdate only blocks weapons that have not begun preparing.
	/// </summary>
	private bool hasPreShotBegun;

	/// <summary>
	/// Seconds left before ServerUpdate unlocks the unit after a lock taken at pre-shot start.
	/// </summary>
	private float lockCommandTime;

	/// <summary>
	/// Completed bursts since the last reload, compared with weaponInfo.reloadAfterShotNumber in
	/// ShootTime.
	/// </summary>
	private int shotCounter;

	private bool playPreShotSound = true;

	/// <summary>
	/// Number of shots in the current burst, which can differ from weaponInfo.burstCount when
	/// variable bursts are enabled. It is rerolled by ReinitBurst after every burst and reload.
	/// </summary>
	private int currentBurstCount;

	/// <summary>
	/// Shots already fired in the current burst. ShootTime increments it and resets it to zero when
	/// the burst completes.
	/// </summary>
	internal int burstCounter;

	private float burstDuration;

	internal Angle elevation;

	/// <summary>
	/// Last scatter offset and muzzle position, kept between projectiles so LowDevianceBarrels can
	/// drift from the previous shot instead of rolling a fresh offset for each barrel.
	/// </summary>
	private Vector3 prevScatterVec;

	private Vector3 prevWeaponPos;

	/// <summary>
	/// Stored in gunner.state rather than on this object, so the gunner and this weapon share one
	/// reload flag.
	/// </summary>
	private bool isReloading
	{
		get
		{
			return gunner.state.isReloading;
		}
		set
		{
			gunner.state.isReloading = value;
		}
	}

	internal Angle turretDir
	{
		get
		{
			return gunner.state.turretDir;
		}
		set
		{
			gunner.state.turretDir = value;
		}
	}

	/// <summary>
	/// Must run before any other member, since everything else dereferences unit, gunner,
	/// gunnerInfo and weaponInfo. Properties come from the nested prototype when one is set and
	/// from the GunnerInfo itself otherwise.
	/// </summary>
	internal virtual void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner)
	{
		this.unit = unit;
		gunnerInfo = (prototype.prototype ? prototype.prototype.properties : prototype.properties);
		weaponInfo = prototype.weapon;
		this.gunner = gunner;
		turretDir = Angle.FromDegrees(gunnerInfo.baseRotation);
		scatter = gunner.Scatter;
		ReinitBurst();
		controlledRandom = ServerRandom.Range(0f, 1f);
		// Uses the nominal burstCount rather than the rolled currentBurstCount. Example: 3 shots
		// at 0.2 s gives 0.6 s, the denominator for shotProgress in ServerPreUpdate.
		burstDuration = (float)weaponInfo.burstCount * weaponInfo.burstInterval;
		preShotTime = GetPreshotDelay();
		playPreShotSound = true;
	}

	/// <summary>
	/// Adds the unit's activation delay to the weapon's own pre-shot time. Example: 0.5 + 1.0 = 1.5
	/// s before the first shot of each burst.
	/// </summary>
	protected float GetPreshotDelay()
	{
		return weaponInfo.preShotTime + unit.state.activationDelay;
	}

	private void ReinitBurst()
	{
		// Only multi-shot weapons with variableBursts get a random length. Example: burstCount 4
		// with a difference of 1 calls Range(3, 6).
		if (weaponInfo.burstCount > 1 && weaponInfo.variableBursts)
		{
			currentBurstCount = ServerRandom.Range(weaponInfo.burstCount - weaponInfo.maxVariableBurstCountDifference, weaponInfo.burstCount + weaponInfo.maxVariableBurstCountDifference + 1);
		}
		else
		{
			currentBurstCount = weaponInfo.burstCount;
		}
	}

	/// <summary>
	/// Restarts the pre-shot countdown and re-arms the pre-shot sound without touching timers or
	/// burst progress.
	/// </summary>
	internal virtual void Reset()
	{
		preShotTime = GetPreshotDelay();
		hasPreShotBegun = false;
		playPreShotSound = true;
	}

	/// <summary>
	/// Forces a full reload. It abandons the current burst and shot count, sets the shared timer to
	/// the reload time, and rolls a new burst length.
	/// </summary>
	internal virtual void ResetToReload()
	{
		isReloading = true;
		gunner.state.nextShotTime = gunner.ReloadTime;
		shotCounter = 0;
		burstCounter = 0;
		gunner.state.isFiring = false;
		preShotTime = GetPreshotDelay();
		playPreShotSound = true;
		ReinitBurst();
	}

	/// <summary>
	/// Checks ammo for the gunner's current command, then stance and gun damage. Only the first
	/// matching special attack in the chain APCR, ImprovedHE, ImprovedFirePower2, Reinforce has its
	/// ammo checked. Any other command needs ammo of any kind.
	/// </summary>
	internal bool IsOperational()
	{
		bool isAPCRAttack = false;
		bool isImprovedHEAttack = false;
		bool isImprovedFirePower2Attack = false;
		bool isReinforceCommand = false;
		if (gunner.CurrentCommand != null)
		{
			isAPCRAttack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsAPCRAttack());
			isImprovedHEAttack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedHEAttack());
			isImprovedFirePower2Attack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack());
			isReinforceCommand = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsReinforceCommand());
		}
		if (isAPCRAttack)
		{
			if (GetAmmoCount(AmmoType.APCR) <= 0)
			{
				return false;
			}
		}
		else if (isImprovedHEAttack)
		{
			if (GetAmmoCount(AmmoType.ImprovedHE) <= 0)
			{
				return false;
			}
		}
		else if (isImprovedFirePower2Attack)
		{
			if (GetAmmoCount(AmmoType.ImprovedFirePower2) <= 0)
			{
				return false;
			}
		}
		else if (isReinforceCommand)
		{
			if (GetAmmoCount(AmmoType.Reinforce) <= 0)
			{
				return false;
			}
		}
		else if (GetAmmoCount() == 0)
		{
			return false;
		}
		if (unit.currentCommand != null && unit.currentCommand.IsStanceChanging())
		{
			return false;
		}
		// Gun damage disables only the weapon with weaponId 0; other weapons on the unit stay
		// operational.
		return !unit.state.gunDamaged || weaponId != 0;
	}

	internal bool IsReloading()
	{
		return isReloading;
	}

	/// <summary>
	/// Warship modules always report 1. Other weapons sum GetAmmoCount over every projectile entry
	/// in the prototype.
	/// </summary>
	internal int GetAmmoCount()
	{
		if (unit.IsWarshipModule())
		{
			return 1;
		}
		int total = 0;
		int projectileCount = weaponInfo.projectiles.Length;
		for (int i = 0; i < projectileCount; i++)
		{
			total += GetAmmoCount(weaponInfo.projectiles[i].ammo);
		}
		return total;
	}

	/// <summary>
	/// Checks run in a fixed order. Banzai charge weapons report 0 for non-human players until the
	/// charge is enabled. Self-supplying, deployer, demolisher and satchel types report 1. Bullets
	/// report 1 while supply ammo remains. Owner ammo on an operating module reads the owner unit's
	/// stock.
	/// </summary>
	internal int GetAmmoCount(AmmoType ammo)
	{
		if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && !unit.state.banzaiChargeEnabled && !MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
		{
			return 0;
		}
		if (weaponInfo.gunnerType == GunnerType.AmmoSelfSupply || weaponInfo.gunnerType == GunnerType.Deployer || weaponInfo.gunnerType == GunnerType.Demolisher || weaponInfo.gunnerType == GunnerType.SatchelCharge)
		{
			return 1;
		}
		if (ammo == AmmoType.Bullet && unit.state.resources.supply.ammo > 0f)
		{
			return 1;
		}
		if (AmmoHelper.IsOwnerAmmo(ammo) && unit.IsOperatingModule())
		{
			return unit.ownerUnit.state.resources.GetAmmoCount(ammo);
		}
		return unit.state.resources.GetAmmoCount(ammo);
	}

	/// <summary>
	/// Must run before ServerUpdate each frame: IsArmed reads the timer it decrements, and the
	/// reload flag is cleared here once the timer runs out.
	/// </summary>
	internal void ServerPreUpdate()
	{
		if (gunner.state.nextShotTime > 0f)
		{
			gunner.state.nextShotTime -= GameLogic.serverFrameTime;
			if (!gunner.state.isReloading && gunner.CurrentCommand.CommandType != 0 && gunner.state.nextShotTime != 0f)
			{
				// Fraction of the burst already elapsed. Example: burstCounter 1, interval 0.2,
				// nextShotTime 0.1 gives 0.2 + 0.2 − 0.1 = 0.3, divided by a burstDuration of 0.6
				// gives 0.5.
				gunner.state.shotProgress = (float)(burstCounter * weaponInfo.burstInterval) + weaponInfo.burstInterval - gunner.state.nextShotTime;
				gunner.state.shotProgress /= burstDuration;
			}
			if (isReloading)
			{
				gunner.state.shotProgress = 0f;
				// Falls from 1 toward 0 as the reload timer counts down. Example: 1.5 s left of a
				// 3 s reload gives 0.5.
				gunner.state.reloadProgress = gunner.state.nextShotTime / gunner.ReloadTime;
			}
			// Clamped to zero so IsArmed and the next ShootTime start from a clean value instead
			// of a negative overshoot.
			if (gunner.state.nextShotTime < 0f)
			{
				gunner.state.nextShotTime = 0f;
			}
		}
		if (isReloading && gunner.state.nextShotTime <= 0f)
		{
			isReloading = false;
			gunner.state.reloadProgress = 0f;
		}
	}

	internal bool IsArmed()
	{
		return gunner.state.nextShotTime <= 0f;
	}

	internal virtual void ServerUpdate()
	{
		// No weapon activity of any kind while the match countdown is running.
		if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
		{
			return;
		}
		// Gunners that should delay after shooting wait for the unit group's shared frame gate.
		// The gate is only checked before this weapon's own pre-shot countdown has started.
		if (!hasPreShotBegun && gunner.ShouldDelayAfterShoot() && unit.unitGroup != null && MonoBehaviourSingleton<GameLogic>.instance.frameCount < unit.unitGroup.nextPossibleDelayedShootFrameCount)
		{
			return;
		}
		if (lockCommandTime > 0f)
		{
			lockCommandTime -= GameLogic.serverFrameTime;
			if (lockCommandTime <= 0f)
			{
				unit.Unlock();
			}
		}
		bool isAPCRAttack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsAPCRAttack());
		bool isImprovedHEAttack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedHEAttack());
		bool isImprovedFirePower2Attack = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack());
		// The pre-shot countdown only advances while every condition holds. If one fails,
		// preShotTime keeps its current value rather than resetting.
		if (IsOperational() && IsArmed() && gunner.CurrentCommand.HasValidShootTarget() && IsReadyToShoot())
		{
			// A preShotTime still equal to the full delay marks the first frame of the countdown,
			// so these one-time start actions run once per shot cycle.
			if (Mathf.Abs(preShotTime - GetPreshotDelay()) < Mathf.Epsilon)
			{
				hasPreShotBegun = true;
				if (this is ServerHeavyGunDeployer)
				{
					unit.deployingInProgress = true;
					unit.SetToBusy(0f, preShotTime);
					((ServerHeavyGunDeployer)this).CurrentState = ServerHeavyGunDeployer.State.Deploying;
				}
				unit.AddEvent(new OnWeaponPrepareShootEvent());
				// Towed guns, mounted artillery and dug-in positions also notify each crew unit,
				// so the crew reacts to the coming shot as well as the gun.
				if (unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.TowedAntiTank || Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.MountedArtillery | AuxiliaryType.DiggedHole))
				{
					int i = 0;
					int count = unit.crewManager.units.Count;
					while (i < count)
					{
						ServerUnit serverUnit = unit.crewManager.units[i];
						if (serverUnit != null)
						{
							serverUnit.AddEvent(new OnWeaponPrepareShootEvent());
						}
						i++;
					}
				}
				if (gunnerInfo.lockCommandTime > 0f)
				{
					lockCommandTime = gunnerInfo.lockCommandTime;
					unit.Lock(weaponId);
				}
				if (gunner.ShouldDelayAfterShoot())
				{
					Player player = unit.GetPlayer();
					UnitGroup unitGroup = unit.unitGroup;
					if (unitGroup != null && player != null)
					{
						float delay = ((player.aiStrength != Player.AIStrength.Easy) ? SkillSystemPrototype.instance.equipmentUsageNormalPlayerDelay : SkillSystemPrototype.instance.equipmentUsageEasyPlayerDelay);
						// Pushes the group's gate forward by the delay converted to frames.
						// Example: 0.5 s at 30 server FPS blocks other delayed shooters for 15
						// frames.
						unitGroup.nextPossibleDelayedShootFrameCount = MonoBehaviourSingleton<GameLogic>.instance.frameCount + (int)(delay * GameLogic.serverFPS);
					}
				}
			}
			// Plays the pre-shot sound once, when the remaining countdown first falls within
			// playSoundInAdvaceAmount. The flag is re-armed by ShootTime, Reset and ResetToReload.
			if (playPreShotSound && weaponInfo.playSoundInAdvaceAmount > 0f && preShotTime <= weaponInfo.playSoundInAdvaceAmount)
			{
				ClientWeapon.WeaponSoundMode soundMode = ClientWeapon.WeaponSoundMode.PreShot;
				unit.AddEvent(new OnWeaponPreShootSoundEvent(weaponId, soundMode));
				playPreShotSound = false;
			}
			// Returning here keeps the shot from firing until the countdown is spent. The frame on
			// which preShotTime reaches zero or below proceeds to projectile selection on the next
			// update.
			if (preShotTime > 0f)
			{
				preShotTime -= GameLogic.serverFrameTime;
				return;
			}
			// Special attacks fix the projectile type and ammo. Naval deploys map to fixed slots,
			// point attacks take the widest blast, and unit targets take the best match. Manual
			// fire uses slot 0, and any other case leaves −1 so no shot is fired.
			int projectileIdx = -1;
			if (isAPCRAttack)
			{
				projectileIdx = GetProjectileIdx(ProjectileType.AP, AmmoType.APCR);
			}
			else if (isImprovedHEAttack)
			{
				projectileIdx = GetProjectileIdx(ProjectileType.HE, AmmoType.ImprovedHE);
			}
			else if (isImprovedFirePower2Attack)
			{
				projectileIdx = GetProjectileIdx(ProjectileType.HE, AmmoType.ImprovedFirePower2);
			}
			else if (gunner.CurrentCommand.CommandType == UnitCommandType.DeployFighter || gunner.CurrentCommand.CommandType == UnitCommandType.DeployBomber || gunner.CurrentCommand.CommandType == UnitCommandType.DeployTorpedoBomber)
			{
				projectileIdx = GetNavalProjectile(gunner.CurrentCommand.CommandType);
			}
			else if (gunner.CurrentCommand.IsAttackingPoint())
			{
				projectileIdx = GetBestAreaProjectileIdx();
			}
			else if (gunner.CurrentCommand.TargetUnit != null)
			{
				projectileIdx = GetBestProjectileIdx(gunner.CurrentCommand.TargetUnit.prototype.type);
			}
			else if (gunner.CurrentCommand.IsManual())
			{
				projectileIdx = 0;
			}
			if (projectileIdx > -1)
			{
				Shoot(projectileIdx);
			}
		}
	}

	/// <summary>
	/// Fixed slot mapping: fighter 0, bomber 1, torpedo bomber 2. Any other command logs an error
	/// and returns −1.
	/// </summary>
	private int GetNavalProjectile(UnitCommandType commandType)
	{
		switch (commandType)
		{
		case UnitCommandType.DeployFighter:
			return 0;
		case UnitCommandType.DeployBomber:
			return 1;
		case UnitCommandType.DeployTorpedoBomber:
			return 2;
		default:
			Debug.LogError("No proper Naval Deploy command supplied");
			return -1;
		}
	}

	/// <summary>
	/// Per-shot sound weapons always use Normal. Otherwise only the first shot of a burst gets a
	/// sound: Normal for a nominal-length burst, Short for a shorter rolled burst, Long for a
	/// longer one. All later shots return None.
	/// </summary>
	internal ClientWeapon.WeaponSoundMode GetSoundMode()
	{
		ClientWeapon.WeaponSoundMode result = ClientWeapon.WeaponSoundMode.None;
		if (weaponInfo.playSoundAtEachShot)
		{
			result = ClientWeapon.WeaponSoundMode.Normal;
		}
		else if (burstCounter == 0)
		{
			if (currentBurstCount == weaponInfo.burstCount)
			{
				result = ClientWeapon.WeaponSoundMode.Normal;
			}
			else if (currentBurstCount < weaponInfo.burstCount)
			{
				result = ClientWeapon.WeaponSoundMode.Short;
			}
			else
			{
				result = ClientWeapon.WeaponSoundMode.Long;
			}
		}
		return result;
	}

	/// <summary>
	/// Compares squared planar distance with squared scatter, so no square root is taken. The
	/// boundary itself counts as outside.
	/// </summary>
	public bool IsInScatterRange(Vector3 pos, Vector3 targetPos)
	{
		float sqrScatter = Utils.Sqr(gunner.Scatter);
		float sqrMagnitude = ((Vec2)pos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < sqrScatter;
	}

	/// <summary>
	/// Picks a bystander near the target to receive a missed shot. Candidates are proximity units
	/// other than the target within scatter range of it. The roll succeeds with probability
	/// candidateSections × (100 / sections), and a successful roll picks a candidate weighted by
	/// prototype size.
	/// </summary>
	private ServerUnit GetRandomTargetForMissShoot(ServerUnit targetUnit, int fragment)
	{
		ServerUnit result = null;
		List<ServerUnit> candidates = new List<ServerUnit>();
		float totalSize = 0f;
		int i = 0;
		int count = unit.proximity.proximityUnits.Count;
		while (i < count)
		{
			ServerUnit serverUnit = unit.proximity.proximityUnits[i];
			if (serverUnit != targetUnit && IsInScatterRange(targetUnit.ServerPosition, serverUnit.ServerPosition))
			{
				totalSize += serverUnit.prototype.size;
				candidates.Add(serverUnit);
			}
			i++;
		}
		if (candidates.Count > 0)
		{
			int sections = DamageSystemPrototype.instance.missedBurstShootSections;
			if (fragment > 1)
			{
				sections = DamageSystemPrototype.instance.missedBurstShootSectionsForFragment;
			}
			float sectionChance = 100f / (float)sections;
			// Capped at sections − 1 so the chance stays below 100. Example: 4 sections and 5
			// candidates give min(5, 3) = 3, so a roll below 75 redirects the shot.
			int candidateSections = Mathf.Min(candidates.Count, sections - 1);
			float roll = ServerRandom.Range(0, 100);
			if (roll < (float)candidateSections * sectionChance)
			{
				// Size-weighted pick. Example: sizes 1 and 3 give a total of 4. A roll of 2.5
				// passes the first candidate (sum 1) and selects the second (sum 4 > 2.5).
				roll = ServerRandom.Range(0f, totalSize);
				float sizeSum = 0f;
				int j = 0;
				int candidateCount = candidates.Count;
				while (j < candidateCount)
				{
					sizeSum += candidates[j].prototype.size;
					if (sizeSum > roll)
					{
						result = candidates[j];
						break;
					}
					j++;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Advances burst and reload state after a shot. Mid-burst it only sets the interval timer and
	/// returns. The last shot of a burst counts toward the reload threshold, then restarts the
	/// pre-shot countdown, clears firing and rolls the next burst. Example: a burst of 3 sets
	/// burstInterval after shots 1 and 2, and the reshot or reload timer after shot 3.
	/// </summary>
	internal void ShootTime()
	{
		burstCounter++;
		if (burstCounter < currentBurstCount)
		{
			gunner.state.nextShotTime = weaponInfo.burstInterval;
			return;
		}
		shotCounter++;
		// Reloads only when ammo remains. An empty weapon takes the reshot timer instead and is
		// then stopped by IsOperational.
		if (weaponInfo.reloadAfterShotNumber > 0 && shotCounter >= weaponInfo.reloadAfterShotNumber && GetAmmoCount() > 0)
		{
			isReloading = true;
			gunner.state.nextShotTime = gunner.ReloadTime;
			shotCounter = 0;
		}
		else
		{
			gunner.state.nextShotTime = gunner.ReshotTime;
		}
		burstCounter = 0;
		preShotTime = GetPreshotDelay();
		playPreShotSound = true;
		gunner.state.isFiring = false;
		ReinitBurst();
	}

	/// <summary>
	/// Ammo is spent and sound and effect flags are captured before ShootTime runs, because
	/// ShootTime resets burstCounter, which GetSoundMode and playEffect read. Active targeting at a
	/// unit resolves damage per fragment. Other cases shoot at a point, or at a passive ground
	/// target when targeting is not active.
	/// </summary>
	internal virtual void Shoot(int projectileIdx)
	{
		gunner.state.isFiring = true;
		hasPreShotBegun = false;
		bool apcrAmmo = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsAPCRAttack());
		bool improveHEDamage = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedHEAttack());
		bool improvedFirePower2 = gunner.CurrentCommand.QueryCommand((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack());
		// Critical damage applies only when the unit is out of combat and in stealth, and its
		// player has the AmbushTactics skill for this subtype.
		bool critDamage = unit.state.isOutOfCombat && unit.state.isInStealth && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.AmbushTactics, unit.prototype.subtype);
		ProjectilePrototype projectilePrototype = weaponInfo.projectiles[projectileIdx];
		if (projectilePrototype != null && !unit.IsWarshipModule())
		{
			// Units carrying supply ammo pay the projectile's supply cost from it instead of
			// spending a round of the projectile's own ammo type.
			if (unit.state.resources.supply.ammo > 0f)
			{
				unit.state.resources.Shoot(AmmoType.SupplyAmmo, projectilePrototype.ammoSupplyCost, apcrAmmo, improveHEDamage, false, null);
			}
			else
			{
				unit.state.resources.Shoot(projectilePrototype.ammo, 1f, apcrAmmo, improveHEDamage, improvedFirePower2, unit);
			}
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.AmmoLow) && unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator))
		{
			MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.AmmoLow, unit);
		}
		bool playShells = true;
		bool playEffect = burstCounter == 0 || weaponInfo.playShellsEffectAtEachShot;
		ClientWeapon.WeaponSoundMode soundMode = GetSoundMode();
		ShootTime();
		Vector3 targetPos = gunner.CurrentCommand.TargetPoint;
		ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
		DamageSystem.DamageType damageType = DamageSystem.DamageType.Miss;
		if (targetUnit != null && gunnerInfo.IsActiveTargeting())
		{
			for (int i = 0; i < projectilePrototype.fragment; i++)
			{
				damageType = unit.damageSystem.Shoot(this, targetUnit, projectilePrototype, apcrAmmo ? AmmoType.APCR : projectilePrototype.ammo);
				int damage = projectilePrototype.damage;
				if (improveHEDamage)
				{
					// Percentage bonus, then a multiplier bonus on the raised value. Example: 100
					// damage with a 20 increase gives 120, and a crit multiplier of 0.5 then gives
					// 180.
					damage += (int)((float)damage * 0.01f * DamageSystemPrototype.instance.improvedHEDamageIncrease);
				}
				if (critDamage)
				{
					damage += (int)((float)damage * DamageSystemPrototype.instance.critDamageMultiplier);
				}
				// Projectiles flagged projectileDamage skip damage here and leave it to the
				// spawned projectile.
				if (!projectilePrototype.projectileDamage)
				{
					if (weaponInfo.gunnerType == GunnerType.IndirectFire)
					{
						// Indirect fire lands at a random offset up to scatter around the target
						// and applies only area damage, with no direct hit.
						Vec2 scatterOffset = ServerRandom.PosAround(default(Vec2), 0f, scatter);
						Vector3 impactPos = targetUnit.ServerPosition + scatterOffset;
						DamageSystem.AreaDamage(unit, projectilePrototype, impactPos, null, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
					}
					else if (weaponInfo.gunnerType == GunnerType.Mine)
					{
						DamageSystem.AreaDamage(unit, projectilePrototype, unit.ServerPosition, targetUnit, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
						targetUnit.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Bottom, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
					}
					else
					{
						// Missed bursts and multi-fragment shots may hit a nearby unit instead.
						// The damage type is set to Hit only for that damage call and restored to
						// Miss, so the projectile and shoot event still show a miss.
						if (damageType == DamageSystem.DamageType.Miss && (weaponInfo.burstCount > 1 || projectilePrototype.fragment > 1))
						{
							ServerUnit randomTargetForMissShoot = GetRandomTargetForMissShoot(targetUnit, projectilePrototype.fragment);
							if (randomTargetForMissShoot != null)
							{
								damageType = DamageSystem.DamageType.Hit;
								randomTargetForMissShoot.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Side, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
								damageType = DamageSystem.DamageType.Miss;
							}
						}
						else
						{
							targetUnit.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Side, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
						}
					}
					// Multi-fragment shots spawn visuals inside the fragment loop. The first
					// fragment goes through ShootProjectile, which raises the shoot event, and the
					// rest only create projectiles.
					if (projectilePrototype.fragment > 1)
					{
						if (i == 0)
						{
							ShootProjectile(targetUnit, targetPos, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrAmmo, improveHEDamage, improvedFirePower2, critDamage, true);
						}
						else
						{
							CreateProjectile(targetUnit, targetPos, projectilePrototype, projectileIdx, damageType, apcrAmmo, improveHEDamage, improvedFirePower2, critDamage, false);
						}
					}
				}
			}
		}
		else
		{
			// Passive weapons without a resolvable ground target leave the shot here. Ammo and
			// ShootTime have already been applied by this point.
			if (!gunnerInfo.IsActiveTargeting() && !GetPassiveGroundTarget(targetUnit, out targetPos))
			{
				return;
			}
			damageType = unit.damageSystem.Shoot(this, targetPos, projectilePrototype);
			if (!projectilePrototype.projectileDamage && weaponInfo.gunnerType == GunnerType.IndirectFire)
			{
				Vec2 scatterOffset = ServerRandom.PosAround(default(Vec2), 0f, scatter);
				Vector3 impactPos = targetPos + scatterOffset;
				DamageSystem.AreaDamage(unit, projectilePrototype, impactPos, null, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
			}
		}
		// Simultaneous-barrel weapons fire one projectile per muzzle in the same shot; others fire
		// one. This applies to single-fragment projectiles only.
		int shotCount = (!gunnerInfo.simultaneousShotBarrels) ? 1 : unit.serverModel.GetWeaponMuzzleCount(weaponId);
		if (projectilePrototype.fragment == 1)
		{
			for (int j = 0; j < shotCount; j++)
			{
				ShootProjectile(targetUnit, targetPos, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrAmmo, improveHEDamage, improvedFirePower2, critDamage, false);
			}
		}
	}

	/// <summary>
	/// When validShotAngle is set, the command's direction relative to the unit must lie within
	/// that many degrees of its clamp to the turret limits. Otherwise no projectile or event is
	/// produced. The muzzle counter still advances and OnAfterShooting still runs either way.
	/// </summary>
	internal virtual void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
	{
		bool isShotAllowed = true;
		if (gunnerInfo.validShotAngle > 0f)
		{
			Angle angle = Angle.FromDegrees(gunner.CurrentCommand.Command.direction) - unit.ServerYaw;
			Angle clampedAngle = angle;
			Gunner.ClampAngleToLimitsWithExclusion(ref clampedAngle, gunnerInfo, null);
			isShotAllowed = Mathf.Abs(angle.degrees - clampedAngle.degrees) < gunnerInfo.validShotAngle;
		}
		if (isShotAllowed)
		{
			ServerProjectile proj = CreateProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
			unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
			if (!Utils.HasFlag(unit.prototype.subtype, Subtype.SandbagInstallation))
			{
				// Each shot knocks 0.2 off the snow layer, kept within 0..1; sandbag installations
				// keep theirs.
				unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength - 0.2f, 0f, 1f);
			}
			unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, proj));
		}
		muzzleCounter = (muzzleCounter + 1) % unit.serverModel.GetWeaponMuzzleCount(weaponId);
		unit.OnAfterShooting(gunner);
	}

	/// <summary>
	/// Builds and initialises a projectile at the current muzzle's transform, or returns null when
	/// the prototype is missing or has no valid prefab. The aim point depends on the damage type
	/// and scatter mode.
	/// </summary>
	internal ServerProjectile CreateProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
	{
		ServerProjectile serverProjectile = null;
		if (projectilePrototype != null && projectilePrototype.isProjectilePrefabValid)
		{
			if (!unit.serverModel.GetWeaponTransform(weaponId, muzzleCounter, out var pos, out var rot))
			{
				Debug.LogError("Invalid weapon transform in " + unit.name + " at muzzleCounter: " + muzzleCounter);
			}
			serverProjectile = new ServerProjectile();
			serverProjectile.attackerUnit = unit;
			serverProjectile.damageType = damageType;
			serverProjectile.apcrDamage = apcrDamage;
			serverProjectile.improvedHEDamage = improveHEDamage;
			serverProjectile.improvedFirePower2Damage = improvedFirePower2Damage;
			serverProjectile.critDamage = critDamage;
			serverProjectile.fragment = fragment;
			// For a nonzero damage type the projectile aims one unit above the target point. Only
			// guided missiles and rockets keep the target unit.
			if (damageType != 0)
			{
				serverProjectile.targetPos = targetPoint + new Vector3(0f, 1f, 0f);
				serverProjectile.targetUnit = ((weaponInfo.gunnerType == GunnerType.GuidedMissile || weaponInfo.gunnerType == GunnerType.RocketPropulsion) ? targetUnit : null);
			}
			else
			{
				serverProjectile.targetPos = targetPoint + ((targetUnit != null) ? targetUnit.prototype.aimOffset : Vector3.zero);
				Vector3 scatterOffset = Vector3.zero;
				// Single-shot guided missiles roll scatter from the weapon's base scatter and push
				// the impact point further along the flat firing direction.
				if (weaponInfo.gunnerType == GunnerType.GuidedMissile && weaponInfo.burstCount <= 1 && targetUnit != null)
				{
					Vector3 normalized = (serverProjectile.targetPos - gunner.GetAimPivot()).normalized;
					prevScatterVec = Utils.CalculateScatterVector(weaponInfo.scatter);
					prevWeaponPos = pos;
					scatterOffset = prevScatterVec;
					serverProjectile.targetPos.x += normalized.x * DamageSystemPrototype.instance.missedDirectShootImpackExtraRange;
					serverProjectile.targetPos.z += normalized.z * DamageSystemPrototype.instance.missedDirectShootImpackExtraRange;
				}
				else if (gunnerInfo.barrelScatter == ScatterMode.FanBarrelsNoScatter)
				{
					// Fans the muzzles evenly across the scatter width along the barrel's left
					// axis, with no randomness. Example: scatter 4 with 4 muzzles gives spacing 1
					// and offsets −2, −1, 0 and 1 for muzzles 0 to 3.
					Vec2 barrelLeft = rot * Vector3.left;
					float halfScatter = weaponInfo.scatter * 0.5f;
					float muzzleSpacing = weaponInfo.scatter / (float)Mathf.Max(unit.serverModel.GetWeaponMuzzleCount(weaponId), 1);
					scatterOffset = barrelLeft * (muzzleSpacing * (float)muzzleCounter - halfScatter);
				}
				else if (gunnerInfo.barrelScatter != ScatterMode.LowDevianceBarrels || muzzleCounter == 0)
				{
					prevScatterVec = Utils.CalculateScatterVector(scatter);
					prevWeaponPos = pos;
					scatterOffset = prevScatterVec;
				}
				else
				{
					// Later LowDevianceBarrels muzzles reuse the previous offset shifted by how
					// far the muzzle moved. They add only a small random scatter scaled by that
					// movement.
					Vector3 weaponMove = pos - prevWeaponPos;
					prevWeaponPos = pos;
					scatterOffset = prevScatterVec + weaponMove;
					prevScatterVec = scatterOffset;
					scatterOffset += Utils.CalculateScatterVector(weaponMove.magnitude);
				}
				serverProjectile.targetPos += scatterOffset;
			}
			serverProjectile.launchPos = pos;
			serverProjectile.gunnerType = weaponInfo.gunnerType;
			serverProjectile.minImpactRange = weaponInfo.minRange;
			// Grenades use the frag grenade prototype instead of the weapon's own when the
			// alternative grenade system is enabled.
			if (weaponInfo.weaponType == WeaponType.Grenade && GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled())
			{
				serverProjectile.ServerInit(DamageSystemPrototype.instance.addon4resources.fragGrenadePrototype, projectileIdx, gunnerInfo, pos, rot);
			}
			else
			{
				serverProjectile.ServerInit(weaponInfo, projectileIdx, gunnerInfo, pos, rot);
			}
		}
		return serverProjectile;
	}

	/// <summary>
	/// Moves elevation one frame's worth toward the launch angle needed to reach the target. It
	/// returns early when there is no gunner, no test projectile, no weapon transform, or both
	/// elevation limits are zero.
	/// </summary>
	internal void ElevateTo(Vector3 target)
	{
		if (!unit.crewManager.HasGunner(weaponId))
		{
			return;
		}
		ProjectilePrototype testProjectile = GetTestProjectile();
		if (testProjectile == null || !unit.serverModel.GetWeaponTransform(weaponId, 0, out var pos, out var _))
		{
			return;
		}
		if (gunnerInfo.elevationMin == 0f && gunnerInfo.elevationMax == 0f)
		{
			return;
		}
		ServerProjectile.TrajectoryParams trajectoryParams = ServerProjectile.CalculateTrajectory(pos, target, gunnerInfo.elevationMin, gunnerInfo.elevationMax, testProjectile.speed, testProjectile.baseGravity);
		Quaternion yawRotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
		Quaternion tiltedYawRotation = unit.ServerTilt * yawRotation;
		Quaternion turretRotation = Quaternion.AngleAxis(turretDir.degrees, Vector3.up);
		Quaternion pitchRotation = Quaternion.AngleAxis(0f - trajectoryParams.launchAngle, Vector3.right);
		Vector3 launchDir = yawRotation * turretRotation * pitchRotation * Vector3.forward;
		Vector3 turretForward = tiltedYawRotation * turretRotation * Vector3.forward;
		Vector3 turretLeft = yawRotation * turretRotation * Vector3.left;
		// Unsigned angle between the turret's tilted forward and the launch direction. The sign
		// comes from the cross product tested against the turret's left axis.
		float targetElevation = Vector3.Angle(turretForward, launchDir);
		Vector3 cross = Vector3.Cross(turretForward, launchDir);
		if (Vector3.Dot(cross, turretLeft) < 0f)
		{
			targetElevation *= -1f;
		}
		// The step is limited to elevationSpeed × frame time and the result is clamped to the
		// elevation limits. Example: 30°/s at a 0.1 s frame moves at most 3°.
		elevation.degrees = Mathf.Clamp(Angle.MoveTowards(elevation, Angle.FromDegrees(targetElevation), gunnerInfo.elevationSpeed * GameLogic.serverFrameTime).degrees, gunnerInfo.elevationMin, gunnerInfo.elevationMax);
	}

	internal void ResetElevation()
	{
		if (unit.state.deployed)
		{
			// Deployed indirect-fire guns rest at 25°, and other deployed weapons at the larger of
			// 0 and elevationMin. Undeployed weapons return to the transport elevation.
			elevation = Angle.MoveTowards(elevation, Angle.FromDegrees((weaponInfo.gunnerType != GunnerType.IndirectFire) ? Mathf.Max(0f, gunnerInfo.elevationMin) : 25f), gunnerInfo.elevationSpeed * GameLogic.serverFrameTime);
		}
		else
		{
			elevation = Angle.MoveTowards(elevation, Angle.FromDegrees(gunnerInfo.transportElevation), gunnerInfo.elevationSpeed * GameLogic.serverFrameTime);
		}
	}

	/// <summary>
	/// Returns −1 without searching when there is no ammo of the requested type. Otherwise it
	/// returns the first projectile slot of the requested projectile type.
	/// </summary>
	internal int GetProjectileIdx(ProjectileType pt, AmmoType at)
	{
		int result = -1;
		if (GetAmmoCount(at) <= 0)
		{
			return result;
		}
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (weaponInfo.projectiles[i].projectileType == pt)
			{
				result = i;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// First pass takes the first slot with ammo whose primary target type matches. Second pass
	/// keeps the last slot with ammo as a fallback, prefers any slot valid for the target type, and
	/// stops at a valid HE slot. Example: valid AP at slot 0 and valid HE at slot 1 returns 1.
	/// </summary>
	internal int GetBestProjectileIdx(UnitType targetType)
	{
		int bestIdx = -1;
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (GetAmmoCount(weaponInfo.projectiles[i].ammo) != 0 && weaponInfo.projectiles[i].ValidatePrimaryTargetType(targetType))
			{
				bestIdx = i;
				break;
			}
		}
		if (bestIdx == -1)
		{
			int validIdx = -1;
			for (int j = 0; j < weaponInfo.projectiles.Length; j++)
			{
				if (GetAmmoCount(weaponInfo.projectiles[j].ammo) == 0)
				{
					continue;
				}
				bestIdx = j;
				if (weaponInfo.projectiles[j].ValidateTargetType(targetType))
				{
					validIdx = j;
					if (weaponInfo.projectiles[j].projectileType == ProjectileType.HE)
					{
						break;
					}
				}
			}
			if (validIdx != -1)
			{
				bestIdx = validIdx;
			}
		}
		return bestIdx;
	}

	/// <summary>
	/// Keeps the first slot with ammo and the strictly largest blast radius. Slots with radius 0
	/// are never chosen, so a weapon without blast projectiles gets −1.
	/// </summary>
	internal int GetBestAreaProjectileIdx()
	{
		int result = -1;
		float largestRadius = 0f;
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (GetAmmoCount(weaponInfo.projectiles[i].ammo) != 0 && weaponInfo.projectiles[i].highExplosiveRadius > largestRadius)
			{
				result = i;
				largestRadius = weaponInfo.projectiles[i].highExplosiveRadius;
			}
		}
		return result;
	}

	/// <summary>
	/// First projectile slot, used by ElevateTo for ballistic speed and gravity; null when the
	/// weapon has none.
	/// </summary>
	internal ProjectilePrototype GetTestProjectile()
	{
		return (weaponInfo.projectiles.Length <= 0) ? null : weaponInfo.projectiles[0];
	}

	public bool IsInRange(ServerUnit target)
	{
		return IsInRangeFrom(target, unit.ServerPosition, 0f);
	}

	public bool IsInRange(ServerUnit target, Vector3 targetPos)
	{
		return IsInRangeFrom(target, targetPos, unit.ServerPosition, 0f);
	}

	public bool IsInRangeFrom(ServerUnit target, Vector3 aimPos, float additionalRange = 0f)
	{
		return IsInRangeFrom(target, target.ServerPosition, aimPos, additionalRange);
	}

	/// <summary>
	/// Planar distance check against the gunner's max range for the reference target, widened by
	/// additionalRange. The boundary is out of range.
	/// </summary>
	internal bool IsInRangeFrom(ServerUnit referenceTarget, Vector3 targetPos, Vector3 aimPos, float additionalRange = 0f)
	{
		float sqrMaxRange = Utils.Sqr(gunner.GetMaxRange(referenceTarget) + additionalRange);
		float sqrMagnitude = ((Vec2)aimPos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < sqrMaxRange;
	}

	public bool IsInTargetingRange(Vector3 targetPos)
	{
		return IsInTargetingRangeFrom(unit.ServerPosition, targetPos);
	}

	public bool IsInTargetingRangeFrom(Vector3 aimPos, Vector3 targetPos)
	{
		float sqrTargetingRange = Utils.Sqr(gunner.GetTargetingRange());
		float sqrMagnitude = ((Vec2)aimPos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < sqrTargetingRange;
	}

	/// <summary>
	/// Passive weapons only need to be within operative height. Active weapons need a shootable
	/// target, and grenade weapons must not be moving. They also need to be in range and aligned,
	/// except when the target is the unit itself.
	/// </summary>
	public bool IsReadyToShoot()
	{
		if (!gunnerInfo.IsActiveTargeting())
		{
			return IsInOperativeHeight();
		}
		if (gunner.CurrentCommand.TargetUnit != null && !gunner.IsShootableUnit(gunner.CurrentCommand.TargetUnit, true))
		{
			return false;
		}
		if (gunner.CurrentCommand.TargetUnit == unit)
		{
			return true;
		}
		if ((weaponInfo.weaponType == WeaponType.Grenade || weaponInfo.weaponType == WeaponType.GrenadeAT) && unit.state.currentDriverState.isMoving)
		{
			return false;
		}
		return IsCurrentlyInShootingRange() && IsAligned(gunner.CurrentCommand);
	}

	public bool IsInOperativeHeight()
	{
		Vector3 serverPosition = unit.ServerPosition;
		float surfaceHeight = TerrainManager.GetSurfaceHeight(serverPosition);
		if (gunnerInfo.operativeHeight > 0f && serverPosition.y > surfaceHeight + gunnerInfo.operativeHeight * heightTolerance)
		{
			return false;
		}
		return true;
	}

	internal bool IsCurrentlyInShootingRange()
	{
		return IsInShootingRange(gunner.CurrentCommand.TargetUnit, gunner.CurrentCommand.TargetPoint);
	}

	internal bool IsInShootingRange(ServerUnit target)
	{
		return IsInShootingRange(target, target.ServerPosition);
	}

	/// <summary>
	/// Requires operative height and a planar distance in [minRange, maxRange). Example: min 5 and
	/// max 50 accept 5 but reject 50.
	/// </summary>
	internal bool IsInShootingRange(ServerUnit referenceTarget, Vector3 targetPos)
	{
		if (!IsInOperativeHeight())
		{
			return false;
		}
		Vector3 serverPosition = unit.ServerPosition;
		float sqrMaxRange = Utils.Sqr(gunner.GetMaxRange(referenceTarget));
		float sqrMinRange = Utils.Sqr(weaponInfo.minRange);
		float sqrMagnitude = ((Vec2)serverPosition - (Vec2)targetPos).sqrMagnitude;
		return (sqrMagnitude < sqrMaxRange && sqrMagnitude >= sqrMinRange) ? true : false;
	}

	/// <summary>
	/// Engineering commands align on the target unit's position; others on the command's target
	/// point.
	/// </summary>
	internal bool IsAligned(Gunner.GunnerCommand gunnerCommand)
	{
		if (gunnerCommand.QueryCommand((UnitCommand cmd) => cmd.IsEngineeringCommand()))
		{
			return IsAligned(gunnerCommand.TargetUnit.ServerPosition);
		}
		return IsAligned(gunnerCommand.TargetPoint);
	}

	/// <summary>
	/// Adds the parent gunner's turret direction for nested turrets, then compares with the target
	/// direction relative to unit yaw. Alignment passes when the gap is under alignmentTolerance
	/// degrees.
	/// </summary>
	public bool IsAligned(Vector3 targetPos)
	{
		Angle angle = turretDir;
		if (gunnerInfo.parentGunner >= 0)
		{
			Gunner parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
			angle += parentGunner.GetTurretDir();
		}
		Vector3 aimPivot = gunner.GetAimPivot();
		Angle targetDir = Angle.FromDir(targetPos - aimPivot) - unit.ServerYaw;
		return Angle.Abs(targetDir - angle).degrees < gunnerInfo.alignmentTolerance;
	}

	/// <summary>
	/// Returns a point 200 units along the current muzzle's barrel. It fails only when the weapon
	/// transform is missing.
	/// </summary>
	public bool GetPassiveGroundTarget(ServerUnit targetUnit, out Vector3 targetPoint)
	{
		targetPoint = Vector3.zero;
		if (!unit.serverModel.GetWeaponTransform(weaponId, muzzleCounter, out var pos, out var rot))
		{
			Debug.LogError("Invalid weapon transform in " + unit.name + " at muzzleCounter: " + muzzleCounter);
			return false;
		}
		// On an active patrol segment, PatrolPoint mode aims at the patrol position plus the
		// rotated offset. Other modes move the muzzle onto the patrol line and rebuild its
		// rotation with the patrol heading and the barrel's pitch.
		if (unit.currentCommand.IncludesPatrolActiveSegment())
		{
			if (gunnerInfo.targetingMode == TargetingMode.PatrolPoint)
			{
				targetPoint = unit.state.patrolPosition + Vec2.Rotate(gunnerInfo.targetOffset, unit.state.patrolDir);
				return true;
			}
			Vec2 unitPos = unit.ServerPosition;
			Vec2 linePoint = unit.currentCommand.targetPoint;
			Vec2 patrolDir = Vec2.Rotate(Vec2.forward, unit.currentCommand.direction);
			Vec2 projectedPos = linePoint + patrolDir * Vec2.Dot(patrolDir, unitPos - linePoint);
			pos += projectedPos - unitPos;
			Vector3 normalized = (rot * Vector3.forward).normalized;
			Vec2 flatDir = normalized;
			flatDir = flatDir.normalized;
			float pitch = Vector3.Angle(flatDir, normalized);
			// A barrel facing against the patrol direction has its pitch mirrored to 180° − pitch,
			// so the rebuilt rotation keeps the barrel's real aim.
			if (Vec2.Dot(patrolDir, flatDir) < 0f)
			{
				pitch = 180f - pitch;
			}
			rot = Quaternion.AngleAxis(unit.currentCommand.direction, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right);
		}
		targetPoint = pos + rot * (Vector3.forward * 200f);
		return true;
	}

	/// <summary>
	/// Restarts the burst with the reshot timer, leaving shotCounter and the pre-shot countdown
	/// unchanged.
	/// </summary>
	internal void Reshot()
	{
		gunner.state.nextShotTime = gunner.ReshotTime;
		burstCounter = 0;
	}

	/// <summary>
	/// Fraction of the pre-shot countdown still left. Example: 0.5 s remaining of a 2 s delay gives
	/// 0.25. Overshoot below zero clamps to 0.
	/// </summary>
	public float GetRemainingPreShotTimeFraction()
	{
		if (preShotTime == 0f)
		{
			return 0f;
		}
		return Mathf.Clamp01(preShotTime / GetPreshotDelay());
	}
}
