/*
 * Simulates one projectile on the server, tick by tick from launch to impact, and reports its
 * creation, deflection, collisions and destruction to clients as game events. ServerInit stores
 * the weapon data and picks an initial velocity: a flare arc, a ballistic solution from
 * CalculateTrajectory, or a flat free-fall launch. It then registers the projectile in
 * GameLogic.instance.serverProjectiles and decides whether the local player sees it at once. Each
 * ServerUpdate shifts the two history states, checks map bounds, range and detonation altitude,
 * resolves a pending deflection, then dispatches on gunnerType to one movement routine. That
 * routine may deal damage and set destroyProjectile and hit-surface flags, which the following
 * ServerUpdate acts on by sending the destroy event and setting isDead.
 */
using UnityEngine;
using Kite;
using KiteExternal;

public class ServerProjectile {

	/// <summary>
	/// Snapshot of the simulated state; terrainPoint is the position dropped onto the surface
	/// height and is refreshed only by the untargeted branch of UpdateIndirectFire.
	/// </summary>
	public struct ProjectileServerState {
		public Vector3 position;
		public Quaternion rotation;
		public Vector3 terrainPoint;
	}
	
	/// <summary>
	/// Source of the projectile list; projectileIdx selects the entry that InitProjectilePrototype
	/// copies into prototype.
	/// </summary>
	internal WeaponPrototype weaponPrototype;
	private int projectileIdx;
	// prototype is set to projectile prototype after server start (weapon prototype might change before that due to skills)
	internal ProjectilePrototype prototype;
	internal ClientProjectile clientProjectile;

	internal ServerTransform serverTransform;
	/// <summary>
	/// Created unstarted in ServerInit; ServerStart is called on it on the tick a bounce happens,
	/// and from then on only this transform receives updates.
	/// </summary>
	internal ServerTransform serverTransformDeflected;

	/// <summary>
	/// Current, previous and two-ticks-old states; ServerUpdate shifts them before any movement, so
	/// hit tests can sweep the segment from evenEarlierLastServerState to serverState.
	/// </summary>
	internal ProjectileServerState serverState;
	internal ProjectileServerState lastServerState;
	internal ProjectileServerState evenEarlierLastServerState;
	/// <summary>
	/// Once true, the create event has been sent; only ServerInit resets it.
	/// </summary>
	internal bool isDetectedByLocalPlayer;
	/// <summary>
	/// Created only when the projectile is not visible at launch, and updated each tick until the
	/// local player detects it.
	/// </summary>
	private UnitProximitySystem.ProjectileProximity projectileProximity;

	/// <summary>
	/// Spin angle in degrees about the projectile's local x axis, grown by
	/// additionalRotationPerFrame every tick.
	/// </summary>
	private float additionalRotation;

	internal ServerUnit attackerUnit;
	internal DamageSystem.DamageType damageType;

	/// <summary>
	/// While set, UpdateIndirectFire re-aims at this unit every tick and resolves the hit by
	/// distance instead of by intersection; it is cleared by skipTargetAutoCorrection and after a
	/// deflection.
	/// </summary>
	internal ServerUnit targetUnit;
	/// <summary>
	/// Unit originally targeted when auto-correction is skipped; a direct-fire intersection hit on
	/// it uses the stored damageType instead of a plain Hit.
	/// </summary>
	private ServerUnit aimAtUnit;
	/// <summary>
	/// Unit that deflected the projectile; it is excluded from intersection tests and passed to the
	/// later area damage calls.
	/// </summary>
	private ServerUnit deflectUnit;

	internal Vector3 targetPos;
	internal Vector3 launchPos;
	/// <summary>
	/// Normalized for ballistic and free-fall launches, but holds the raw horizontal offset for
	/// flares; UpdateUnderWater steers along it.
	/// </summary>
	internal Vec2 horizontalDir;

	internal GunnerType gunnerType;

	internal bool apcrDamage;
	internal bool improvedHEDamage;
	internal bool improvedFirePower2Damage;
	internal bool critDamage;
	internal bool fragment;

	private const float vehicleHeightOffset = 1.5f; // meters
	private const float layingInfantryHeightOffset = 0.3f;
	private const float standingInfantryHeightOffset = 1.4f;
	/// <summary>
	/// Height added above the target unit's position when aiming, chosen in ServerInit from the
	/// target's type and stance.
	/// </summary>
	internal float heightOffset;

	private const float randomOffsetScale = 0.25f; // 25% of unit size
	/// <summary>
	/// Drawn with radius argument unitSize * randomOffsetScale, so a unit of size 4 gives 1.
	/// </summary>
	internal Vector3 randomOffset;

	private const float underWaterDepth = 1.4f;

	/// <summary>
	/// Sum of horizontal distances between evenEarlierLastServerState and the pre-move serverState,
	/// added each tick; it is compared against maxEffectivenessDistance.
	/// </summary>
	private float distanceTravelled;

	/// <summary>
	/// launchAngle is in degrees, vSpeed is the initial vertical speed, and gravity may differ from
	/// baseGravity when the angle was clamped.
	/// </summary>
	internal struct TrajectoryParams {
		internal float launchAngle;
		internal float vSpeed;
		internal float gravity;
	}
	private TrajectoryParams trajectory;

	/// <summary>
	/// Intersection hits on ordinary units closer than this to the attacker are ignored.
	/// </summary>
	internal float minImpactRange;

	/// <summary>
	/// Used for lead prediction; it keeps its default value when the prototype speed is 0, which
	/// avoids the division.
	/// </summary>
	private float invSpeed;
	private Vector3 speedVector;
	internal bool isDead;

	/// <summary>
	/// Set during a tick and acted on at the start of the following ServerUpdate, so the projectile
	/// does not move again once flagged.
	/// </summary>
	private bool destroyProjectile;

	/// <summary>
	/// Surface flags carried by the collide and destroy events to choose client impact effects.
	/// </summary>
	private bool hitGround;
	private bool hitIce;
	private bool hitWater;
	private bool hitSand;
	private bool hitInfantry;
	private bool hitVehicle;
	private bool hitBuilding;

