/*
 * Runs one unit's server-side damage model: hit chance and scatter when it fires, the pipeline
 * that turns an incoming hit into HP loss, death handling and reporting, and per-tick timers for
 * combat state, fortification, regeneration and suffering. ServerStart binds the instance to its
 * unit and must run before ServerUpdate or any other instance method, because they read the
 * prototype and unit it stores. HP lives in unit.state.hp as a fraction of full HP, so one HP
 * point is 1 / GetFullHP(). Shoot returns a DamageType, the same enum TakeDamage accepts. The
 * static helpers (area damage, ram, charges) route every hit through the target's own TakeDamage.
 * Badge counters are kept on the owning Player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;
using static Kite.Physics2D.World;

/// <summary>
/// One instance per unit. Timers are counted in server ticks and converted from prototype seconds
/// by multiplying by GameLogic.serverFPS.
/// </summary>
public class DamageSystem
{
    //Optimal range / weapon max range
    const float referenceOptimalRangeRatio = 0.8f; 
    
    //Size is based on this tank
    const float vehicleReferenceSize = 2.67f;
    /// <summary>
    /// Shoot uses this divisor when the projectile validates infantry as a primary target type, and
    /// the vehicle size otherwise. A target's size is divided by it and then squared, so a target
    /// twice the reference size is four times as likely to be hit.
    /// </summary>
    const float infantryReferenceSize = 0.5f;

	/// <summary>
	/// CalculateSecondaryHitEffect maps Hit to the normal table and Crit to the crit table; Miss,
	/// Deflect and Block all use the zero table.
	/// </summary>
	internal enum DamageType 
	{
		Miss,
		Deflect,
		Block,
		Hit,
		Crit
	}

    /// <summary>
    /// GetAttackerDirection only ever returns Front, Back, Right or Left. TakeDamage keeps Top as
    /// passed and recomputes every other value, but it still checks the passed-in Bottom to skip
    /// armor. Side and Bottom have no armor or fortification entry.
    /// </summary>
    internal enum AttackerDirection
    {
        Front,
        Right,
        Left,
        Back,
        Side,
        Top,
        Bottom
    }

    /// <summary>
    /// Picks the zero, normal or crit sub-table in GetSecondaryTable.
    /// </summary>
    internal enum DamageStrength
    {
        Zero,
        Normal,
        Crit
    }
    
    /// <summary>
    /// Order matters: CalculateSecondaryHitEffect walks these values in declared order and
    /// subtracts each probability from a single roll, so reordering changes which effect a given
    /// roll selects. Explosion has no case of its own there and reads the explosion probability
    /// through the default branch.
    /// </summary>
    internal enum SecondaryDamageType
    {
        Track,
        Engine,        
        Crew,         
        Gun,          
        Explosion,
        MininumDamage,
        None
    }

    /// <summary>
    /// Shared DamageSystemPrototype.instance, cached in ServerStart.
    /// </summary>
    DamageSystemPrototype prototype;
    ServerUnit unit;
    string debugDamageText;

    /// <summary>
    /// Shared tick counter for HealthRegeneration, HealthRegenerationForCruiser and Suffering.
    /// ServerUpdate runs at most one of them per tick for this unit, so they don't compete for it.
    /// </summary>
    int damageSystemTimer;        
    /// <summary>
    /// Ticks since the last SetOutOfCombat call. While the unit is in combat, ServerUpdate compares
    /// it to outOfCombatTime.
    /// </summary>
    int outOfCombatTimer;        
    /// <summary>
    /// Ticks since the last SetShooting call. The unit stops counting as shooting once this reaches
    /// shootingTime.
    /// </summary>
    int ceaseFireTimer;  
    /// <summary>
    /// Cooldown in ticks that limits how often UnitAttacked makes this unit and its neighbours lie
    /// down.
    /// </summary>
    int warningSignalTimer;      
    /// <summary>
    /// Squared once in ServerStart so UnitAttacked can compare it with sqrMagnitude and skip a
    /// square root.
    /// </summary>
    float maxWarningRangeSqr;      
    /// <summary>
    /// Separate cooldown for the minimap "attacked" event, so it can repeat on a different period
    /// than the lay-down warning.
    /// </summary>
    int attackedMinimapWarningRepeatTimer;      
    /// <summary>
    /// Set by the BattlefieldPillager revive. While it is above zero, TakeDamage ignores every hit.
    /// </summary>
    int tempInvulnerableTimer;

    /// <summary>
    /// Stored as fractions (prototype percent / 100) and used only in Shoot's burst formula.
    /// </summary>
    float burstMinChance;
    float burstMaxChance;

    /// <summary>
    /// Count of consecutive enemy AP deflections for the SteelWall badges. steelWallTimer is the
    /// 300-tick window that keeps the streak alive.
    /// </summary>
    int steelWall;
    int steelWallTimer;

    /// <summary>
    /// Only ever overwritten with a non-null attacker. Suffering uses it to credit the kill when a
    /// unit bleeds out after the hit itself.
    /// </summary>
    ServerUnit lastAttacker;

    /// <summary>
    /// Updated by every TakeDamage call that gets past the early exit, including calls with a null
    /// attacker.
    /// </summary>
    internal Vector3 lastAttackerPosition;

    /// <summary>
    /// Must run once before ServerUpdate. It caches the prototype and unit and derives per-tick
    /// rates from prototype values given in seconds and percents.
    /// </summary>
    internal void ServerStart(ServerUnit unit)
    {
        prototype = DamageSystemPrototype.instance;
        this.unit = unit;
        
        // Squared once here so UnitAttacked can compare squared distances each time.
        maxWarningRangeSqr = Utils.Sqr(prototype.warningSignalRange);
         
        debugDamageText = unit.prototype.prototypeName +" is died because: ";

        // Bunkers are checked first, so a unit flagged as both starts with only its bunker state
        // full. Both kinds start fully fortified instead of building up.
        if (unit.state.isFortifiedBunker)
        {
            unit.state.fortifiedBunkerState = 1.0f;
        }
        else if(unit.state.isFortified)
        {
            unit.state.fortifiedState = 1.0f;
        }

        // Fraction of fortification gained or lost per tick, so going from 0 to 1 takes
        // fortifyTime. Example: frame time 0.1 and fortifyTime 5 give 0.02 per tick, which is 50
        // ticks.
        fortifySpeed = (GameLogic.serverFrameTime / DamageSystemPrototype.instance.fortifyTime);

        secondaryAttackTableType = unit.prototype.secondaryAttackTableType;

        // Prototype values are percents; Shoot works with fractions.
        burstMaxChance = DamageSystemPrototype.instance.burstMaxChance /100f;
        burstMinChance = DamageSystemPrototype.instance.burstMinChance /100f;
    }

    /// <summary>
    /// Per-tick update. It counts down cooldowns, advances fortification, ends combat and shooting
    /// states after their timeouts, and runs regeneration or suffering depending on unit kind.
    /// </summary>
    internal void ServerUpdate()
    {
        // Countdown timers stop at zero. Checks elsewhere treat values of zero or below as
        // expired.
        if (warningSignalTimer > 0)
        {
            warningSignalTimer--;
        }
        if (attackedMinimapWarningRepeatTimer > 0)
        {
            attackedMinimapWarningRepeatTimer--;
        }
        if (steelWallTimer > 0)
        {
            steelWallTimer--;
        }

        // Unlike the other timers, this one is in seconds (it is decremented by frame time), so it
        // can end slightly below zero.
        if (unit.state.smokeAffectionTimer > 0.0f)
        {
            unit.state.smokeAffectionTimer -= GameLogic.serverFrameTime;
        }

        // Once protection HP is used up, both fortification kinds are removed at once with no
        // gradual decay. This is how DamageFortification's wear finally ends a fortification.
        if(unit.state.protectionHp <= 0.0f)
        {
            unit.state.isFortified = false;
            unit.state.fortifiedState = 0.0f;

            unit.state.isFortifiedBunker = false;
            unit.state.fortifiedBunkerState = 0.0f;
        }
        else
        {
            // A bunker only builds up while it has a driver that is not moving. With no driver it
            // stays where it is, unlike the plain fortification below.
            if (unit.state.isFortifiedBunker && unit.state.fortifiedBunkerState < 1.0f)
            {
                if (unit.currentDriver != null && !unit.currentDriver.syncState.isMoving)
                {
                    if (unit.state.fortifiedBunkerState < 1.0f)
                    {
                        unit.state.fortifiedBunkerState += fortifySpeed;
                    }
                    // Clamped to exactly 1.0 because ApplyFortifiedDamageMultiplier and
                    // DamageFortification test for equality with 1.0.
                    if (unit.state.fortifiedBunkerState > 1.0f)
                    {
                        unit.state.fortifiedBunkerState = 1.0f;
                    }
                }
            }
            else if (!unit.state.isFortifiedBunker && unit.state.fortifiedBunkerState > 0.0f)
            {
                // After the bunker flag is cleared, the state decays at the same rate as it grew
                // and is clamped at 0.
                unit.state.fortifiedBunkerState -= fortifySpeed;
                if (unit.state.fortifiedBunkerState < 0.0f)
                {
                    unit.state.fortifiedBunkerState = 0.0f;
                }
            }


            if (unit.state.isFortified && unit.state.fortifiedState < 1.0f)
            {
                // Plain fortification also builds when there is no driver at all, and stops only
                // while a driver is moving.
                if (unit.currentDriver == null || !unit.currentDriver.syncState.isMoving)
                {
                    if (unit.state.fortifiedState < 1.0f)
                    {
                        unit.state.fortifiedState += fortifySpeed;
                    }
                    if (unit.state.fortifiedState > 1.0f)
                    {
                        unit.state.fortifiedState = 1.0f;
                    }
                }
            }
            else if (!unit.state.isFortified && unit.state.fortifiedState > 0.0f)
            {
                // Same decay and clamp as the bunker state.
                unit.state.fortifiedState -= fortifySpeed;
                if (unit.state.fortifiedState < 0.0f)
                {
                    unit.state.fortifiedState = 0.0f;
                }
            }
        }
        
        if (tempInvulnerableTimer > 0)
        {
            tempInvulnerableTimer--;
        }

        // Example: outOfCombatTime 10 at 30 FPS means 300 ticks with no SetOutOfCombat(false) call
        // before the unit drops out of combat. Shooting or being hit resets the counter.
        if (unit.state.isOutOfCombat == false)
        {
            outOfCombatTimer++;

            if (outOfCombatTimer >= prototype.outOfCombatTime * GameLogic.serverFPS)
            {
                SetOutOfCombat(true);
            }
        }

        // The shooting flag lapses shootingTime seconds after the last SetShooting(true), because
        // each shot resets ceaseFireTimer.
        if (unit.state.isShooting)
        {
            ceaseFireTimer++;
            if (ceaseFireTimer >= prototype.shootingTime * GameLogic.serverFPS)
            {
                SetShooting(false);
            }
        }

        // Cruisers repair through a skill, infantry either suffer or regenerate themselves, and
        // every other unit regenerates its stored infantry crew.
        if (unit.prototype.watercraftType == WatercraftType.Cruiser)
        {
            HealthRegenerationForCruiser();
        }
        else if (unit.prototype.type == UnitType.Infantry)
        {
            // Suffering takes priority. Regeneration needs the unit to be out of combat, not
            // suffering, and not intact-dead.
            if (unit.state.isSuffering && !unit.state.isInvulnerable)
            {
                Suffering();
            }
            else if (unit.state.isOutOfCombat && !unit.state.isSuffering && !unit.state.isIntactDead)
            {
                HealthRegeneration();
            }

            // Checked after this tick's HP changes, so a unit that regenerated above the suffer
            // limit is not flagged, and one already suffering is not flagged again.
            if (unit.state.isSuffering == false && IsInSufferCondition() && unit.state.hp > 0)
            {
                SetSuffering(true);
            }
        }
        else
        {
            HealthRegenerationForNotActiveStoredCrew();
        }
    }

    /// <summary>
    /// Only infantry crew that are alive and not active get regenerated here. They use their own
    /// DamageSystem, and so their own timer.
    /// </summary>
    void HealthRegenerationForNotActiveStoredCrew()
    {
        for (int i = 0, iMax = unit.crewManager.units.Count; i < iMax; i++)
        {
            ServerUnit crew = unit.crewManager.units[i];

            if (crew.prototype.type != UnitType.Infantry || crew.isDead || crew.isActive)
            {
                continue;
            }
            crew.damageSystem.HealthRegeneration();
        }
    }

    /// <summary>
    /// Adds one HP point per regenTime seconds, capped at full. Example: full HP 50, regenTime 2 at
    /// 30 FPS gives +0.02 every 60 ticks.
    /// </summary>
    void HealthRegeneration()
    {
        damageSystemTimer++;
        if (damageSystemTimer >= prototype.regenTime * GameLogic.serverFPS)
        {
            unit.state.hp += 1.0f / unit.GetFullHP();
            if (unit.state.hp > 1.0f)
            {
                unit.state.hp = 1.0f;
            }
            damageSystemTimer = 0;
        }
    }

    /// <summary>
    /// Runs only when the owning player has the RepairPacific skill. Every repairRegenTime seconds
    /// it adds repairRegenHP percent, but only while HP is below sufferLimitForFieldMedic percent,
    /// and never repairs past that limit.
    /// </summary>
    void HealthRegenerationForCruiser()
    {
        if(!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.RepairPacific))
        {
            return;
        }

        // The timer keeps counting while HP is at or above the limit and is reset only after a
        // repair. A cruiser that drops below the limit after a long time at full health is
        // repaired on the very next tick.
        damageSystemTimer++;
        float repairLimit = SkillSystemPrototype.instance.addon4SkillParams.sufferLimitForFieldMedic / 100.0f;
        if (damageSystemTimer >= SkillSystemPrototype.instance.addon2SkillParams.repairRegenTime * GameLogic.serverFPS && unit.state.hp < repairLimit)
        {
            unit.state.hp += (SkillSystemPrototype.instance.addon2SkillParams.repairRegenHP / 100.0f);
            if (unit.state.hp > repairLimit)
            {
                unit.state.hp = repairLimit;
            }
            
            damageSystemTimer = 0;
        }

    }

    void Suffering()
    {
        // Captured before the drain, so the death statistics, death event and voice line fire only
        // on the tick where HP first reaches zero or below.
        bool wasAlive = unit.state.hp > 0;
        // Drains one HP point every sufferHPLoseTime seconds. Units protected from damage keep
        // their HP, but the timer still resets.
        damageSystemTimer++;
        if (damageSystemTimer >= prototype.sufferHPLoseTime * GameLogic.serverFPS)
        {
            if (!unit.IsProtectedFromDamage())    
            {
                unit.state.hp -= 1.0f / unit.GetFullHP();
            }

            // The death reports fire when HP reaches 0 or drops below it.
            if (unit.state.hp <= 0)
            {
                if (wasAlive)
                {
                    MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, unit);
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(lastAttacker, unit));
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Damage, VoiceLibrary.ReportCause.StatusDead, VoiceLibrary.ReportChannel.Variable, false));
                }
                // Clamped so later checks that compare HP with zero by equality keep working.
                unit.state.hp = 0;
            }
            
            damageSystemTimer = 0;
        }
    }

    /// <summary>
    /// Explosion at a point. It gathers units within highExplosiveRadius from the unit grid, hits
    /// each unit's active infantry crew, then the unit itself, optionally hits physics bodies,
    /// tramples terrain and emits a visual event. The crew loop runs before the skip check, so the
    /// crew of skipThisUnit are still hit even though that unit is not.
    /// </summary>
    internal static void AreaDamage(ServerUnit attackerUnit, ProjectilePrototype prototype, Vector3 position, ServerUnit skipThisUnit, PropObject skipThisProp = null, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        List<ServerUnit> unitList = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround((Vec2)position, prototype.highExplosiveRadius);
        foreach (var potentialTarget in unitList)
        {
            for (int i = 0, iMax = potentialTarget.crewManager.units.Count; i < iMax; i++)
            {
                var unit = potentialTarget.crewManager.units[i];
                // Only live, active infantry crew take area damage here. Vehicles carried as crew
                // are skipped.
                if (unit == null || unit.isDestroyed || unit.isDead || !unit.isActive)
                {
                    continue;
                }
                if (unit.prototype.type != UnitType.Infantry)
                {
                    continue;
                }
                ApplyAreaDamage(attackerUnit, unit, prototype, position, specialDamageType, explosionForceType);
            }
            
            if (potentialTarget == skipThisUnit)
            {
                continue;
            }

            ApplyAreaDamage(attackerUnit, potentialTarget, prototype, position, specialDamageType, explosionForceType);
        }

        // Physics bodies are hit only for projectiles flagged Physics2D_AOE. Those bodies use
        // penetration depth instead of distance from the centre.
        if (Utils.HasFlag(prototype.properties, ProjectileProperties.Physics2D_AOE))
        {
            AreaDamagePhysicalUnits(attackerUnit, skipThisUnit, prototype, position, specialDamageType, explosionForceType);
        }

        // Flame projectiles don't trample terrain. All other types pass their damage and radius to
        // the terrain manager.
        if (prototype.projectileType != ProjectileType.Flame)
        {
            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrample(new InteractionInfo(position, prototype.highExplosiveRadius, prototype.damage, attackerUnit, prototype.projectileType, specialDamageType), skipThisUnit, skipThisProp, false);
        }

        if (prototype.projectileType == ProjectileType.AP || prototype.projectileType == ProjectileType.HE)
        {
            // The event marks a heavy impact when the projectile's base damage exceeds
            // heavyImpactThreshold.
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAreaDamageEvent(position, prototype.highExplosiveRadius, prototype.damage > DamageSystemPrototype.instance.heavyImpactThreshold));
        }
    }

    /// <summary>
    /// Convenience overload: distance is measured from the blast point to the target's server
    /// position.
    /// </summary>
    static void ApplyAreaDamage(ServerUnit attackerUnit, ServerUnit targetUnit, ProjectilePrototype prototype, Vector3 position, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        float distance = (position - targetUnit.ServerPosition).magnitude;
        ApplyAreaDamage(attackerUnit, targetUnit, prototype, position, distance, specialDamageType, explosionForceType);
    }

    /// <summary>
    /// Linear falloff from full damage at the centre down to minimumAreaDamage percent of it at the
    /// edge; targets at or beyond the radius take nothing. Example: damage 100, minimumAreaDamage
    /// 20, radius 5, distance 2.5 gives min 20 and 20 + 80 × 0.5 = 60, truncated to int. Side is
    /// passed as direction, but TakeDamage replaces it with the real direction from the blast
    /// point.
    /// </summary>
    static void ApplyAreaDamage(ServerUnit attackerUnit, ServerUnit targetUnit, ProjectilePrototype prototype, Vector3 position, float distance, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        if (distance < prototype.highExplosiveRadius)
        {
            float min = (prototype.damage * 0.01f) * DamageSystemPrototype.instance.minimumAreaDamage;
            float dmg = min + (prototype.damage - min) * (1 - distance / prototype.highExplosiveRadius);

            targetUnit.damageSystem.TakeDamage(attackerUnit, position, DamageSystem.DamageType.Hit, (int)dmg, prototype.projectileType, DamageSystem.AttackerDirection.Side, prototype.highExplosiveRadius, specialDamageType, AmmoType.Bullet, explosionForceType);
        }
    }

    /// <summary>
    /// Penetration is turned into an effective distance (radius minus penetration), so deeper
    /// overlap means more damage. Example: radius 5 and penetration 4 are treated as distance 1.
    /// </summary>
    static void AreaDamagePhysicalUnits(ServerUnit attackerUnit, ServerUnit skipThisUnit, ProjectilePrototype pPrototype, Vector3 position, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        float heRad = pPrototype.highExplosiveRadius;
        MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AreaAffectBodies((Vec2)position, heRad, skipThisUnit, (unit, penetration) =>
        {
            ApplyAreaDamage(attackerUnit, unit, pPrototype, position, heRad - penetration, specialDamageType, explosionForceType);
        });
    }

    /// <summary>
    /// Collision between two units. Both damage each other with the same amount, both usually lose
    /// their tracks, and ground vehicles are pushed apart.
    /// </summary>
    internal void Ram(ServerUnit attackerUnit, ServerUnit targetUnit)
    {
        // Units immune to critical damage and sliders keep their tracks.
        if (!attackerUnit.state.isImmuneToCritical && !attackerUnit.IsSlider())
        {
            attackerUnit.state.trackDamaged = true;
        }

        if (!targetUnit.state.isImmuneToCritical && !targetUnit.IsSlider())
        {
            targetUnit.state.trackDamaged = true;
        }

        // The attacker's side is its current HP in points scaled by ramDamageMultiplier. The
        // target's side is its plain current HP in points.
        int attackerCurrentHP = (int)(attackerUnit.state.hp * attackerUnit.GetFullHP() * SkillSystemPrototype.instance.skillParams.ramDamageMultiplier);
        int targetCurrentHP = (int)(targetUnit.state.hp * targetUnit.GetFullHP());
        
        // The +1 makes the weaker side's damage exceed its remaining HP. Example: attacker 300 ×
        // 1.0 and target 200 give 201 to both before TakeDamage's later steps, so the target dies
        // and the attacker keeps 99.
        int ramDamage = Mathf.Min(attackerCurrentHP, targetCurrentHP) + 1;

        // RAM damage skips ApplyDamageModifiers and armor in TakeDamage. The target is hit first,
        // then the attacker, each crediting the other.
        targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, ramDamage, ProjectileType.AP, DamageSystem.AttackerDirection.Side, 0.0f, SpecialDamageType.RAM, AmmoType.Bullet, ExplosionForceType.NoExplosion);
        attackerUnit.damageSystem.TakeDamage(targetUnit, targetUnit.ServerPosition, DamageSystem.DamageType.Hit, ramDamage, ProjectileType.AP, DamageSystem.AttackerDirection.Side, 0.0f, SpecialDamageType.RAM, AmmoType.Bullet, ExplosionForceType.NoExplosion);
        
        if (targetUnit.IsGroundVehicle())
        {
            // Impulse of fixed magnitude 6 along the line between the two units, pushing each
            // vehicle away from the other.
            Vector3 impulse = (targetUnit.ServerPosition - attackerUnit.ServerPosition).normalized * 6f;
            (targetUnit.serverModel as VehicleServerModel).AddImpulse(impulse, VehicleServerModel.ImpulseReason.Impact);
        }

        if (attackerUnit.IsGroundVehicle())
        {
            Vector3 impulse = (attackerUnit.ServerPosition - targetUnit.ServerPosition).normalized * 6f;
            (attackerUnit.serverModel as VehicleServerModel).AddImpulse(impulse, VehicleServerModel.ImpulseReason.Impact);
        }

        // Units killed by a ram are flagged with disableWalkingDead.
        if (targetUnit.state.hp == 0)
        {
            targetUnit.disableWalkingDead = true;
        }

        if (attackerUnit.state.hp == 0)
        {
            attackerUnit.disableWalkingDead = true;
        }

        attackerUnit.AddEvent(new OnRamEvent(targetUnit));
    }

    /// <summary>
    /// Deals just enough damage to drop the target a tenth of full HP below the suffer limit,
    /// measured before modifiers. Example: sufferLimit 30, HP 0.8, full HP 100 gives (0.8 − 0.3 +
    /// 0.1) × 100 = 60. Targets already below the limit are not hit.
    /// </summary>
    internal void BanzaiCharge(ServerUnit attackerUnit, ServerUnit targetUnit)
    {
        float suffer = prototype.sufferLimit / 100.0f;
        
        if (targetUnit.state.hp >= suffer)
        {
            targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, (targetUnit.state.hp - suffer + 0.1f) * targetUnit.GetFullHP(), ProjectileType.Bullet, DamageSystem.AttackerDirection.Front, 0.0f, SpecialDamageType.BanzaiCharge, AmmoType.Bullet, ExplosionForceType.NoExplosion);
        }
    }

    /// <summary>
    /// Sets its own HP to 0 before exploding. The blast passes no skip unit, so it reaches the
    /// charge itself, but TakeDamage then returns early because its HP is already zero.
    /// </summary>
    internal void DetonateBombCharge(UnitType type)
    {
        unit.state.hp = 0;
        if(type == UnitType.TNT)
        {
            AreaDamage(unit, DamageSystemPrototype.instance.tntProjectile, unit.ServerPosition, null);
        }
        else if (type == UnitType.SatchelCharge)
        { 
            AreaDamage(unit, DamageSystemPrototype.instance.satchelChargeProjectile, unit.ServerPosition, null);
        }
    }

    /// <summary>
    /// Decides the result of firing at a unit. A hit chance built from target size, range, aim or
    /// tracking and skills is added to the weapon's controlledRandom, and the shot hits only once
    /// that accumulator reaches 1. This spreads hits evenly instead of rolling dice each time. It
    /// also refreshes combat and shooting state and sets up scatter for misses and lobbed weapons.
    /// </summary>
    internal DamageType Shoot(ServerWeapon weapon, ServerUnit target, ProjectilePrototype projectilePrototype, AmmoType ammoType)
    {
        SetOutOfCombat(false);

        if (!IsSilentWeapon(weapon.weaponInfo.gunnerType))
        {
            SetShooting(true);
        }

        DamageType damageType = DamageType.Hit;
        // Shooting at itself, or at a target at the exact same position, returns Hit before any
        // roll and leaves controlledRandom unchanged. The zero-distance check also keeps the range
        // formula from dividing by zero.
        if (unit == target)
        {
            return damageType;
        }

        float distToTarget = (target.ServerPosition - unit.ServerPosition).magnitude;

        if (distToTarget == 0.0f)
        {
            return damageType;
        }

        float refSizeRatio = projectilePrototype.ValidatePrimaryTargetType(UnitType.Infantry) ? infantryReferenceSize : vehicleReferenceSize;
        
        // Example: a target of size 5.34 against the vehicle reference 2.67 gives (2)² = 4.
        float random = Utils.Sqr(target.GetSize() / refSizeRatio);

        float referenceOptimalRangeRatioTemp = !unit.state.elite ? referenceOptimalRangeRatio : 1.0f;

        // Single-shot weapons scale with the squared ratio of optimal range to distance. Example:
        // max range 100, ratio 0.8, distance 40 gives (80 / 40)² = 4, and the factor falls below 1
        // beyond 80.
        if (weapon.weaponInfo.burstCount == 1)
        {
            random *= Utils.Sqr(weapon.gunner.GetMaxRange() * referenceOptimalRangeRatioTemp / distToTarget);
        }
        else
        {
            // Burst weapons scale linearly from burstMaxChance at point blank to burstMinChance at
            // optimal range, and keep falling past it. Example: max 0.9, min 0.3, distance 40,
            // optimal 80 gives 0.9 − 0.6 × 0.5 = 0.6.
            random *= burstMaxChance - (burstMaxChance - burstMinChance) * distToTarget / (weapon.gunner.GetMaxRange() * referenceOptimalRangeRatioTemp);
        }

        bool trainingSkill = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.InfantryTraining, unit.prototype.subtype);

        // A moving target uses the weapon's track value, a still one its aim value. The
        // InfantryTraining skill adds the matching bonus percent as a fraction.
        if (target.state.currentDriverState.IsValid() && target.state.currentDriverState.isMoving)
        {
            random *= weapon.weaponInfo.track + (!trainingSkill ? 0 : SkillSystemPrototype.instance.skillParams.infantryTrainingTrackBonus / 100f);
        }
        else
        {
            random *= weapon.weaponInfo.aim + (!trainingSkill ? 0 : SkillSystemPrototype.instance.skillParams.infantryTrainingAimBonus / 100f);
        }
        
        // Direction is worked out from the target's point of view, so deflection reads the armor
        // facing the shooter.
        AttackerDirection attackerDirection = target.damageSystem.GetAttackerDirection(unit.ServerPosition);

        // Accumulated hit chance. Example: 0.4 per shot gives 0.4 miss, 0.8 miss, 1.2 hit, then
        // 0.2 carries over.
        weapon.controlledRandom += random;

        // Mines always hit, and indirect fire always reports Miss (its effect comes from where the
        // scatter lands). Deflection is only checked for shots that would otherwise hit.
        if (weapon.weaponInfo.gunnerType == GunnerType.Mine)
        {
            damageType = DamageType.Hit;
        }
        else if (weapon.controlledRandom < 1.0f || weapon.weaponInfo.gunnerType == GunnerType.IndirectFire)
        {
            damageType = DamageType.Miss;
        }
        else if (CheckDeflection(target, projectilePrototype, attackerDirection, ammoType))
        {
            damageType = DamageType.Deflect;
        }
        // Removes whole units so only the fractional remainder carries over. A value of exactly
        // 1.0 is kept and scores a hit again on the next shot.
        while (weapon.controlledRandom > 1.0f)
        {
            weapon.controlledRandom--;
        }

        // Indirect fire, grenades and misses need a scatter value. Direct hits leave the weapon's
        // scatter as it was.
        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire || weapon.weaponInfo.gunnerType == GunnerType.Grenade || damageType == DamageType.Miss)
        {
            SetupScatter(weapon, target.ServerPosition, distToTarget);
        }

        return damageType;
    }

    /// <summary>
    /// A shot deflects when the armor facing the attacker is at least the projectile's base damage.
    /// HE projectiles never deflect.
    /// </summary>
    internal static bool CheckDeflection(ServerUnit target, ProjectilePrototype projectilePrototype, AttackerDirection attackerDirection, AmmoType ammoType)
    {
        return target.damageSystem.GetArmor(attackerDirection, ammoType) >= projectilePrototype.damage && projectilePrototype.projectileType != ProjectileType.HE;
    }

    /// <summary>
    /// These gunner types still bring the unit into combat in Shoot, but don't mark it as shooting.
    /// </summary>
    private bool IsSilentWeapon(GunnerType gunnerType)
    {
        return gunnerType == GunnerType.MineKit ||
            gunnerType == GunnerType.MineDetector ||
            gunnerType == GunnerType.SatchelCharge ||
            gunnerType == GunnerType.TNTKit ||
            gunnerType == GunnerType.HeavyGun ||
            gunnerType == GunnerType.Medkit ||
            gunnerType == GunnerType.Repairkit ||
            gunnerType == GunnerType.Deployer;
    }

    /// <summary>
    /// Fire at a ground point. The result is always Miss; only combat state and scatter are
    /// updated.
    /// </summary>
    internal DamageType Shoot(ServerWeapon weapon, Vector3 point, ProjectilePrototype projectilePrototype)
    {
        SetOutOfCombat(false);

        if (!IsSilentWeapon(weapon.weaponInfo.gunnerType))
        {
            SetShooting(true);
        }

        DamageType damageType = DamageType.Miss;

        float distToTarget = (point - unit.ServerPosition).magnitude;

        SetupScatter(weapon, point, distToTarget);

        return damageType;
    }

    /// <summary>
    /// Sets weapon.scatter for the next shot. The spread widens with range and narrows as the
    /// weapon keeps firing at the same visible point. Range is measured from the weapon's minimum
    /// range, so targets inside it use the minimum spread.
    /// </summary>
    void SetupScatter(ServerWeapon weapon, Vector3 target, float distToTarget)
    {
        float currentRange = Mathf.Max(distToTarget - weapon.weaponInfo.minRange, 0.0f);
        float maxRange = weapon.gunner.GetMaxRange() - weapon.weaponInfo.minRange;
        // Only clamped at the low end, so a target past max range gives a ratio above 1 and a
        // spread wider than the gunner's scatter.
        float rangeRatio = currentRange / maxRange;
        // Linear function for optimal range
        float minScatter = Mathf.Min(weapon.weaponInfo.minScatter, weapon.gunner.Scatter);
        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PrecisionAttack, unit.prototype.subtype))
        {
            // PrecisionAttack scales the minimum spread of indirect fire by a percent.
            minScatter = minScatter * SkillSystemPrototype.instance.skillParams.precisionAttack * 0.01f;
        }
        float maxScatter = minScatter + rangeRatio * (weapon.gunner.Scatter - minScatter);
        float startScatter = minScatter;

        if (weapon.weaponInfo.zeroScatter > 0.0f)
        {
            // A positive zeroScatter sets where ranging ends, but never above the range-based
            // maximum.
            startScatter = Mathf.Min(weapon.weaponInfo.zeroScatter, maxScatter);
        }

        float shotCount = weapon.weaponInfo.zeroShotCount;

        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ArmyTelemeter, unit.prototype.subtype))
        {
            // ArmyTelemeter scales the number of ranging shots by a percent. The counter below
            // keeps only the truncated whole number.
            shotCount = shotCount * SkillSystemPrototype.instance.skillParams.armyTelemeter * 0.01f;
        }
        
        // A new aim point, or one the team can't see, restarts ranging at the full counter.
        if (weapon.targetLastPosition != target || !MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByTeam((Vec2)target, unit.team))
        {
            weapon.targetLastPosition = target;
            weapon.scatterCounter = (int)shotCount;
        }
        else
        {            
            weapon.scatterCounter = Mathf.Max(weapon.scatterCounter - 1, 0);
        }

        float scatterExp = 1.0f;

        if (shotCount > 0)
        {
            // Without ranging shots the exponent stays 1 and the spread is always maxScatter.
            scatterExp = weapon.scatterCounter / shotCount; 
        }
        
        // Ranging moves from maxScatter down to startScatter. Example: 4 shots, start 1, max 5
        // give 5, 4, 3, 2, then 1 for every further shot at that point.
        weapon.scatter = startScatter + scatterExp * (maxScatter - startScatter);
    }
    /// <summary>
    /// True only for infantry seated in another unit, other than its officer, whose seat's
    /// protection type is Inside. GetArmor then adds the carrier's armor.
    /// </summary>
    bool IsProtectedByArmor()
    {
        if (unit.HasOwner() == false || unit.prototype.type != UnitType.Infantry)
        {
            return false;
        }
        if (unit.ownerUnit.crewManager.officer == unit)
        {
            return false;
        }
        return (GetCrewProtectionType() == CrewProtectionType.Inside);
    }
    /// <summary>
    /// Looks the unit up in the first 30 crew-state slots of its carrier; if it isn't found, slot 0
    /// is used. Slots 0 to 5 map to crew1 to crew6, and any slot at or past crewNumber, or past 5,
    /// uses allPassengers.
    /// </summary>
    private CrewProtectionType GetCrewProtectionType()
    {
        int crewStateIdx = 0;
        ServerUnit vehicle = unit.ownerUnit;
        for (int j = 0, jMax = 30; j < jMax; j++)
        {
            if (vehicle.state.crewState[j].unit == unit.unitIdx)
            {
                crewStateIdx = j;
                break;
            }
        }

        CrewProtection crewProtection = vehicle.prototype.crewProtection;

        if (crewStateIdx >= vehicle.prototype.crewNumber)
        {
            return crewProtection.allPassengers;
        }
        
        switch (crewStateIdx)
        {
            case 0:
                return crewProtection.crew1;
            case 1:
                return crewProtection.crew2;
            case 2:
                return crewProtection.crew3;
            case 3:
                return crewProtection.crew4;
            case 4:
                return crewProtection.crew5;
            case 5:
                return crewProtection.crew6;
            default:
                return crewProtection.allPassengers;
        }
    }

    /// <summary>
    /// First damage step in TakeDamage. It applies the table multiplier for projectile type,
    /// attacker subtype and own type, then for infantry subtracts a percent reduction that depends
    /// on where the unit is. Non-infantry only get the extra deflect multiplier.
    /// </summary>
    internal float ApplyDamageModifiers(AttackerDirection attackerDirection, Subtype attackerSubtype, ProjectileType projectileType, float damage, SpecialDamageType specialDamageType)
	{
        // RAM and TrueDamage pass through unchanged.
        if (specialDamageType == SpecialDamageType.RAM || specialDamageType == SpecialDamageType.TrueDamage)
        {
			return damage;
        }

        damage *= DamageSystemPrototype.instance.GetDamageMultiplier(projectileType, attackerSubtype, unit.GetUnitType());

        if (unit.prototype.type == UnitType.Infantry)
        {
			const int minimumReduction = 0;
			int reduction = 0;

            // Fire damage uses its own reduction table.
            DamageSystemPrototype.DamageReducions reductions = (specialDamageType != SpecialDamageType.Fire) ? prototype.damageReductions : prototype.fireDamageReductions;
            
            // For infantry inside another unit, exactly one position reduction applies. The checks
            // are ordered: officer in hatch, sandbag, trench, building, MG seat, then stored.
            if (unit.HasOwner())
            {
                if (unit.ownerUnit.crewManager.officer == unit)
                {
                    reduction += reductions.inHatch;
                }
                else if (unit.ownerUnit.prototype.subtype == Subtype.SandbagInstallation)
                {
                    reduction += reductions.behindSandbag;
                }                
                else if (unit.ownerUnit.prototype.type == UnitType.Trench)
                {
                    reduction += reductions.inTrench;
                }
                else if (unit.ownerUnit.prototype.type == UnitType.Building)
                {
                    reduction += reductions.inBuilding;
                }
                else if (GetCrewProtectionType() == CrewProtectionType.MGGunner)
                {
                    reduction += reductions.inMgSeat;
                }
				else
				{
					reduction += reductions.stored;
				}
            }
            else
            {
                // On foot, lying helps against everything except fire. The terrain surface
                // reduction is added as well, and the Resistance skill is passed in to change it.
                if (unit.GetStance() == UnitState.Stance.Lying && specialDamageType != SpecialDamageType.Fire)
                {
                    reduction += reductions.lying;
                }
                bool resistance = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Resistance, unit.prototype.subtype);
                reduction += MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceDamageReduction(unit.ServerPosition, resistance);                
            }

            bool toughGuy = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype);
			if (toughGuy)
			{
                reduction += reductions.toughGuySkill;	
			}
			Mathf.Clamp(reduction, minimumReduction, 100);
			// Reduction is a percent of the damage. Example: damage 40 and reduction 25 give 40 −
			// 10 = 30.
			damage -= (damage * reduction) * 0.01f;
        }
        else if (specialDamageType == SpecialDamageType.Deflect)
        {
            damage *= prototype.deflectDamageMultiplier;
        }
        return damage;
	}
    
    /// <summary>
    /// Scales damage after armor by the fortification table for the incoming side. It applies only
    /// when the unit is fully fortified (state exactly 1.0, which ServerUpdate's clamp makes
    /// reachable) and still has protection HP. The bunker table wins when the bunker state is full.
    /// Side and Bottom leave damage unchanged.
    /// </summary>
    internal float ApplyFortifiedDamageMultiplier(AttackerDirection attackerDirection, float damage)
    {
        if (unit.state.isFortified || unit.state.isFortifiedBunker)
        {
            if(unit.state.fortifiedState == 1.0f || unit.state.fortifiedBunkerState == 1.0f)
            {
                if (unit.state.protectionHp > 0)
                {
                    DamageSystemPrototype.FortifiedDamageMultiplier fortifiedDamageMultiplierTable = DamageSystemPrototype.instance.fortifiedDamageMultiplier;
                    if(unit.state.fortifiedBunkerState == 1.0f)
                    {
                        fortifiedDamageMultiplierTable = DamageSystemPrototype.instance.fortifiedBunkerDamageMultiplier;
                    }

                    switch (attackerDirection)
                    {
                        case AttackerDirection.Front:
                            damage *= fortifiedDamageMultiplierTable.frontArmor;
                            break;
                        case AttackerDirection.Back:
                            damage *= fortifiedDamageMultiplierTable.backArmor;
                            break;
                        case AttackerDirection.Right:
                            damage *= fortifiedDamageMultiplierTable.sideArmor;
                            break;
                        case AttackerDirection.Left:
                            damage *= fortifiedDamageMultiplierTable.sideArmor;
                            break;
                        case AttackerDirection.Top:
                            damage *= fortifiedDamageMultiplierTable.topArmor;
                            break;
                    }
                }
            }
        }
        return damage;
    }

    /// <summary>
    /// Wears down protection HP by a flat amount per hit, passed in by TakeDamage, and only from
    /// sides where the table multiplier is below 1, meaning the fortification actually shielded the
    /// hit. Example: prototype protectionHp 10 and a hostile hit value of 2 remove 0.2, so five
    /// hits use it up and ServerUpdate removes the fortification.
    /// </summary>
    internal void DamageFortification(AttackerDirection attackerDirection, float damage)
    {
        if (unit.state.isFortified || unit.state.isFortifiedBunker)
        {
            if (unit.state.fortifiedState == 1.0f || unit.state.fortifiedBunkerState == 1.0f)
            {
                if (unit.state.protectionHp > 0)
                {
                    bool increase = false;
                    DamageSystemPrototype.FortifiedDamageMultiplier fortifiedDamageMultiplierTable = DamageSystemPrototype.instance.fortifiedDamageMultiplier;
                    if (unit.state.fortifiedBunkerState == 1.0f)
                    {
                        fortifiedDamageMultiplierTable = DamageSystemPrototype.instance.fortifiedBunkerDamageMultiplier;
                    }
                    switch (attackerDirection)
                    {
                        case AttackerDirection.Front:
                            increase = fortifiedDamageMultiplierTable.frontArmor < 1.0f;
                            break;
                        case AttackerDirection.Back:
                            increase = fortifiedDamageMultiplierTable.backArmor < 1.0f;
                            break;
                        case AttackerDirection.Right:
                            increase = fortifiedDamageMultiplierTable.sideArmor   < 1.0f;
                            break;
                        case AttackerDirection.Left:
                            increase = fortifiedDamageMultiplierTable.sideArmor   < 1.0f;
                            break;
                        case AttackerDirection.Top:
                            increase = fortifiedDamageMultiplierTable.topArmor    < 1.0f;
                            break;
                    }

                    if (increase)
                    {
                        unit.state.protectionHp -= damage / unit.prototype.protectionHp;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Armor facing the given side: base prototype armor plus extra armor when state.armor is set.
    /// Side and Bottom have no case and give 0.
    /// </summary>
    internal int GetArmor(AttackerDirection attackerDirection, AmmoType ammoType)
    {
        int armor = 0;
        switch (attackerDirection)
        {
            case AttackerDirection.Front:
                armor = unit.prototype.frontArmor + (!unit.state.armor ? 0 : DamageSystemPrototype.instance.extraArmor.frontArmor);
                break;
            case AttackerDirection.Back:
                armor = unit.prototype.backArmor + (!unit.state.armor ? 0 : DamageSystemPrototype.instance.extraArmor.backArmor);
                break;
            case AttackerDirection.Right:
                armor = unit.prototype.sideArmor + (!unit.state.armor ? 0 : DamageSystemPrototype.instance.extraArmor.sideArmor);                
                break;
            case AttackerDirection.Left:
                armor = unit.prototype.sideArmor + (!unit.state.armor ? 0 : DamageSystemPrototype.instance.extraArmor.sideArmor);
                break;
            case AttackerDirection.Top:
                armor = unit.prototype.topArmor + (!unit.state.armor ? 0 : DamageSystemPrototype.instance.extraArmor.topArmor);
                break;
        }
        if (ammoType == AmmoType.APCR)
        {
            // APCR keeps only apcrArmorReduction percent of the armor, truncated. Example: 60
            // armor at 50 gives 30.
            armor = (int)(armor * 0.01f * DamageSystemPrototype.instance.apcrArmorReduction);
        }
		if (IsProtectedByArmor())
		{
			// Protected infantry add their carrier's armor for the same side. The carrier's own
			// call applies its own APCR scaling.
			armor += unit.ownerUnit.damageSystem.GetArmor(attackerDirection, ammoType);
		}
        return armor;
    }

    /// <summary>
    /// Classifies the attacker by the bearing from this unit to the attacker position relative to
    /// its facing. For units inside another unit, the carrier's yaw is used, plus its turret
    /// direction when the carrier prototype asks for it.
    /// </summary>
    internal AttackerDirection GetAttackerDirection(Vector3 attackerPosition)
    {
        Angle attackerAngle = Angle.FromDir((Vec2)(attackerPosition - unit.ServerPosition)) - unit.ServerYaw;

        if (unit.HasOwner())
        {
            //Calculate with vehicle turr rot, if needed
            if (unit.ownerUnit.prototype.UseTurretDirForDamageCalculation && unit.ownerUnit.primaryGunner != null)
            {
                attackerAngle = Angle.FromDir((Vec2)(attackerPosition - unit.ServerPosition)) - unit.ownerUnit.ServerYaw - unit.ownerUnit.primaryGunner.GetTurretDir();
            }
            else
            {
                attackerAngle = Angle.FromDir((Vec2)(attackerPosition - unit.ServerPosition)) - unit.ownerUnit.ServerYaw;
            }
        }

        Angle attackerAngleAbs = Angle.Abs(attackerAngle);
        // Under 45° either way is Front and over 135° is Back. Exactly 45° or 135° falls to the
        // sides. Example: 30° Front, 150° Back, −90° Right, 90° Left.
        if (attackerAngleAbs.degrees < 45.0f)
        {
            return AttackerDirection.Front;
        }

        if (Angle.Abs(attackerAngle).degrees > 135.0f)
        {
            return AttackerDirection.Back;
        }


        if (attackerAngle.degrees < 0f)
        {
            return AttackerDirection.Right;
        }
        return AttackerDirection.Left;
    }

    /// <summary>
    /// Infantry on foot below sufferLimit percent HP. In single player, units hostile to the local
    /// player never count, so TakeDamage's instant-kill rule handles them instead of suffering.
    /// </summary>
    private bool IsInSufferCondition()
    {
        bool ret = unit.prototype.type == UnitType.Infantry && (unit.state.hp < prototype.sufferLimit / 100.0f && !unit.HasOwner());

        if (!Multiplayer.instance.IsMultiplayerGame)
        {
            ret = ret && !(unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == Unit.UnitAlignment.Enemy);
        }
        return ret;
    }

    /// <summary>
    /// Gate for critical effects and the SteelWall streak. The target must not be immune, a
    /// ToughGuy infantry or a warship; the hit must not be friendly fire or absorbed by protection;
    /// and the pre-armor damage times minimumDamageForSecondaryAttackMultiplier must exceed the
    /// armor.
    /// </summary>
    private bool IsSecondaryDamagePossible(bool isFriendlyFire, ServerUnit attacker, float secondaryDamage, int armor, ProjectileType projectileType)
    {
        if (unit.state.isImmuneToCritical)
        {
            return false;
        }
        if (unit.prototype.type == UnitType.Infantry && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype))
        {
            return false;
        }
        if (unit.IsWarship())
        {
            return false;
        }
        
        // Example: damage 30, multiplier 2, armor 50 gives 60 > 50. Bullets qualify only when a
        // sniper hits infantry.
        return !isFriendlyFire && !unit.IsProtectedFromDamage() && secondaryDamage * prototype.minimumDamageForSecondaryAttackMultiplier > armor
               && (projectileType != ProjectileType.Bullet || (attacker.prototype.subtype == Subtype.Sniper && unit.IsInfantry()));
    }
    
    /// <summary>
    /// Main damage pipeline: direction, modifiers, armor, fortification, crit, secondary effects,
    /// minimum-damage floor, friendly-fire and easy-mode scaling, then the HP change. After that
    /// come death handling, voice report, group notification, badges, the BattlefieldPillager
    /// revive and death events. Step order matters: the minimum floor reads the secondary-effect
    /// result, and the death checks read HP after every change.
    /// </summary>
    internal void TakeDamage(ServerUnit attacker, Vector3 attackerPosition, DamageType type, float damage, ProjectileType projectileType, AttackerDirection originalAttackerDir, float damageRadius, SpecialDamageType specialDamageType = SpecialDamageType.Normal, AmmoType ammoType = AmmoType.Bullet, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        // Hits on dead, untargetable, invulnerable or temporarily invulnerable units are dropped
        // before anything is recorded.
        if (unit.state.hp == 0 || !unit.IsTargetable() || unit.state.isInvulnerable || tempInvulnerableTimer > 0)
        {
            return;
        }

        if (attacker != null)
        {
            lastAttacker = attacker;
        }
        lastAttackerPosition = attackerPosition;

        // Snapshots taken before damage, so the voice report can name what this hit changed.
        bool lastSufferInCondition = IsInSufferCondition();
        bool lastEngine = unit.state.engineDamaged;
        bool lastTrack = unit.state.trackDamaged;
        bool lastGun = unit.state.gunDamaged;
        AttackerDirection attackerDirection = originalAttackerDir;
        // Top is kept as given, for example for hits from above. Every other direction, including
        // Side from area damage, is recomputed from the attacker's position.
        if (attackerDirection != AttackerDirection.Top)
        {
            attackerDirection = GetAttackerDirection(attackerPosition);
        }
        
        if (damage < 0)
        {
            damage = 0.0f;
            Debug.LogWarning("Negative damage applied to unit " + unit.name);
        }
        
        damage = ApplyDamageModifiers(attackerDirection, attacker.prototype.subtype, projectileType, damage, specialDamageType);
        int armor = 0;

        // RAM and TrueDamage skip armor. A Bottom hit skips it unless it is fire, and fire ignores
        // armor on units vulnerable to fire.
        switch (specialDamageType)
        {
            case SpecialDamageType.RAM:
            case SpecialDamageType.TrueDamage:
                break;
            default:
                if (originalAttackerDir != DamageSystem.AttackerDirection.Bottom || specialDamageType == SpecialDamageType.Fire)
                {
                    if (specialDamageType != SpecialDamageType.Fire || !unit.prototype.isVulnerableToFire)
                    {
                        armor = GetArmor(attackerDirection, ammoType);
                    }
                }
                break;                
        }
        // Kept for the secondary-effect gate, the minimum-damage floors and the 20-point SteelWall
        // threshold.
        float damageBeforeArmor = damage;

        // Flat armor subtraction that can go negative. It is only clamped in the branches below.
        damage -= armor;

        damage = ApplyFortifiedDamageMultiplier(attackerDirection, damage);

		// A hit doing more than half of full HP after armor is a crit. Example: full HP 100 and 60
		// damage with critDamageMultiplier 1.5 give 90. Bullets, TrueDamage, CritDamage and
		// ToughGuy infantry keep their damage but are still marked Crit.
		if (damage > unit.GetFullHP() / 2)
		{
            bool toughGuy = unit.prototype.type == UnitType.Infantry && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype);
            if (specialDamageType != SpecialDamageType.TrueDamage && projectileType != ProjectileType.Bullet && !toughGuy && specialDamageType != SpecialDamageType.CritDamage)
            {
                damage *= prototype.critDamageMultiplier;
            }
			type = DamageType.Crit;
		}

        // Hits on an abandoned unit never count as friendly fire.
        bool isFriendlyFire = attacker != null && attacker.team == unit.team && !unit.IsAbandoned();

        bool minimumDamage = false;
        // May kill the unit outright, cap its HP, damage parts or crew, and sets minimumDamage for
        // the floor below.
        if (IsSecondaryDamagePossible(isFriendlyFire, attacker, damageBeforeArmor, armor, projectileType))
        {
            CalculateSecondaryHitEffect(type, attackerDirection, out minimumDamage, attacker, projectileType);
        }

        // Easy mode: non-bullet hits on Player1's enemies get a floor of
        // easyModeParams.minimumDamage times the pre-armor damage, used as a factor rather than a
        // percent. This branch replaces the normal floor and zeroing logic below.
        if (type != DamageType.Miss && MonoBehaviourSingleton<GameLogic>.instance.isEasyMode && projectileType != ProjectileType.Bullet && unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
        {
            int calculatedMinimumDamage = (int)(damageBeforeArmor * prototype.easyModeParams.minimumDamage);
            if (damage < calculatedMinimumDamage)
            {
                damage = calculatedMinimumDamage;
            }
        }
		else
        {
			// A minimum-damage secondary result floors damage at minimumDamage percent of
			// pre-armor damage. Example: 80 before armor and 10 percent give at least 8. Otherwise
			// misses and deflections deal nothing and negative damage becomes 0.
			if (type != DamageType.Miss && minimumDamage)
			{
				int calculatedMinimumDamage = (int)(damageBeforeArmor * prototype.minimumDamage / 100.0f);
				if (damage < calculatedMinimumDamage)
				{
					damage = calculatedMinimumDamage;
				}

			}
			else if (type == DamageType.Miss || type == DamageType.Deflect)
			{
				damage = 0;
			}
			else if (damage < 0)
			{
				damage = 0;
			}
        }

        if (isFriendlyFire)
        {
            damage *= DamageSystemPrototype.instance.friendlyFireDamageMultiplier;
        }

        // Easy mode boosts or scales damage dealt by Player1 and by Player1's enemies.
        if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
        {
            if (attacker.state.player == PlayerId.Player1)
            {
                damage *= prototype.easyModeParams.playerDamageMultiplier;
            }
            else
            {
                if (attacker.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
                {
                    damage *= prototype.easyModeParams.enemyDamageMultiplier;
                }
            }
        }

        if (!unit.IsProtectedFromDamage())
        {
            // HP is a fraction, so damage in points is divided by full HP. Fortification wear uses
            // the fixed friendly or hostile value, not this damage.
            unit.state.hp -= (float)damage / unit.GetFullHP();
            DamageFortification(attackerDirection, isFriendlyFire ? DamageSystemPrototype.instance.friendlyProtectionDamage : DamageSystemPrototype.instance.hostileProtectionDamage);
           
            // A banzai hit puts the target into suffering when it is not already in the suffer
            // condition after the hit.
            if (specialDamageType == SpecialDamageType.BanzaiCharge && IsInSufferCondition() == false)
            {
                SetSuffering(true);
            }
        }

        // Instant kill in two cases: in single player, enemy infantry on foot below the suffer
        // limit; or a unit inside a hidden reserve cave hit by a satchel charge. && binds tighter
        // than ||, so these are separate alternatives.
        if (!Multiplayer.instance.IsMultiplayerGame && unit.IsInfantry() && unit.state.hp < prototype.sufferLimit / 100.0f
            && unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == Unit.UnitAlignment.Enemy && !unit.HasOwner()
            || (unit.HasOwner() && unit.ownerUnit.prototype.auxType == AuxiliaryType.HiddenReserveCave && attacker.prototype.type == UnitType.SatchelCharge)
        )
        {
            unit.state.hp = 0;
        }

        if (unit.state.hp <= 0)
        {
            unit.state.hp = 0;

            // An explosion flag takes precedence over the fire flag as the recorded cause of
            // death.
            if (explosionForceType != ExplosionForceType.NoExplosion)
            {
                unit.state.diedFromExplosion = true;
            }
            else
            {
                if (specialDamageType == SpecialDamageType.Fire)
                {
                    unit.state.diedFromFire = true;
                }
            }

            // A satchel charge that is destroyed detonates, dealing its own area damage.
            if (unit.prototype.type == UnitType.SatchelCharge)
            {
                DetonateBombCharge(unit.prototype.type);
            }
            unit.state.lastHitDirection = (unit.ServerPosition - attackerPosition).normalized;
        }

        // Only hits that still did damage trigger the impact reaction and a voice report. The
        // report cause is chosen by priority: death, a change in suffer condition, tracks, engine,
        // then gun.
        if (damage > 0)
        {
            Vector3 impactDirection = (unit.ServerPosition - attackerPosition).normalized;
            unit.serverModel.OnImpact(impactDirection, damage);
            VoiceLibrary.ReportCause reportCause = VoiceLibrary.ReportCause.Acknowledge;
            bool sufferInCondition = IsInSufferCondition();

            if (unit.state.hp == 0)
            {
                reportCause = VoiceLibrary.ReportCause.StatusDead;
            }
            else if (lastSufferInCondition != sufferInCondition)
            {
                reportCause = VoiceLibrary.ReportCause.StatusSuffer;
            }
            else if (lastTrack != unit.state.trackDamaged)
            {
                reportCause = VoiceLibrary.ReportCause.StatusTracks;
            }
            else if (lastEngine != unit.state.engineDamaged)
            {
                reportCause = VoiceLibrary.ReportCause.Acknowledge;
            }
            else if (lastGun != unit.state.gunDamaged)
            {
                reportCause = VoiceLibrary.ReportCause.StatusWeapon;
            }
            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Damage, reportCause, VoiceLibrary.ReportChannel.Variable, false));
        }

        // For Top hits the group is given the victim's own position instead of the attacker's.
        Vector3 unitPosition = attackerPosition;
        if (attackerDirection == AttackerDirection.Top)
        {
            unitPosition = unit.ServerPosition;
        }

        if (unit.unitGroup != null)
        {
            unit.unitGroup.RegisterDamage(attacker, unit, unitPosition, damageRadius);
		}
        
		// A carrier's group is also told its occupant was hit, with the carrier as the damaged
		// unit.
		if (unit.HasOwner() && unit.ownerUnit.unitGroup != null)
		{
            unit.ownerUnit.unitGroup.RegisterDamage(attacker, unit.ownerUnit, unitPosition, damageRadius);
        }

        if (attacker != null)
        {
            // The SteelWall streak is checked with the same gate as secondary effects and needs at
            // least 20 damage before armor.
            if (IsSecondaryDamagePossible(isFriendlyFire, attacker, damageBeforeArmor, armor, projectileType) && damageBeforeArmor >= 20.0)
            {
                UpdateSteelWall(attacker, type, projectileType);
            }

            // Badge counters on the attacker's player are credited only for kills.
            if (unit.state.hp == 0)
            {
                attacker.damageSystem.UpdateKilledVehicleByInfantry(unit);
                attacker.damageSystem.UpdateBackstab(unit, attackerDirection);
                attacker.damageSystem.UpdateDestroyAirPlane(unit);
            }
        }

        // Satchel charges, as projectile or attacker, don't trigger the warning, lay-down and
        // minimap reactions.
        if (projectileType != ProjectileType.SatchelCharge && attacker.prototype.type != UnitType.SatchelCharge)
        {
            UnitAttacked();
        }

        SetOutOfCombat(false);

        // BattlefieldPillager: a roll from ServerRandom.Range(0, 100) at or below the skill chance
        // reports the kill, then revives the unit at one HP point. The unit is fully crippled, its
        // crew is killed and it gets temporary invulnerability. Because HP is no longer 0, the
        // death event below is skipped.
        if (unit.state.hp == 0 && attacker != null && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(attacker.state.player, SkillType.BattlefieldPillager, unit.prototype.subtype))
        {
            int rand = ServerRandom.Range(0, 100);
            if (rand <= SkillSystemPrototype.instance.skillParams.battlefieldPillagerChance)
            {
                MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, unit);
                if ((bool)unit.unitGroup)
                {
                    unit.unitGroup.OnUnitDied(unit);
                }
                unit.state.hp = 1.0f / unit.GetFullHP();
                unit.state.isCriticalDamaged = true;
                unit.state.gunDamaged = true;
                if (!unit.IsSlider())
                {
                    unit.state.trackDamaged = true;
                }
                unit.state.engineDamaged = true;
                tempInvulnerableTimer = (int)(SkillSystemPrototype.instance.skillParams.battlefieldPillagerTempInvulnerableTimer * GameLogic.serverFPS);
                unit.crewManager.KillAllCrew(attacker);
            }
        }

        // Final death: global event, statistics, then the crew, cargo and module managers each
        // react to the kill.
        if (unit.state.hp == 0)
        {           
            //EVENTMANAGER ON UNIT DIED
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(attacker, unit));
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, unit);

            unit.crewManager.OnDieFromTakeDamage(attacker);
            unit.cargoManager.OnDieFromTakeDamage(attacker);
            unit.moduleManager.OnDieFromTakeDamage(attacker);
        }

        if (type == DamageType.Deflect)
		{
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.Deflect))
            {
                MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.Deflect, unit);
            }
		}
    }
    
    /// <summary>
    /// Per-tick fortification change, set in ServerStart.
    /// </summary>
    internal float fortifySpeed;
    /// <summary>
    /// Copied from the unit prototype in ServerStart. None turns off all secondary effects.
    /// </summary>
    internal SecondaryAttackTableType secondaryAttackTableType;

    /// <summary>
    /// Picks the probability row: the table family by this unit's table type, the sub-table by
    /// damage strength, then the row for the attack direction. Side reads the front row, and any
    /// direction without a case reads bottom.
    /// </summary>
    private DamageSystemPrototype.Strength GetSecondaryTable(DamageStrength str, AttackerDirection attackerDirection)
    {
        DamageSystemPrototype.Dir table;
        DamageSystemPrototype.Strength strength;
        
        DamageSystemPrototype.SecondaryAttackTable chosenTable = null;

        switch (secondaryAttackTableType)
        {
            case SecondaryAttackTableType.Armor:
                chosenTable = DamageSystemPrototype.instance.secondaryAttackTableArmor;
                break;
            case SecondaryAttackTableType.Vehicles:
                chosenTable = DamageSystemPrototype.instance.secondaryAttackTableVehicles;
                break;
            case SecondaryAttackTableType.TowedUnits:
                chosenTable = DamageSystemPrototype.instance.secondaryAttackTableTowedUnits;
                break;
            case SecondaryAttackTableType.Soldiers:
                chosenTable = DamageSystemPrototype.instance.secondaryAttackTableSoldiers;
                break;
            case SecondaryAttackTableType.Aircraft:
                chosenTable = DamageSystemPrototype.instance.secondaryAttackTableAircraft;
                break;
        }

        switch (str)
        {
            case DamageStrength.Zero:
                table = chosenTable.zero;
                break;
            case DamageStrength.Normal:
                table = chosenTable.normal;
                break;
            default:
                table = chosenTable.crit;
                break;
        }

        switch (attackerDirection)
        {
            case AttackerDirection.Front:
                strength = table.front;
                break;
            case AttackerDirection.Right:
                strength = table.right;
                break;
            case AttackerDirection.Left:
                strength = table.left;
                break;
            case AttackerDirection.Back:
                strength = table.back;
                break;
            case AttackerDirection.Side:
                strength = table.front;
                break;
            case AttackerDirection.Top:
                strength = table.top;
                break;
            default :
                strength = table.bottom;
                break;
        }
        return strength;
    }

    /// <summary>
    /// Rolls a single number from 0 to 99 and walks the secondary types in enum order. Each type's
    /// probability is subtracted from the roll after it fails, so the first type whose chance
    /// exceeds what is left wins, and at most one effect applies per hit.
    /// </summary>
    private void CalculateSecondaryHitEffect(DamageType type, AttackerDirection attackerDirection, out bool minimumDamage, ServerUnit attacker, ProjectileType projectileType)
    {
        minimumDamage = false;

        if (secondaryAttackTableType == SecondaryAttackTableType.None)
        {
            return;
        }

        DamageStrength damageStrengthTable = DamageStrength.Zero;

        if (type == DamageType.Hit)
        {
            damageStrengthTable = DamageStrength.Normal;
        }
        else if (type == DamageType.Crit)
        {
            damageStrengthTable = DamageStrength.Crit;
        }

        DamageSystemPrototype.Strength damageStrength = GetSecondaryTable(damageStrengthTable, attackerDirection);

        int rand = ServerRandom.Range(0, 100);

        foreach (SecondaryDamageType value in Enum.GetValues(typeof(SecondaryDamageType)))
        {
            if (value == SecondaryDamageType.None)
            {
                continue;
            }
            // In autotests, engine, gun and track effects are skipped, and their chances are not
            // subtracted from the roll either.
            if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled
                && (value == SecondaryDamageType.Engine || value == SecondaryDamageType.Gun || value == SecondaryDamageType.Track))
            {
                continue;
            }
            int cumulativeDamageProbability = 0;
            switch (value)
            {
                case SecondaryDamageType.Track:
                    cumulativeDamageProbability = damageStrength.track;
                    break;
                case SecondaryDamageType.Engine:
                    cumulativeDamageProbability = damageStrength.engine;
                    break;
                case SecondaryDamageType.Crew:
                    cumulativeDamageProbability = damageStrength.crew;
                    break;
                case SecondaryDamageType.Gun:
                    cumulativeDamageProbability = damageStrength.gun;
                    break;
                case SecondaryDamageType.MininumDamage:
                    cumulativeDamageProbability = damageStrength.minimumDamage;
                    break;
                default:
                    cumulativeDamageProbability = damageStrength.explosion;
                    break;
            }
            // Example: track 10, engine 5, crew 20 and roll 27 give 27 → 17 → 12, and 12 < 20
            // selects crew.
            if (cumulativeDamageProbability > 0 && rand < cumulativeDamageProbability)
            {
                switch (value)
                {
                    case SecondaryDamageType.Track:
                        if (!unit.IsSlider())
                        {
                            unit.state.trackDamaged = true;
                        }
                        break;

                    case SecondaryDamageType.Engine:
                        // Either PerpetumMobile skill keeps the engine intact.
                        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile, unit.prototype.subtype)
                            && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile2, unit.prototype.subtype))
                        {
                            unit.state.engineDamaged = true;
						}
                        break;

                    case SecondaryDamageType.Crew:
                        // Infantry have their HP capped at the suffer limit and start suffering.
                        // Vehicles lose a random crew member unless their player has Survive.
                        if (unit.prototype.type == UnitType.Infantry)
                        {
                            float suffer = prototype.sufferLimit / 100.0f;
                            if (unit.state.hp > suffer)
                            {
                                unit.state.hp = suffer;
                            }
                            SetSuffering(true);
                        }
                        else if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Survive, unit.prototype.subtype))
                        {
                            unit.crewManager.KillRandomCrew(attacker);
                        }
                        break;

                    case SecondaryDamageType.Gun:
                        unit.state.gunDamaged = true;
						break;

                    case SecondaryDamageType.Explosion:
                        // Kills the unit outright unless it is ToughGuy infantry, or a
                        // non-infantry unit with FireExtinguiser. The HP drop in TakeDamage then
                        // takes it below zero, where it is clamped.
                        if (unit.prototype.type == UnitType.Infantry && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype) || 
                            unit.prototype.type != UnitType.Infantry && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FireExtinguiser, unit.prototype.subtype))
                        {
							unit.state.hp = 0;
                            
                            attacker.damageSystem.UpdateHeadshot(unit, projectileType);
                        }
                        break;

                    case SecondaryDamageType.MininumDamage:
						minimumDamage = true;
                        break;
                }
				if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.CriticalDamage))
                {
                    switch (value)
                    {
                        case SecondaryDamageType.Track:
                        case SecondaryDamageType.Gun:
                        case SecondaryDamageType.Engine:
							MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.CriticalDamage, unit);
							break;
                    }
                }
                break;
            }
            rand -= cumulativeDamageProbability;
        }
    }

    /// <summary>
    /// Reactions to being attacked: a hidden reserve cave unloads everything, and non-mine units
    /// make themselves and nearby friendly infantry lie down, at most once per warningSignalTime.
    /// The local player's units also post a minimap event, at most once per
    /// attackedMinimapWarningRepeatTime.
    /// </summary>
    void UnitAttacked()
    {
        if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.HiddenReserveCave))
        {
            unit.hiddenReseveCaveUnloadAll = true;
        }
        if (unit.prototype.type == UnitType.Mine)
        {
            return;
        }
        if (warningSignalTimer <= 0)
        {
            warningSignalTimer = (int)(prototype.warningSignalTime * GameLogic.serverFPS);
            if (ShouldAutoLayDown())
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay), true);
            }
            // Own or allied neighbours within warningSignalRange that qualify are pulled into
            // combat and told to lie down as well.
            for (int i = 0, iMax = unit.proximity.proximityUnits.Count; i < iMax; i++)
            {
                ServerUnit nearbyUnit = unit.proximity.proximityUnits[i];
                if (nearbyUnit.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Own || nearbyUnit.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Allied)
                {
                    if (nearbyUnit.damageSystem.ShouldAutoLayDown())
                    {
                        float distSqr = ((Vec2)unit.ServerPosition - (Vec2)nearbyUnit.ServerPosition).sqrMagnitude;

                        if (distSqr < maxWarningRangeSqr)
                        {
                            nearbyUnit.damageSystem.SetOutOfCombat(false);
                            nearbyUnit.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay), true);
                        }
                    }
                }
            }
        }
        if (attackedMinimapWarningRepeatTimer <= 0 && unit.state.player == MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
        {
            attackedMinimapWarningRepeatTimer = (int)(prototype.attackedMinimapWarningRepeatTime * GameLogic.serverFPS);
            unit.AddEvent(new OnUnitAttackedEvent());
        }
    }
    /// <summary>
    /// Only idle infantry on foot that are not engineers, not changing stance and not already lying
    /// go prone. One-shot attacks and banzai charges are never interrupted.
    /// </summary>
    bool ShouldAutoLayDown()
    {
        if( unit.currentCommand != null && unit.currentCommand.IsOneShotAttack() )
        {
            return false;
        }
        if( unit.HasGunner(GunnerType.BanzaiCharge) )
        {
            return false;
        }
        if (unit.prototype.type == UnitType.Infantry &&
            unit.ownerUnit == null &&
            !unit.state.currentDriverState.isMoving &&
            unit.prototype.subtype != Subtype.Engineer &&
            !unit.IsStanceChanging() &&
            unit.state.stance != UnitState.Stance.Lying)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Infantry on foot whose base stance is standing but who are currently not standing, for
    /// example after an automatic lay-down.
    /// </summary>
    internal bool ShouldAutoStandUp()
    {
        if (unit.prototype.type == UnitType.Infantry &&
            unit.ownerUnit == null &&
            unit.prototype.subtype != Subtype.Engineer &&
            !unit.IsStanceChanging() &&
            unit.state.stance != UnitState.Stance.Standing &&
            unit.state.baseStance == UnitState.Stance.Standing)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Switches combat state and always resets the out-of-combat timer, so every shot or hit
    /// extends combat. Entering combat notifies the mission once per transition (not for buildings)
    /// and spreads to the carrier. Leaving combat may stand the unit back up.
    /// </summary>
    internal void SetOutOfCombat(bool state = true)
    {
        if (unit.IsBridgeOrObstacle() || unit.IsAttackingWithSatchelCharge())
        {
            return;
        }

        if (!unit.IsBuilding() && state != unit.state.isOutOfCombat && state == false)
        {
            MonoBehaviourSingleton<Mission>.instance.UnitGotInCombat(unit);
        }
        unit.state.isOutOfCombat = state;
        outOfCombatTimer = 0;
        if (unit.ownerUnit != null && state == false)
        {
            unit.ownerUnit.damageSystem.SetOutOfCombat(false);
        }
        if (state == true && ShouldAutoStandUp())
        {
            unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
        }
        
        if (state && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.CombatEnded))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.CombatEnded, unit);
        }
    }

    /// <summary>
    /// Each call restarts the cease-fire timer, so the shooting flag lasts shootingTime after the
    /// most recent shot.
    /// </summary>
    internal void SetShooting(bool state)
    {
        unit.state.isShooting = state;
        ceaseFireTimer = 0;
    }

    internal bool IsShooting()
    {
        return unit.state.isShooting;
    }

    /// <summary>
    /// Counts consecutive enemy AP deflections on armored units. Any other result from such a hit
    /// resets the streak, and a gap longer than the 300-tick window restarts it.
    /// </summary>
    void UpdateSteelWall(ServerUnit attacker, DamageType type, ProjectileType projectileType)
    {
        if (unit.prototype.type != UnitType.Armor || projectileType != ProjectileType.AP)
        {
            return;
        }

        if (unit.GetUnitAlignment(attacker.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        if (type != DamageType.Deflect)
        {
            steelWall = 0;
            steelWallTimer = 0;
            return;
        }

        if (steelWallTimer == 0)
        {
            steelWall = 0;            
        }

        steelWallTimer = 300;
        steelWall++;

        // The extended threshold is checked first and resets the count, so a count matching both
        // thresholds only gives the extended badge. Example: thresholds 3 and 10 give badges at 3,
        // 6 and 9, then the extended badge at 10.
        if (steelWall == GameParams.MissionParams.badgeParams[BadgeType.SteelWallExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.SteelWallExtended, unit);
            steelWall = 0;
        }
        else if (steelWall > 0 && steelWall % GameParams.MissionParams.badgeParams[BadgeType.SteelWall] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.SteelWall, unit);
        }
    }

    /// <summary>
    /// Per-player counter, called on the attacker when infantry kill an enemy armored unit. It
    /// follows the same two-tier badge pattern as SteelWall.
    /// </summary>
    void UpdateKilledVehicleByInfantry(ServerUnit target)
    {
        if (target.prototype.type != UnitType.Armor || unit.prototype.type != UnitType.Infantry)
        {
            return;
        }
        
        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        Player player = unit.GetPlayer();

        player.killedVehicleByInfantryCounter++;

        if (player.killedVehicleByInfantryCounter == GameParams.MissionParams.badgeParams[BadgeType.KilledVehicleByInfantryExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.KilledVehicleByInfantryExtended, unit);
            player.killedVehicleByInfantryCounter = 0;
        }
        else if (player.killedVehicleByInfantryCounter > 0 && player.killedVehicleByInfantryCounter % GameParams.MissionParams.badgeParams[BadgeType.KilledVehicleByInfantry] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.KilledVehicleByInfantry, unit);
        }
    }

    /// <summary>
    /// Credits kills of enemy armor hit from behind, using the direction TakeDamage computed for
    /// the killing hit.
    /// </summary>
    void UpdateBackstab(ServerUnit target, AttackerDirection attackerDirection)
    {
        if (target.prototype.type != UnitType.Armor || attackerDirection != AttackerDirection.Back)
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        Player player = unit.GetPlayer();

        player.backstabCounter++;

        if (player.backstabCounter == GameParams.MissionParams.badgeParams[BadgeType.BackstabExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.BackstabExtended, unit);
            player.backstabCounter = 0;
        }
        else if (player.backstabCounter > 0 && player.backstabCounter % GameParams.MissionParams.badgeParams[BadgeType.Backstab] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Backstab, unit);
        }
    }

    /// <summary>
    /// Called from the Explosion secondary effect. Only bullet kills of enemy infantry count.
    /// </summary>
    void UpdateHeadshot(ServerUnit target, ProjectileType projectileType)
    {
        if (target.prototype.type != UnitType.Infantry)
        {
            return;
        }

        if (projectileType != ProjectileType.Bullet)
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        Player player = unit.GetPlayer();

        player.headshotCounter++;

        if (player.headshotCounter == GameParams.MissionParams.badgeParams[BadgeType.HeadshotExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.HeadshotExtended, unit);
            player.headshotCounter = 0;
        }
        else if (player.headshotCounter > 0 && player.headshotCounter % GameParams.MissionParams.badgeParams[BadgeType.Headshot] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Headshot, unit);
        }
    }

    /// <summary>
    /// Only AA and SPAA kills of enemy aircraft count. There is a single tier, and the counter
    /// resets when it is reached.
    /// </summary>
    void UpdateDestroyAirPlane(ServerUnit target)
    {
        if (target.prototype.type != UnitType.Aircraft || (unit.prototype.subtype != Subtype.AA && unit.prototype.subtype != Subtype.SPAA))
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        Player player = unit.GetPlayer();

        player.destoryAirplaneCounter++;

        if (player.destoryAirplaneCounter == GameParams.MissionParams.badgeParams[BadgeType.DestoryAirplane])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.DestoryAirplane, unit);
            player.destoryAirplaneCounter = 0;
        }
    }

	/// <summary>
	/// Increments on every call with no filter, and resets after the Wounded badge is awarded.
	/// </summary>
	internal void UpdateWounded()
	{
		Player player = unit.GetPlayer();

		player.woundedCounter++;

		if (player.woundedCounter == GameParams.MissionParams.badgeParams[BadgeType.Wounded])
		{
			MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Wounded, unit);
			player.woundedCounter = 0;
		}
	}

    /// <summary>
    /// Sets the suffering flag. Starting notifies the tutorial and the unit's group. Recovering
    /// with executeActionAfterRecovery lets the group re-issue its current command; without a
    /// group, the unit stands up if out of combat and eligible, otherwise it stops.
    /// </summary>
    internal void SetSuffering(bool isSuffering, bool executeActionAfterRecovery = false)
    {     
        unit.state.isSuffering = isSuffering;

        if (isSuffering)
        {          
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.SufferingStarted))
            {
                MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.SufferingStarted, unit);
            }       
            
            if (unit.unitGroup)
            {
                unit.unitGroup.OnUnitBeginsToSuffer(unit);
            }
        }
        else if (executeActionAfterRecovery)
        {           
            if (unit.unitGroup != null)
            {
                unit.unitGroup.ExecuteCurrentCommandOnNewUnit(unit);
            }
            else if (unit.state.isOutOfCombat && ShouldAutoStandUp())
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
            }
            else
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
            }
        }
    }
}