	/// <summary>
	/// Pending bounce from a targeted hit, consumed by the next ServerUpdate.
	/// </summary>
	private bool deflect;
	private bool isDeflected;
	/// <summary>
	/// Added to the event position; ice and deep water use -0.4 on y.
	/// </summary>
	private Vector3 hitEffectOffset = Vector3.zero;
	/// <summary>
	/// Forty percent of the launch-to-target height difference; UpdateFlareFire measures it above
	/// the terrain under the flare.
	/// </summary>
	private float flareSlowdownHeight;
	/// <summary>
	/// Latches true the first time the torpedo sinks below the leveling threshold, and is never
	/// cleared.
	/// </summary>
	private bool leveling;

	internal void InitProjectilePrototype () {
		// Re-reads the projectile entry from weaponPrototype, so changes made to the weapon before
		// launch are picked up.
		prototype = weaponPrototype.projectiles[projectileIdx];
	}

	/// <summary>
	/// Callers must set gunnerType, launchPos, targetPos, attackerUnit, targetUnit and damageType
	/// before this call, because the velocity, aim and visibility setup below read them.
	/// </summary>
	internal void ServerInit(WeaponPrototype weaponPrototype, int projectileIdx, GunnerProperties shooterInfo, Vector3 position, Quaternion rotation) {
		this.weaponPrototype = weaponPrototype;
		this.projectileIdx = projectileIdx;
		InitProjectilePrototype();

		serverState.position = position;
		serverState.rotation = rotation;

		serverTransform = new ServerTransform();
		serverTransform.SetPositionAndRotation(position, rotation);
		serverTransform.ServerStart();
		serverTransformDeflected = new ServerTransform();

		isDetectedByLocalPlayer = false;

		// Seeding both history states with the launch state makes the first swept segment start at
		// the muzzle.
		lastServerState = serverState;
		evenEarlierLastServerState = serverState;

		if (prototype.speed > 0f) {
			invSpeed = 1f / prototype.speed;
		}

		// Flare example: a 100 m climb gives flareSlowdownHeight 40; with gravity 10, arg =
		// 2*10*60 = 1200, the square root is about 34.6 and is scaled to about 13.9. A negative
		// arg leaves vertical speed 0. The horizontal speed equals the raw offset, so it is
		// reached after one second of simulated time.
		if (gunnerType == GunnerType.FlareFire) {
			float oppSide = targetPos.y - launchPos.y;
			flareSlowdownHeight = 0.4f * oppSide;
			float arg = 2.0f * prototype.baseGravity * (oppSide - flareSlowdownHeight);
			speedVector = Vector3.zero;
			if (arg > 0) {
				speedVector.y = Mathf.Sqrt(arg);
			}
			speedVector.y *= 0.4f;
			horizontalDir = targetPos - launchPos;
			speedVector.x = horizontalDir.x;
			speedVector.z = horizontalDir.z;
			trajectory = new TrajectoryParams {launchAngle = shooterInfo.elevationMax, vSpeed = speedVector.y, gravity = prototype.baseGravity };		
		}
		else if ((prototype.properties & ProjectileProperties.FreeFall) == 0) {
			// setup trajectory
			trajectory = CalculateTrajectory(launchPos, targetPos, shooterInfo.elevationMin, shooterInfo.elevationMax, prototype.speed, prototype.baseGravity);
			horizontalDir = ((Vec2)(targetPos - launchPos)).normalized;
			speedVector.x = horizontalDir.x * prototype.speed;
			speedVector.z = horizontalDir.z * prototype.speed;
			speedVector.y = trajectory.vSpeed;
		}
		else {
			// Free-fall projectiles start level at full horizontal speed and drop only by gravity.
			trajectory = new TrajectoryParams { launchAngle = 0.0f, vSpeed = 0.0f, gravity = prototype.baseGravity };
			horizontalDir = ((Vec2)(targetPos - launchPos)).normalized;
			speedVector.x = horizontalDir.x * prototype.speed;
			speedVector.z = horizontalDir.z * prototype.speed;
			speedVector.y = 0f;
		}

		// Adds part of the shooter's vehicle velocity, so shots from moving units carry their
		// motion.
		if (prototype.muzzleSpeedInheritance > 0f && attackerUnit != null && attackerUnit.currentDriver != null) {
			Vector3 additionalSpeed = (Vector3)attackerUnit.currentDriver.syncState.velocity * prototype.muzzleSpeedInheritance;
			speedVector += additionalSpeed;
		}

		if (prototype.muzzleVerticalSpeedInheritance > 0f && attackerUnit != null && attackerUnit.currentDriver != null) {
			float additionalVerticalSpeed = attackerUnit.currentDriver.syncState.verticalSpeed * prototype.muzzleVerticalSpeedInheritance;
			speedVector.y += additionalVerticalSpeed;
		}

		if (targetUnit != null) {
			if (targetUnit.GetUnitType() != UnitType.Infantry || targetUnit.HasOwner()) {
				// Target position is a root unit.
				heightOffset = vehicleHeightOffset;
			}
			else {
				// It's infantry
				heightOffset = (targetUnit.state.stance == UnitState.Stance.Lying
					? layingInfantryHeightOffset
					: standingInfantryHeightOffset);
			}

			// Random aim spread inside the target, reused every tick by UpdateIndirectFire.
			randomOffset =
				ServerRandom.PosAround3D(Vector3.zero, 0.0f, targetUnit.prototype.unitSize * randomOffsetScale);

			// Aim is fixed once at the lead-predicted point; clearing targetUnit stops per-tick
			// re-aiming and makes the hit resolve through intersection tests, while aimAtUnit
			// keeps the original damage type for that unit.
			if (weaponPrototype.skipTargetAutoCorrection) {
				targetPos = Gunner.GetPredictedTargetPosition(targetUnit, serverState.position, invSpeed);
				targetPos += Vector3.up * heightOffset + randomOffset;
				aimAtUnit = targetUnit;
				targetUnit = null;
			}
		}
	
		additionalRotation = 0;

		// From here on the projectile is part of the server update set.
		GameLogic.instance.serverProjectiles.Add(this);

		// The && binds tighter than ||, so any prototype with alwaysVisible passes; otherwise the
		// attacker must exist and be seen or heard by the local player.
		if (prototype.alwaysVisible || (attackerUnit != null) && (attackerUnit.IsVisible(GameLogic.instance.localPlayer) || attackerUnit.CanBeHeardForFeedback(GameLogic.instance.localPlayer))) {
			// projectile is visible from the start => immediately sync on client
			GameLogic.instance.AddEvent(new OnCreateProjectileEvent(this, serverState.position, serverState.rotation));
			isDetectedByLocalPlayer = true;
		}
		else {
			// Hidden projectiles get a proximity tracker, and detection is retried every
			// ServerUpdate.
			projectileProximity = new UnitProximitySystem.ProjectileProximity(this);
		}
	}

	/// <summary>
	/// Writes position x, y, z and then rotation x, y, z, w; the order is part of the checksum, and
	/// velocity and terrainPoint are not included.
	/// </summary>
	internal void AddToChecksum(CrcCalculator crc) {
		crc.Write(serverState.position.x);
		crc.Write(serverState.position.y);
		crc.Write(serverState.position.z);
		crc.Write(serverState.rotation.x);
		crc.Write(serverState.rotation.y);
		crc.Write(serverState.rotation.z);
		crc.Write(serverState.rotation.w);
	}

	internal void ConsistencyLog(System.IO.TextWriter tw) {
		// One line per projectile with position and rotation.
		tw.WriteLine("Projectile pos " + serverState.position + " rot " + serverState.rotation);
	}

	/// <summary>
	/// Rocket movement flies straight at the target unit, or at targetPos, by speed *
	/// serverFrameTime per tick, facing along the flight direction.
	/// </summary>
	void UpdateRocketFire() {
		Vector3 diff, actualTargetPos;

		if (targetUnit != null) {
			actualTargetPos = targetUnit.ServerPosition;
			actualTargetPos.y += 1f;
			diff = targetUnit.ServerPosition - serverState.position;
		}
		else {
			diff = targetPos - serverState.position;
		}

		diff.Normalize();

		float rsHalved = prototype.speed * GameLogic.serverFrameTime;

		// Each tick covers exactly one step length; e.g. speed 50 and frame time 0.1 move 5 m.
		serverState.position += diff * rsHalved;
		serverState.rotation = Quaternion.FromToRotation(Vector3.forward, diff);

		float dist = ((targetUnit != null ? targetUnit.ServerPosition : targetPos) - serverState.position).magnitude;

		// When the remaining distance is under one step, e.g. 3 m against 5 m, the rocket snaps
		// onto the target and ends instead of overshooting.
		if (dist < rsHalved) {
			if (targetUnit != null) {
				serverState.position = targetUnit.ServerPosition;
			}
			else {
				serverState.position = targetPos;
			}

			if (prototype.projectileDamage && targetUnit != null) {
				// Direct damage applies only with a target unit, always from the side, and the
				// projectile is flagged for destruction either way.
				targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, damageType, prototype.damage, prototype.projectileType, DamageSystem.AttackerDirection.Side, prototype.highExplosiveRadius, critDamage ? SpecialDamageType.GermanTurret : SpecialDamageType.NoSpecialDamage, apcrDamage ? AmmoType.APFSDS : prototype.ammo);
			}
			destroyProjectile = true;
		}
	}

	/// <summary>
	/// Ballistic movement for direct fire, indirect fire and grenades; it also handles homing on
	/// targetUnit, intersection hits, terrain impact and the resulting damage and effects.
	/// </summary>
	void UpdateIndirectFire() {
		Vec2 diff = default(Vec2), horizon;
		Vector3 halfOffset = Vector3.zero, predictedPos, predictedTargetPos = Vector3.zero;

		// With a target, the aim point follows the unit each tick; direct-fire weapons add lead
		// prediction using invSpeed.
		if (targetUnit != null) {
			halfOffset += Vector3.up * heightOffset + randomOffset;

			predictedTargetPos = targetUnit.ServerPosition + halfOffset;

			if (weaponPrototype.gunnerType == GunnerType.DirectFire) {
				predictedTargetPos = Gunner.GetPredictedTargetPosition(targetUnit, serverState.position, invSpeed) + halfOffset;
			}

			// Measured to the old aim point before re-aiming, and later used as the horizontal
			// distance for the arrival test.
			diff = targetPos - serverState.position;

			// When the aim point moved, the trajectory is re-solved from the current position with
			// unclamped angles and the current gravity; horizontal speed is reset to the prototype
			// speed, which drops any inherited muzzle speed.
			if (Vector3.Distance(predictedTargetPos, targetPos) > Mathf.Epsilon) {
				// setup trajectory
				targetPos = predictedTargetPos;
				trajectory = CalculateTrajectory(serverState.position, targetPos, -180.0f, 180.0f, prototype.speed, trajectory.gravity);
				diff = targetPos - serverState.position;
				horizon = diff.normalized;
				speedVector.x = horizon.x * prototype.speed;
				speedVector.z = horizon.z * prototype.speed;
				speedVector.y = trajectory.vSpeed;
			}
		}

		// Constant-gravity step: e.g. vy 10, gravity 10, dt 0.1 raises y by 1 - 0.05 = 0.95, then
		// vy becomes 9.
		serverState.position += speedVector * GameLogic.serverFrameTime + 0.5f * new Vector3(0f, -trajectory.gravity, 0f) * Utils.Sqr(GameLogic.serverFrameTime);
		speedVector.y -= trajectory.gravity * GameLogic.serverFrameTime;

		// With stabilization, the nose turns toward the velocity at stabilizationSpeed degrees per
		// second; otherwise it snaps to the velocity.
		if (prototype.stabilizationSpeed > 0f) {
			Quaternion targetRotation = Quaternion.FromToRotation(Vector3.forward, speedVector.normalized);
			serverState.rotation = Quaternion.RotateTowards(serverState.rotation, targetRotation, prototype.stabilizationSpeed * GameLogic.serverFrameTime);
		} else {
			serverState.rotation = Quaternion.FromToRotation(Vector3.forward, speedVector.normalized);
		}
		serverState.rotation *= Quaternion.AngleAxis(additionalRotation, Vector3.right);
		additionalRotation += prototype.additionalRotationPerFrame;

		float height = TerrainManager.GetSurfaceHeight(serverState.position);

		// Bonuses compound in order with integer truncation: base 100 with a 20 percent HE
		// increase gives 120, and a crit multiplier of 0.5 then adds 60 for 180.
		int damage = prototype.damage;
		if (improvedHEDamage) {
			damage += (int)(damage * 0.01f * DamageSystemPrototype.instance.improvedHEDamageIncrease);
		}
		if (critDamage) {
			damage += (int)(damage * DamageSystemPrototype.instance.critDamageMultiplier);
		}

		// Aircraft firing non-bullet ammo add a further percentage when the owning player has the
		// ExtraPayload skill.
		if (attackerUnit != null && attackerUnit.IsAircraft() && prototype.ammo != AmmoType.Bullet && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(attackerUnit.state.player, SkillType.ExtraPayload)) {
			damage += (int)(damage * 0.01f * SkillSystemPrototype.instance.addon2SkillParams.improvedExtraPayloadDamageIncrease);
		}

		SpecialDamageType specialDamage = critDamage? SpecialDamageType.GermanTurret : SpecialDamageType.NoSpecialDamage;

		// Cleared for every targeted projectile and for any resolved intersection hit, so only
		// untargeted flight can reach the terrain test below.
		bool hitTerrain = true;

		if (targetUnit != null) {
			// Arrival test: horizontal distance to the pre-update aim point against one step
			// length, e.g. speed 100 and dt 0.05 give 5 m.
			float dist = diff.magnitude;

			float rsHalved = prototype.speed * GameLogic.serverFrameTime;

			if (dist < rsHalved) {
				serverState.position = targetUnit.ServerPosition + halfOffset;
				// Owned units such as mounted infantry use their owner's model for intersections
				// and area damage.
				ServerUnit parent = !targetUnit.HasOwner()? targetUnit : targetUnit.ownerUnit;

				bool targetIsParachutingInfantry = false;

				if (prototype.projectileDamage) {
					// The targeted unit takes direct damage first; area damage follows at the
					// model intersection of the last two ticks' segment when there is one.
					targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, damageType, damage, prototype.projectileType, DamageSystem.AttackerDirection.Side, prototype.highExplosiveRadius, specialDamage, apcrDamage ? AmmoType.APFSDS : prototype.ammo);

					Vector3 pos;
					if (parent.serverModel.IntersectLine(evenEarlierLastServerState.position, serverState.position, out pos)) {
						// sometimes units get hit behind themselfs.. happens when the projectile hits the side of a collider
						// so let's overdamage the unit and use the intersection position for effects
						DamageSystem.AreaDamage(attackerUnit, prototype, pos, parent, null, specialDamage, weaponPrototype.explosionForceType);
						lastServerState.position = pos;
						serverState.position = pos;
					} else {
						DamageSystem.AreaDamage(attackerUnit, prototype, serverState.position, parent, null, specialDamage, weaponPrototype.explosionForceType);
						lastServerState.position = serverState.position;
					}
				}
				else if (damageType == DamageSystem.DamageType.Hit && targetUnit.GetUnitType() == UnitType.Infantry && targetUnit.HasOwner()) {
					// it's a parachuting infantry..
					targetIsParachutingInfantry = targetUnit.isActive;
				} else {
					// No direct damage here; the position is only moved to the model intersection
					// so effects appear on the surface.
					Vector3 pos;
					if (parent.serverModel.IntersectLine(evenEarlierLastServerState.position, serverState.position, out pos)) {
						// check if bullet hit side of collider somehow
						lastServerState.position = pos;
						serverState.position = pos;
					}
				}

				// A deflected hit is not destroyed; ServerUpdate bounces it on the next tick.
				if (damageType == DamageSystem.DamageType.Deflect) {
					deflect = true;
					deflectUnit = targetUnit;
				}
				else if (parent != null && parent.IsBuilding() && !targetIsParachutingInfantry) {
					destroyProjectile = true;
					if (parent.GetUnitType() == UnitType.Trench) {
						hitGround = true;		
					}
					else {
						hitBuilding = true;
					}
				}
				else {
					// Bullets mark an infantry hit and record where the unit was struck; other
					// ammo choose a surface effect from the terrain under the impact.
					if (targetUnit.GetUnitType() == UnitType.Infantry && (!targetUnit.HasOwner() || targetIsParachutingInfantry)) {
						destroyProjectile = true;
						if (prototype.ammo == AmmoType.Bullet) {
							hitInfantry = true;
							targetUnit.state.lastHitPosition = serverState.position;
						}
						else {
							SurfaceTypes.TerrainType hitTerrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(serverState.position, true).terrain;
							if (hitTerrainType == SurfaceTypes.TerrainType.Ice) {
								hitIce = true;
								hitEffectOffset = Vector3.up * -0.4f;
							}
							else if (hitTerrainType == SurfaceTypes.TerrainType.Riverbed) {
								hitWater = true;
								hitEffectOffset = Vector3.up * -0.4f;
							}
							else if (TerrainTypeHelper.IsWater(hitTerrainType)) {
								hitWater = true;
							}
							else if (hitTerrainType == SurfaceTypes.TerrainType.DeepSand) {
								hitSand = true;
							}
							else {
								hitGround = true;
							}
						}
					}
					else {
						// Any other target type counts as a vehicle hit.
						destroyProjectile = true;
						hitVehicle = true;
					}
				}
			}

			hitTerrain = false;
		}
		else {
			// Thresholds are squared to compare against sqrMagnitude without square roots.
			float minMissShootDistSqr = Utils.Sqr(DamageSystemPrototype.instance.missShootCollisionLimit);
			float minImpactRangeSqr = Utils.Sqr(minImpactRange);

			float closestDist = float.MaxValue;
			GameLogic.IntersectHit closestHit = new GameLogic.IntersectHit();

			// Aircraft become hittable only for indirect-fire projectiles whose prototype accepts
			// aircraft as a primary target.
			ServerUnit.HitFlags flags = ServerUnit.HitFlags.Default;
			if (prototype.ValidatePrimaryTargetType(UnitType.Aircraft) && gunnerType == GunnerType.IndirectFire) {
				flags = ServerUnit.HitFlags.IncludeAircraft;
			}

			// Sweeps the two-tick segment, skipping the attacker, its owner and the deflecting
			// unit.
			GameLogic.IntersectHit[] hits = GameLogic.instance.IntersectTargets(evenEarlierLastServerState.position, serverState.position, new ServerUnit[] {attackerUnit, attackerUnit.ownerUnit, deflectUnit}, flags);

			// Ordinary unit hits are filtered out when nearer than minImpactRange to the attacker
			// (10 m gives 100, so a hit at 8 m, 64, is skipped) or farther than the miss limit
			// from targetPos. Buildings, huge units and hits without a unit bypass both filters.
			// The nearest remaining hit to the attacker wins.
			foreach (GameLogic.IntersectHit hit in hits) {
				float hitDist = (hit.hitPoint - attackerUnit.ServerPosition).sqrMagnitude;

				if (hit.hitUnit != null && !hit.hitUnit.IsBuilding() && !hit.hitUnit.IsHugeUnit()) {
					if (hitDist < minImpactRangeSqr) {
						continue; // hit too close to the launch point
					}

					float missDist = (hit.hitPoint - targetPos).sqrMagnitude;
					if (missDist > minMissShootDistSqr) {
						continue; // missed the predicted shooting point
					}
				}
				if (hitDist < closestDist) {
					closestDist = hitDist;
					closestHit = hit;
				}					
			}

			// If every hit was filtered out, closestHit keeps its default with no unit or prop and
			// the projectile keeps flying.
			if (hits.Length > 0) {
				if (closestHit.hitUnit != null || closestHit.propObject != null) {
					// Torpedoes striking any unit or prop here end without damage.
					if (prototype.ammo == AmmoType.Torpedo) {
						destroyProjectile = true;
						return;
					}

					if (closestHit.propObject != null) {
						closestHit.propObject.DirectInteract(PropInteractionClass.Impact, evenEarlierLastServerState.position, damage);
					}
					else if (prototype.projectileDamage) {
						// Direct fire: plain Hit by default; the aimed unit gets the stored damage
						// type; another unit can deflect only while nothing has deflected yet.
						// After a deflection, later hits carry Ricochet. A Deflect result here
						// records the unit, but the projectile still ends below.
						if (gunnerType == GunnerType.DirectFire) {
							DamageSystem.DamageType dmgType = DamageSystem.DamageType.Hit;
							if (closestHit.hitUnit == aimAtUnit) {
								dmgType = damageType;
							}
							else if (deflectUnit == null) {
								if (DamageSystem.CheckDeflection(closestHit.hitUnit, prototype, closestHit.hitUnit.damageSystem.GetAttackerDirection(launchPos), apcrDamage ? AmmoType.APFSDS : prototype.ammo)) {
									dmgType = DamageSystem.DamageType.Deflect;
								}
							}
							closestHit.hitUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, dmgType, damage, prototype.projectileType, DamageSystem.AttackerDirection.Side, prototype.highExplosiveRadius, deflectUnit != null? SpecialDamageType.Ricochet : specialDamage, apcrDamage ? AmmoType.APFSDS : prototype.ammo);
							if (dmgType == DamageSystem.DamageType.Deflect) {
								deflectUnit = closestHit.hitUnit;
								isDeflected = true;
							}
						}
						else {
							// Indirect fire deals Top damage; flame projectiles use the
							// FireThrower special type.
							closestHit.hitUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, damage, prototype.projectileType, DamageSystem.AttackerDirection.Top, prototype.highExplosiveRadius, prototype.projectileType == ProjectileType.Flame? SpecialDamageType.FireThrower : specialDamage); // NOTE: Top assumed because trajectory of high curving weapons is downwards at this point
						}
					}

					// Extra blasts at the hit point stack with the prototype's own area damage
					// below.
					if (improvedFirePower2Damage) {
						DamageSystem.AreaDamage(attackerUnit, DamageSystemPrototype.instance.firePower2Projectile, closestHit.hitPoint, closestHit.hitUnit, closestHit.propObject, specialDamage);
					}

					if (prototype.ammo == AmmoType.FragGrenade) {
						DamageSystem.AreaDamage(attackerUnit, DamageSystemPrototype.instance.addon4resources.fragGrenadeProjectilePrototypeForSecondaryExplosion, closestHit.hitPoint, closestHit.hitUnit, closestHit.propObject, specialDamage);
					}

					if (prototype.projectileDamage) {
						DamageSystem.AreaDamage(attackerUnit, prototype, closestHit.hitPoint, closestHit.hitUnit, closestHit.propObject, specialDamage);
					}
					else if (prototype.projectileType == ProjectileType.Smoke) {
						GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.smokePrototype, serverState.position, default(Quaternion), attackerUnit.state.player);
					}
					else if (prototype.projectileType == ProjectileType.SatchelCharge) {
						if (closestHit.hitUnit != null && closestHit.hitUnit.prototype.feedback.canSatchelChargeAttached && !closestHit.hitUnit.IsBuilding()) {
							ServerUnit satchelUnit = GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototypeAttached, serverState.position, default(Quaternion), attackerUnit.state.player);
							closestHit.hitUnit.moduleManager.AttachSatchelCharge(satchelUnit);
						}
						else {
							GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototype, serverState.position, default(Quaternion), attackerUnit.state.player);	
						}
					}

					// Both states are moved to the hit point, so effects and the client transform
					// end on the surface.
					serverState.position = closestHit.hitPoint;
					lastServerState.position = closestHit.hitPoint;
					destroyProjectile = true;
					if (closestHit.hitUnit == null) {
						hitBuilding = true;	// It's probably a wall / fence.
					}
					else if (closestHit.hitUnit.GetUnitType() == UnitType.Building) {
						hitBuilding = true;	
					}
					else if (closestHit.hitUnit.GetUnitType() == UnitType.Trench) {
						hitGround = true;
					}
					else {
						hitVehicle = true;
					}

					hitTerrain = false;
				}
			}

			// Ground reference for the next tick's terrain crossing; lastServerState will hold
			// this value after the next shift.
			serverState.terrainPoint = serverState.position;
			serverState.terrainPoint.y = height;
		}

		// Crossing below the surface moves the impact to a point computed by
		// ClosestPointsOnTwoLines from the ground line (previous to current terrain point) and the
		// flight line (previous to current position). When that call returns false, targetPos is
		// used.
		if (hitTerrain && serverState.position.y < height) {
			Vector3 lastPoint = Vector3.zero, positionPoint = Vector3.zero;

			Vector3 posDiff = serverState.terrainPoint - lastServerState.terrainPoint;
			Vector3 nTrajectoryDir = posDiff.normalized;
			if (Utils.ClosestPointsOnTwoLines(out positionPoint, out lastPoint, lastServerState.terrainPoint, nTrajectoryDir, lastServerState.position, (serverState.position - lastServerState.position).normalized)) {
				serverState.position = positionPoint;
			}
			else {
				serverState.position = targetPos;
			}

			bool damageAreaOfEffect = false;
			SurfaceTypes.TerrainType hitTerrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(serverState.position, true).terrain;

			// hit terrain or water?
			if (TerrainManager.GetHeight(serverState.position) < TerrainManager.GetWaterHeight(serverState.position)) {
				hitWater = true;

				// explode a little bit in terrain to have mud water effect
				if (TerrainTypeHelper.IsShallowWater(hitTerrainType)) {
					damageAreaOfEffect = true;
				}
			}
			else {
				// hit dry ground
				damageAreaOfEffect = true;
				// Dry-ground surface types choose the effect flag; the deep-water types and
				// Riverbed suppress the splash damage.
				switch (hitTerrainType) {
					case SurfaceTypes.TerrainType.Ice:
						hitIce = true;
						hitEffectOffset = Vector3.up * -0.4f;
						break;
					
					case SurfaceTypes.TerrainType.InfantryOnlyFord:
					case SurfaceTypes.TerrainType.Swamp:
					case SurfaceTypes.TerrainType.SwampWithLightVegetation:
					case SurfaceTypes.TerrainType.FordWithLightVegetation:
					case SurfaceTypes.TerrainType.OceanFord:
					case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
					case SurfaceTypes.TerrainType.SailableFord:
					case SurfaceTypes.TerrainType.SailableOceanFord:
					case SurfaceTypes.TerrainType.Ford:
						hitWater = true;
						break;
					
					case SurfaceTypes.TerrainType.DeepSand:
						hitSand = true;
						break;
					
					case SurfaceTypes.TerrainType.OceanDeepWater:
					case SurfaceTypes.TerrainType.SailableDeepWater:
					case SurfaceTypes.TerrainType.SailableOceanDeepWater:
					case SurfaceTypes.TerrainType.Riverbed:
						hitWater = true;
						hitEffectOffset = Vector3.up * -0.4f;
						damageAreaOfEffect = false; // no splash
						break;
					
					default:
						hitGround = true;
						break;
				}
			}

			// Same blast sequence as an intersection hit, centred on the impact point with
			// deflectUnit as the hit unit.
			if (damageAreaOfEffect) {
				if (improvedFirePower2Damage) {
					DamageSystem.AreaDamage(attackerUnit, DamageSystemPrototype.instance.firePower2Projectile, serverState.position, deflectUnit, null, specialDamage, weaponPrototype.explosionForceType);
				}

				if (prototype.ammo == AmmoType.FragGrenade) {
					DamageSystem.AreaDamage(attackerUnit, DamageSystemPrototype.instance.addon4resources.fragGrenadeProjectilePrototypeForSecondaryExplosion, serverState.position, deflectUnit, null, specialDamage, weaponPrototype.explosionForceType);
				}

				if (prototype.projectileDamage) {
					DamageSystem.AreaDamage(attackerUnit, prototype, serverState.position, deflectUnit, null, specialDamage, weaponPrototype.explosionForceType);	
				} 
				else if (prototype.projectileType == ProjectileType.Smoke) {
					GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.smokePrototype, serverState.position, default(Quaternion), attackerUnit.state.player);
				}
				else if (prototype.projectileType == ProjectileType.SatchelCharge) {
					GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototype, serverState.position, default(Quaternion), attackerUnit.state.player);
				}
			}
			// A torpedo entering water keeps running underwater instead of ending.
			if (prototype.ammo == AmmoType.Torpedo && hitWater) {
				OnTorpedoCollideWater();
			} else {
				destroyProjectile = true;
			}
		}

		// Flame projectiles leave a fire area only when they end on ground, buildings, vehicles or
		// infantry, and only after the attacker's minimum interval since its last fire area.
		if (destroyProjectile && prototype.projectileType == ProjectileType.Flame &&
		    GameLogic.instance.elapsedTime > attackerUnit.lastTimeFireAreaCreated + DamageSystemPrototype.instance.fireProperties.minTimeBetweenFireAreaCreations) {			
			if (hitGround || hitBuilding || hitVehicle || hitInfantry) {
				ServerFireManager.instance.AddFireArea(attackerUnit, TerrainManager.AlignToGround(serverState.position));
			}
		}
	}

	void OnTorpedoCollideWater()
	{
		// From the next tick ServerUpdate dispatches to UpdateUnderWater, and the range limit
		// starts counting for the torpedo.
		gunnerType = GunnerType.UnderWater;

		// Sends the impact flags and position so clients can show the water entry.
		GameLogic.instance.AddEvent(new OnCollideProjectileEvent(this, hitGround, hitWater, hitIce, hitSand, hitInfantry, hitVehicle, hitBuilding, serverState.position + hitEffectOffset, serverState.rotation, targetUnit == null ? null : targetUnit.clientUnit));
	}

	/// <summary>
	/// Flare movement rises at a steady speed, slows at 20 percent gravity once above
	/// flareSlowdownHeight over the terrain, then sinks with 10 percent gravity until reaching 3
	/// m/s downward. It drifts sideways while high and ends when it descends below half the
	/// slowdown height.
	/// </summary>
	void UpdateFlareFire() {
		// Sampled before the move, so all height tests use the ground under the start of this
		// tick.
		float height = TerrainManager.GetHeight(serverState.position);
		serverState.position += speedVector * GameLogic.serverFrameTime + 0.5f * new Vector3(0f, -trajectory.gravity, 0f) * Utils.Sqr(GameLogic.serverFrameTime);
		if (speedVector.y > 0.0f && serverState.position.y > height + flareSlowdownHeight) {
			speedVector.y -= 0.2f * trajectory.gravity * GameLogic.serverFrameTime;
		} else if (speedVector.y < 0.0f && speedVector.y > -3.0f) {
			speedVector.y -= 0.1f * trajectory.gravity * GameLogic.serverFrameTime;
		}
		float rotRatio = (speedVector.y > 0.0f) ? 0.5f : 0.4f;
		// Drift scales with vertical speed and varies with altitude; while rising, a faster sine
		// factor is added. E.g. slowdown height 40 enables drift above 4 m.
		if (serverState.position.y > height + 0.1f * flareSlowdownHeight) {
			float xOff = Mathf.Abs(speedVector.y) * rotRatio * Mathf.Sin(0.5f * serverState.position.y);
			float zOff = Mathf.Abs(speedVector.y) * rotRatio * Mathf.Sin(0.25f * serverState.position.y);
			if (speedVector.y > 0.0f) {
				xOff *= Mathf.Sin(10.0f * serverState.position.y);
				zOff *= Mathf.Sin(10.0f * serverState.position.y);
			}
			serverState.position.x += xOff * GameLogic.serverFrameTime;
			serverState.position.z += zOff * GameLogic.serverFrameTime;
		}
		serverState.rotation = Quaternion.FromToRotation(Vector3.forward, speedVector.normalized);
		serverState.rotation *= Quaternion.AngleAxis(additionalRotation, Vector3.right);
		additionalRotation += prototype.additionalRotationPerFrame;

		// With slowdown height 40 the flare ends once it sinks below 20 m over the terrain.
		if (speedVector.y < 0.0f && serverState.position.y < height + 0.5f * flareSlowdownHeight) {
			destroyProjectile = true;
		}
	}

	void DestroyProjectile() {
		// Reports the final surface flags and the offset impact position for client effects.
		GameLogic.instance.AddEvent(new OnDestroyProjectileEvent(this, hitGround, hitWater, hitIce, hitSand, hitInfantry, hitVehicle, hitBuilding, serverState.position + hitEffectOffset, serverState.rotation, targetUnit == null ? null : targetUnit.clientUnit));

		// Only marks the projectile; this method does not remove it from serverProjectiles.
		isDead = true;
	}

	/// <summary>
	/// Per-tick driver: shifts history, applies end conditions, resolves deflection, moves by
	/// gunnerType, handles detection, and pushes the result to the active transform.
	/// </summary>
	internal void ServerUpdate() {
		// Shifting first lets the movement routines sweep from two ticks back to the new position.
		evenEarlierLastServerState = lastServerState;
		lastServerState = serverState;

		int width = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;

		// Each axis, height included, is checked against half the map width with integer division;
		// width 1000 gives 500.
		if (Mathf.Abs(serverState.position.x) > width/2 || Mathf.Abs(serverState.position.y) > width/2 || Mathf.Abs(serverState.position.z) > width/2) {
			destroyProjectile = true;
		}

		SpecialDamageType specialDamage = critDamage? SpecialDamageType.GermanTurret : SpecialDamageType.NoSpecialDamage;

		// A value of -1 disables the range limit; torpedoes count distance only after entering
		// water.
		if (prototype.maxEffectivenessDistance != -1f && (prototype.ammo != AmmoType.Torpedo || gunnerType == GunnerType.UnderWater)) {
			// deal area damage for max effectiveness projectiles
			distanceTravelled += ((Vec2)evenEarlierLastServerState.position - (Vec2)serverState.position).magnitude;
			if (distanceTravelled > prototype.maxEffectivenessDistance) {
				destroyProjectile = true;
			}
		}
		
		// Reaching the detonation altitude bursts the projectile in the air with area damage and
		// ground effects.
		if (prototype.detonationAltitude > 0.0f && serverState.position.y >= prototype.detonationAltitude) {
			DamageSystem.AreaDamage(attackerUnit, prototype, serverState.position, null, null, specialDamage, weaponPrototype.explosionForceType);
			hitGround = true;
			destroyProjectile = true;
		}

		// Flags from the previous tick end the projectile before it moves again.
		if (destroyProjectile) {
			DestroyProjectile();
			return;
		}

		bool deflectHit = false;

		if (deflect) {
			// Hard projectiles bounce: the horizontal velocity turns 45 to 135 degrees to a random
			// side and tilts slightly down by 0.05 to 0.1 per unit of horizontal direction. The
			// original speed magnitude is kept.
			if ((prototype.properties & ProjectileProperties.Soft) == 0) {
				deflectHit = true;
				isDeflected = true;
				GameLogic.instance.AddEvent(new OnDeflectProjectileEvent(this, serverState.position, serverState.rotation));

				Vec2 speed2 = speedVector;
				if ( ServerRandom.Range(0, 2) == 0) {
					speed2 = Vec2.Rotate(speed2, ServerRandom.Range(45.0f, 135.0f));
				}
				else {
					speed2 = Vec2.Rotate(speed2, ServerRandom.Range(-135.0f, -45.0f));
				}

				Vector3 speed3 = speed2.normalized;
				speed3.y = -ServerRandom.Range(0.05f, 0.1f);
				speedVector = speed3.normalized * speedVector.magnitude; 
			} else {
				// Soft projectiles burst against the deflecting unit and end immediately, without
				// waiting for the next tick.
				if (prototype.projectileDamage) {
					DamageSystem.AreaDamage(attackerUnit, prototype, serverState.position, deflectUnit, null, specialDamage);	
				} 
				hitVehicle = true;
				DestroyProjectile();
				return;
			}

			deflect = false;
			targetUnit = null; // NOTE: all further damage dealt is area damage, so ignore targetUnit from now on
		}


		// Gunner types not listed here do not move.
		switch (gunnerType) {
			case GunnerType.DirectFire:
			case GunnerType.IndirectFire:
			case GunnerType.Grenade:
				UpdateIndirectFire();
				break;
			case GunnerType.FlareFire:
				UpdateFlareFire();
				break;
			case GunnerType.RocketPropulsion:
				UpdateRocketFire();
				break;
			case GunnerType.UnderWater:
				UpdateUnderWater();
				break;
		}

		if (!isDetectedByLocalPlayer) {
			// Detection is retried after the move; the create event is sent once, on the first
			// tick the local player detects it.
			isDetectedByLocalPlayer = prototype.alwaysVisible ||  MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(serverState.position);
			if (!isDetectedByLocalPlayer && projectileProximity != null) {
				projectileProximity.ServerUpdate();
			}

			if (isDetectedByLocalPlayer) {
				GameLogic.instance.AddEvent(new OnCreateProjectileEvent(this, serverState.position, serverState.rotation));
			}
		}

		if (isDeflected) {
			// On the bounce tick the deflected transform starts at the previous position, so
			// client motion begins at the bounce point; the original transform stops updating.
			if (deflectHit) {
				serverTransformDeflected.SetPositionAndRotation(lastServerState.position, serverState.rotation);
				serverTransformDeflected.ServerStart();
			}
			serverTransformDeflected.SetPositionAndRotation(serverState.position, serverState.rotation);
			serverTransformDeflected.FinishServerFrame();
		}
		else {
			serverTransform.SetPositionAndRotation(serverState.position, serverState.rotation);
			serverTransform.FinishServerFrame();
		}
	}

	/// <summary>
	/// Underwater torpedo movement turns toward a level heading along horizontalDir, runs forward
	/// at underwaterSpeed, and settles toward underwaterDepth below the wave surface. It ends on
	/// the first unit or prop it meets.
	/// </summary>
	void UpdateUnderWater() {
		float waterHeight = TerrainManager.GetWaterHeightWithWaves(serverState.position);
		float depth = waterHeight - prototype.underwaterDepth;

		Quaternion horizontalRotation;
		Angle launchAngle = Angle.FromDir(horizontalDir);
		horizontalRotation = Quaternion.AngleAxis(launchAngle.degrees, Vector3.up);

		float turnStepSpeed = prototype.underwaterTurningSpeed * GameLogic.serverFrameTime;
		serverState.rotation = Quaternion.RotateTowards(serverState.rotation, horizontalRotation, turnStepSpeed);

		// Leveling latches the first time the torpedo is deeper than the threshold below the
		// cruise depth; until then its depth changes only with its heading.
		bool leavingStart = serverState.position.y < depth - prototype.levelThreshold;
		if (leavingStart) {
			leveling = true;
		}

		Vector3 projected;
		Vector3 projectedForward = serverState.rotation * Vector3.forward;
		projected = (projectedForward).normalized;
		serverState.position += projected * prototype.underwaterSpeed * GameLogic.serverFrameTime;

		// move downwards if leaving
		if (leveling) {
			float levelStepSpeed = prototype.levelSpeed * GameLogic.serverFrameTime;
			// Moves depth by at most levelSpeed * dt per tick toward the cruise depth.
			serverState.position.y = Mathf.MoveTowards(serverState.position.y, depth, levelStepSpeed);
		}

		float closestDist = float.MaxValue;
		GameLogic.IntersectHit closestHit = new GameLogic.IntersectHit();

		// No distance filters and no aircraft flag apply here; the hit nearest the launch point
		// wins.
		GameLogic.IntersectHit[] hits = GameLogic.instance.IntersectTargets(evenEarlierLastServerState.position, serverState.position, new ServerUnit[]{attackerUnit, attackerUnit.ownerUnit, deflectUnit});

		foreach (GameLogic.IntersectHit hit in hits) {
			float hitDist = (hit.hitPoint - launchPos).sqrMagnitude;
			if (hitDist < closestDist) {
				closestDist = hitDist;
				closestHit = hit;
			}	
		}

		if (hits.Length > 0) {
			if (closestHit.hitUnit != null || closestHit.propObject != null) {

				// Uses base damage only; none of the bonuses from UpdateIndirectFire apply.
				int damage = prototype.damage;
				SpecialDamageType specialDamage = critDamage ? SpecialDamageType.GermanTurret : SpecialDamageType.NoSpecialDamage;

				if (closestHit.propObject != null) {
					closestHit.propObject.DirectInteract(PropInteractionClass.Impact, evenEarlierLastServerState.position, damage);
				}
				else if (prototype.projectileDamage) {
					closestHit.hitUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, damage, prototype.projectileType, DamageSystem.AttackerDirection.Top, prototype.highExplosiveRadius, prototype.projectileType == ProjectileType.Flame? SpecialDamageType.FireThrower : specialDamage);
				}
				if (prototype.projectileDamage) {
					DamageSystem.AreaDamage(attackerUnit, prototype, closestHit.hitPoint, closestHit.hitUnit, closestHit.propObject, specialDamage);
				}
					

				serverState.position = closestHit.hitPoint;
				lastServerState.position = closestHit.hitPoint;
				destroyProjectile = true;
				if (closestHit.hitUnit == null) {
					hitBuilding = true;	// It's probably a wall / fence.
				}
				else if (closestHit.hitUnit.GetUnitType() == UnitType.Building) {
					hitBuilding = true;	
				}
				else if (closestHit.hitUnit.GetUnitType() == UnitType.Trench) {
					hitGround = true;
				}
				else {
					hitVehicle = true;
				}
			}
		}
	}

	/// <summary>
	/// Solves the initial vertical speed so that a shot with constant horizontal speed reaches
	/// targetPos in flightTime = horizDist / speed. Expects a nonzero horizontal distance and
	/// speed, since flightTime is divided by.
	/// </summary>
	internal static TrajectoryParams CalculateTrajectory(Vector3 launchPos, Vector3 targetPos, float minAngle, float maxAngle, float speed, float baseGravity) {

		// Conversion to Vec2 keeps only the horizontal components.
		Vec2 launchPlanePos = launchPos;
		Vec2 launchPlaneTarget = targetPos;

		float horizDist = (launchPlaneTarget - launchPlanePos).magnitude;
		float vDiff = targetPos.y - launchPos.y;
		float flightTime = horizDist / speed;
		// Init your vertical speed such as if gravity was null
		float vSpeed = (vDiff + 0.5f * baseGravity * Utils.Sqr(flightTime)) / flightTime;
		// Calculate the angle using your launch speed and vertical speed
		float launchAngle = Mathf.Atan2(vSpeed, speed) * Mathf.Rad2Deg;
		// Set the gravity accordingly using the min/max angles
		float gravity = baseGravity;
		// Out of range: the angle is clamped, vSpeed is rederived, and gravity is solved so the
		// target is still reached at t. With a 3 degree limit the example gives vSpeed about 5.24
		// and gravity 2 * 10.48 / 4, about 5.24.
		if (launchAngle < minAngle || launchAngle > maxAngle) {
			launchAngle = (launchAngle < minAngle) ? minAngle : maxAngle;
			vSpeed = Mathf.Tan(launchAngle * Mathf.Deg2Rad) * speed;
			gravity = -2.0f * ((vDiff - vSpeed * flightTime) / Utils.Sqr(flightTime));
		}
		return new TrajectoryParams { launchAngle = launchAngle, vSpeed = vSpeed, gravity = gravity };
	}
}
