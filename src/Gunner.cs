/*
 * Runs one weapon slot of a server-side unit: it picks targets, turns the turret and sets
 * elevation, asks the unit's driver to move or detour into a firing position, and decides each
 * frame whether the attached ServerWeapon may fire. ServerStart must run first, because it creates
 * the GunnerCommand and the type-specific ServerWeapon that most other members read, and the state
 * property indexes the unit's shared gunner state by that weapon's id. Each frame ServerPreUpdate
 * handles targets, the weapon pre-update, movement, idle sway and turret turning, and ServerUpdate
 * then gates and triggers firing. Unit and building groups feed targets in through
 * UpdateUnitGroupTarget, the building candidate lists and TargetHostile. The nested GunnerCommand
 * keeps a gunner-chosen target and an externally given parent order side by side, and after each
 * change it writes the validity and ready-to-shoot flags into the shared state.
 */
using Kite;
using UnityEngine;
using System;
using System.Collections.Generic;

public partial class Gunner
{
    /// <summary>
    /// Resolved in ServerStart: the prototype's own properties are used unless it references
    /// another prototype object, in which case that one's properties are taken.
    /// </summary>
    internal GunnerProperties gunnerInfo;
    internal WeaponPrototype weaponInfo;
    private bool isDisabled = false;	// Gunner is immobilized (ex. CrewIncapacitated, Repairing, ...)
    /// <summary>
    /// Reciprocal of the first projectile's speed. It stays 0 when that speed is not positive, and
    /// GetPredictedTargetPosition then skips lead prediction. Example: speed 500 gives 0.002, so a
    /// target 300 units away means a 0.6 s flight time.
    /// </summary>
    internal float invProjectileSpeed;

    /// <summary>
    /// Set by TurnTurretTo when a child pseudo turret forwards its turn request here. While it is
    /// set, TurnTowardsTarget skips this turret's own turn, and that call clears it again.
    /// </summary>
    private bool turretOverride;				// We are overriding the default turretDir in favor of a higher priority source
    /// <summary>
    /// Signed, in degrees per second. CalculateTurnSpeed ramps it by turretAcceleration, and
    /// TurnTurretTo adds speed times frame time to turretDir once per frame.
    /// </summary>
    private float currentTurnSpeed;				// Speed at which we are currently turning the turret
    /// <summary>
    /// Starting at -1 makes the first idle check in UpdateTurretIdle draw an offset at once,
    /// because elapsed time already exceeds it.
    /// </summary>
    private float nextIdleTurnTime = -1f;		// turret is "idle" if no command is present, this is when to change the direction
    /// <summary>
    /// Lies between -20 and 20 degrees and is set back to 0 whenever the unit stops idling.
    /// TurnTowardsTarget uses it only for resetPassiveHeading gunners.
    /// </summary>
    private float idleTurnAngleOffset;			// offset when turning during "idle" phase

    private ServerUnit unit;
    /// <summary>
    /// Null unless useTurretPivotForAiming is set; GetAimPivot then falls back to the unit's own
    /// position.
    /// </summary>
    private ServerTransform pivot;             // transform of the turret

    /// <summary>
    /// Created in ServerStart from the gunner type; firing, ammo, range checks and turret direction
    /// all go through it.
    /// </summary>
    internal ServerWeapon serverWeapon;
    /// <summary>
    /// True after start and after elevation resets. It halves turret speed in GetMaxTurretSpeed,
    /// and TurnTowardsTarget clears it as soon as a valid command supplies an aim point.
    /// </summary>
    internal bool initialState;
    /// <summary>
    /// Countdown in seconds after the driver stops moving. ServerUpdate refuses to fire while it is
    /// above zero.
    /// </summary>
    internal float postMovementPreparation;

    /// <summary>
    /// Created in ServerStart and not replaced afterwards in this code, so members use it without
    /// null checks.
    /// </summary>
    private GunnerCommand currentCommand;
    /// <summary>
    /// Stored by AuthorizeControl and cleared by ResignControl. UpdateMovement sends move and
    /// detour requests through it only after GetAuthorizedControl has returned non-null.
    /// </summary>
    private DriverBase authorizedDriver;
    internal ServerUnit ownedNurseUnit;

    /// <summary>
    /// When true, IsNonAuthoritive reports nonAuthoritiveOverride instead of the prototype's
    /// nonAuthoritive setting.
    /// </summary>
    internal bool doOverrideAuthoritive;
    internal bool nonAuthoritiveOverride;

    /// <summary>
    /// Half-width in degrees of the fixed arc used when the crew manager limits turret rotation.
    /// UpdateTurretIdle also uses it as the idle sway amplitude.
    /// </summary>
    internal const float externalRotationLimit = 20f;
    /// <summary>
    /// Padding in world units added to the range in GetMaxOperationRangeSqr. UpdateTurretIdle also
    /// uses it as the upper bound, in seconds, between idle re-aims.
    /// </summary>
    private const float rangeTolerance = 10f;
    /// <summary>
    /// Phase shift for the one-in-ten private target recheck in UpdateTargets. It steps down by one
    /// whenever a recheck frame clashes with a group batch, cycling 0, -1 … -9 and back to 0.
    /// </summary>
    private int updateOffset = 0;
    /// <summary>
    /// Arrival tolerance is this fraction of the range band between minimum and maximum range.
    /// </summary>
    private const float arrivalToleranceFactor = 0.25f;
    /// <summary>
    /// The target whose presence made UpdateMovement request attack height; it is cleared whenever
    /// the elevation request is released.
    /// </summary>
    internal ServerUnit elevationControlTarget;
    private const float turnPredictionFactor = 0.5f;
    /// <summary>
    /// Weapon slot index that CanShoot refuses to fire while an amphibious unit is in water.
    /// </summary>
    private const int WeaponID_HullMgOnType2KaMi = 2;

    /// <summary>
    /// The module's offset from its owner in the owner's local frame, computed by InitModuleGunner.
    /// For HugeTargets it is divided per axis by the owner's aimVolume.
    /// </summary>
    private Vec2 aimOffset = Vec2.zero;

    public bool Enabled
    {
        get { return !isDisabled; }
        set { isDisabled = !value; }
    }

    private bool autoCast
    {
        // Automatic targeting is allowed unless the unit has autocast switched off, and for human
        // players only when the weapon allows autocast by the player. UpdatePrivateTarget,
        // UpdateEmptyTarget and UpdateBuildingGroupTarget restrict or drop automatic targets when
        // it is false.
        get { return !unit.state.noAutoCast && (!MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) || weaponInfo.autocastByPlayer); }
    }

    internal GunnerCommand CurrentCommand
    {
        get { return currentCommand; }
    }

    public bool IsNonAuthoritive
    {
        // A non-authoritive gunner never steers the driver: GetAuthorizedControl returns null, and
        // UpdateMovement returns before any elevation, detour or move request.
        get { return doOverrideAuthoritive ? nonAuthoritiveOverride : gunnerInfo.nonAuthoritive; }
    }

    internal void ServerStart(GunnerInfo prototype, ServerUnit unit, ServerTransform pivot, int weaponId)
    {
        // Created first so the command exists even when the method returns early below.
        currentCommand = new GunnerCommand(this);
        // The prototype object is tested with Unity's object truthiness, so a missing or destroyed
        // referenced prototype falls back to the own properties.
        gunnerInfo = !prototype.prototype ? prototype.properties : prototype.prototype.properties;
        weaponInfo = prototype.weapon;
        this.unit = unit;
        this.pivot = gunnerInfo.useTurretPivotForAiming ? pivot : null;
        // Only the first projectile's speed is used. A missing projectile or a speed of zero or
        // less leaves invProjectileSpeed at 0, which turns lead prediction off.
        if (weaponInfo != null && weaponInfo.projectiles.Length > 0 && weaponInfo.projectiles[0].speed > 0)
        {
            invProjectileSpeed = 1f / weaponInfo.projectiles[0].speed;
        }

        // A missing weapon is logged and the method returns before serverWeapon is created and
        // before initialState is set.
        if (weaponInfo == null)
        {
            Debug.LogError("Mission weaponInfo: " + unit.name);
            return;
        }

        // A slot naming itself as parent is only logged. GetMaxTurretSpeed and TurnTurretTo
        // compare the parent they look up against this gunner before forwarding.
        if (gunnerInfo.parentGunner == weaponId)
        {
            Debug.LogError("Weapon in " + unit.name + " refers itself as parent gunner at index " + weaponId);
        }

        // Each support, engineering, mine, smoke and deployment type gets its own ServerWeapon
        // subclass, and the heavy gun, shovel and naval deployers also receive the unit. Any other
        // type, including ordinary guns, gets the base ServerWeapon.
        switch (weaponInfo.gunnerType)
        {
            case GunnerType.Medkit:
                serverWeapon = new ServerMedkit();
                break;
            case GunnerType.MedicineKit:
                serverWeapon = new ServerMedicineKit();
                break;
            case GunnerType.RepairManager:
                serverWeapon = new ServerRepairManager();
                break;
            case GunnerType.ReinforceManager:
                serverWeapon = new ServerReinforceManager();
                break;
            case GunnerType.Repairkit:
                serverWeapon = new ServerRepairkit();
                break;
            case GunnerType.AmmoSupplyManager:
                serverWeapon = new ServerAmmoSupplyManager();
                break;
            case GunnerType.AmmoSupplykit:
                serverWeapon = new ServerAmmoSupplykit();
                break;
            case GunnerType.AmmoSelfSupply:
                serverWeapon = new ServerAmmoSelfSupply();
                break;
            case GunnerType.FuelSupplyManager:
                serverWeapon = new ServerFuelSupplyManager();
                break;
            case GunnerType.FuelSupplykit:
                serverWeapon = new ServerFuelSupplykit();
                break;
            case GunnerType.SupplyTransfer:
                serverWeapon = new ServerSupplyManager();
                break;
            case GunnerType.Mine:
                serverWeapon = new ServerMine();
                break;
            case GunnerType.MineDetector:
                serverWeapon = new ServerMineDetector();
                break;
            case GunnerType.MineKit:
                serverWeapon = new ServerMinekit();
                break;
            case GunnerType.TNTKit:
                serverWeapon = new ServerTNTkit();
                break;
            case GunnerType.SmokeGrenadeLauncher:
                serverWeapon = new ServerSmokeGrenadeLauncher();
                break;
            case GunnerType.SmokeGrenade:
                serverWeapon = new ServerSmokeGrenade();
                break;
            case GunnerType.Deployer:
                serverWeapon = new ServerDeployer();
                break;
            case GunnerType.Demolisher:
                serverWeapon = new ServerDemolisher();
                break;
            case GunnerType.MedicineHealManager:
                serverWeapon = new ServerMedicineHealManager();
                break;
            case GunnerType.SatchelCharge:
                serverWeapon = new ServerSatchelCharge();
                break;
            case GunnerType.HeavyGun:
                serverWeapon = new ServerHeavyGunDeployer(unit);
                break;
            case GunnerType.Shovel:
                serverWeapon = new ServerDiggedHoleDeployer(unit);
                break;
            case GunnerType.BanzaiCharge:
                serverWeapon = new ServerBanzaiCharge();
                break;
            case GunnerType.NavalDeployer:
                serverWeapon = new NavalDeployer(unit);
                break;
            default:
                serverWeapon = new ServerWeapon();
                break;
        }
        // weaponId must be assigned before ServerWeapon.ServerStart. The state property and the
        // crew checks look up this slot by the same id.
        serverWeapon.weaponId = weaponId;
        serverWeapon.ServerStart(unit, prototype, this);
        // Starts in the initial state, with half turret speed and reset elevation, until
        // TurnTowardsTarget gets a valid aim point.
        initialState = true;
    }

    internal void InitModuleGunner()
    {
        // Only modules owned by another unit in HugeTargets or ScatterArea mode store an offset;
        // every other gunner keeps aimOffset at zero.
        if (gunnerInfo.targetingMode == TargetingMode.HugeTargets || gunnerInfo.targetingMode == TargetingMode.ScatterArea)
        {
            if (unit.HasOwner())
            {
                // Takes the world offset from the owner's position to this module's position and
                // rotates it by minus the owner's yaw, giving the offset in the owner's local
                // frame.
                aimOffset = unit.ServerPosition - unit.ownerUnit.ServerPosition;
                aimOffset = Kite.Vec2.Rotate(aimOffset, -unit.ownerUnit.ServerYaw.degrees);
                // For HugeTargets each axis becomes a fraction of the owner's aimVolume, so
                // GetHugeTargetAimPoint can scale it onto a target of any size. Example: a module
                // 10 units to the side on an owner with aimVolume.x 40 stores 0.25. A zero volume
                // on an axis stores 0 for that axis.
                if (gunnerInfo.targetingMode == TargetingMode.HugeTargets)
                {
                    if (unit.ownerUnit.prototype.aimVolume.x > 0)
                    {
                        aimOffset.x = aimOffset.x / unit.ownerUnit.prototype.aimVolume.x;
                    }
                    else
                    {
                        aimOffset.x = 0;
                    }
                    if (unit.ownerUnit.prototype.aimVolume.z > 0)
                    {
                        aimOffset.z = aimOffset.z / unit.ownerUnit.prototype.aimVolume.z;
                    }
                    else
                    {
                        aimOffset.z = 0;
                    }
                }
            }
        }
    }

    internal bool ServerPreUpdate()
    {
        // Disabled, Dummy and non-eligible exclusive gunners do no targeting, movement or turning,
        // and they report false.
        if (!Enabled || weaponInfo.gunnerType == GunnerType.Dummy)
        {
            return false;
        }

        // With primaryExclusive set, only the unit's current primary gunner runs; the other slots
        // sit idle.
        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
        {
            return false;
        }

        // Order matters: the target is chosen first, then the weapon pre-update runs, then the
        // driver is steered toward the target, then idle sway is refreshed, and finally the turret
        // turns toward the result of all of these.
        UpdateTargets();
        serverWeapon.ServerPreUpdate();
        UpdateMovement();
        UpdateTurretIdle();
        TurnTowardsTarget();

        // True while reloading. If targeting is disabled during reload, it is true only in the
        // post-shot window: with ReloadTime 4 and postShotTime 0.5 it holds while nextShotTime
        // exceeds 3.5.
        return serverWeapon.IsReloading() && (!gunnerInfo.disableTargetingWhenReloading || state.nextShotTime > ReloadTime - weaponInfo.postShotTime);
    }

    internal void ServerUpdate()
    {
        // Decides whether the weapon fires this frame, using the command and turret state that
        // ServerPreUpdate left behind. Every early return skips ServerWeapon.ServerUpdate.
        if (!Enabled)
        {
            return;
        }

        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
        {
            return;
        }

        // A missing crew member for this slot, a passive unit (except satchel charge units) or a
        // neutral capturable unit resets the weapon, instead of just skipping the frame.
        if (!unit.crewManager.HasGunner(serverWeapon.weaponId) || (unit.prototype.type != UnitType.SatchelCharge && unit.IsPassive()) || unit.IsNeutralCapturable())
        {
            serverWeapon.Reset();
            return;
        }

        // Copies a banzai charge's chosen target into the unit's synced state.
        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && CurrentCommand != null && CurrentCommand.TargetUnit != null)
        {
            unit.state.targetUnit = CurrentCommand.TargetUnit.unitIdx;
        }

        // Set-up delay after moving. While the driver reports speed the timer is refilled to the
        // full value; after stopping it counts down by the server frame time. Example: 2 s with
        // 0.1 s frames blocks fire for 20 frames after the last moving frame.
        if (gunnerInfo.postMovementPreparation > 0)
        {
            if (unit.currentDriver != null && unit.state.currentDriverState.movementSpeed > 0)
            {
                postMovementPreparation = gunnerInfo.postMovementPreparation;
            }
            else if (postMovementPreparation > 0)
            {
                postMovementPreparation -= GameLogic.serverFrameTime;
            }

            if (postMovementPreparation > 0)
            {
                return;
            }
        }

        // Holds fire on a commanded unit this player cannot see (mine2 units excepted) and while
        // the unit is undeploying its heavy gun.
        if (((CurrentCommand.TargetUnit != null) && !CurrentCommand.TargetUnit.IsVisible(unit.state.player)) && (!unit.isMine2Unit)
            || (unit.currentCommand != null &&
            (unit.currentCommand.commandType == UnitCommandType.UndeployHeavyGun)))
        {
            return;
        }

        if (CanShoot())
        {
            serverWeapon.ServerUpdate();
        }
    }

    private bool CanShoot()
    {
        // Also used by SetTarget to decide whether an attack acknowledgement is voiced. A
        // temporary disable timer blocks firing outright.
        if (unit.tempDisableGunnersTimer > 0f)
        {
            return false;
        }

        // Amphibious units may not fire the slot with this id while in water.
        if (unit.prototype.auxType == AuxiliaryType.Amphibious && unit.IsInWater() && serverWeapon.weaponId == WeaponID_HullMgOnType2KaMi)
        {
            return false;
        }

        // Any one of these conditions allows fire: the unit is not defensive, not out of combat,
        // on an attack-move order, owned by a computer player, on a unit-issued command, or the
        // gunner is a medkit or medicine kit. So only a defensive, out-of-combat unit of a
        // non-computer player, without attack-move or a unit command, is held back.
        return !unit.IsDefensive() || !unit.state.isOutOfCombat || (unit.currentCommand != null && unit.currentCommand.IsAttackMove()) || MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) || currentCommand.authority == CommandAuthority.Unit ||
            weaponInfo.gunnerType == GunnerType.Medkit || GunnerType.MedicineKit == weaponInfo.gunnerType;
    }

    internal bool IsBusy()
    {
        // Busy means a valid command or a reloading weapon. The null checks let callers ask before
        // ServerStart has created either.
        return (currentCommand != null && currentCommand.IsValid()) || (serverWeapon != null && serverWeapon.IsReloading());
    }

    internal void AuthorizeControl(DriverBase driver)
    {
        this.authorizedDriver = driver;
    }

    internal void ResignControl(DriverBase driver)
    {
        // Clears the driver only if it is the stored one, so an older driver resigning cannot
        // revoke a newer authorization.
        if (this.authorizedDriver == driver)
        {
            this.authorizedDriver = null;
        }
    }

    internal bool IsSpecialGunner()
    {
        // Support, mine and banzai types. They skip attack voice lines, the hold-position limit in
        // GetAuthorizedControl and the weapon training range bonus, and together with short-range
        // gunners they use targeting range instead of shooting range.
        return weaponInfo.gunnerType == GunnerType.Repairkit ||
            weaponInfo.gunnerType == GunnerType.RepairManager ||
            weaponInfo.gunnerType == GunnerType.ReinforceManager ||
            weaponInfo.gunnerType == GunnerType.Medkit ||
            weaponInfo.gunnerType == GunnerType.AmmoSupplykit ||
            weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
            weaponInfo.gunnerType == GunnerType.AmmoSelfSupply ||
            weaponInfo.gunnerType == GunnerType.FuelSupplykit ||
            weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
            weaponInfo.gunnerType == GunnerType.Mine ||
            weaponInfo.gunnerType == GunnerType.MineDetector ||
            weaponInfo.gunnerType == GunnerType.MineKit ||
            weaponInfo.gunnerType == GunnerType.BanzaiCharge ||
            weaponInfo.gunnerType == GunnerType.MedicineHealManager ||
            weaponInfo.gunnerType == GunnerType.MedicineKit;
    }

    internal bool IsShortRangeGunner()
    {
        return weaponInfo.gunnerType == GunnerType.Grenade || weaponInfo.weaponType == WeaponType.Panzerfaust;
    }

    internal bool UseTargetingRange()
    {
        // Gunners that use the weapon's targeting range through serverWeapon.IsInTargetingRange,
        // rather than the shooting range and line-of-sight path, in IsInTargetingRange.
        return IsSpecialGunner() || IsShortRangeGunner();
    }

    internal DriverBase GetAuthorizedControl(bool checkLimitation = false)
    {
        // Returns the driver this gunner may steer, or null. UpdateMovement, CanTurnTo and
        // IsInTargetingRange treat null as "do not move the unit for this gunner".
        if (IsNonAuthoritive)
        {
            return null;
        }

        // With checkLimitation, ordinary gunners lose control while the unit idles on Stop and
        // holds position, so automatic targets cannot pull the unit out of place.
        if (checkLimitation && !IsSpecialGunner() && unit.IsIdle(UnitCommandType.Stop) && unit.IsHoldMove())
        {
            return null;
        }

        // Units in player or non-skirmish-AI groups may not chase a commanded target that lies
        // outside the group's defense radius around its base position.
        if (unit.unitGroup != null && unit.unitGroup.type != UnitGroup.UnitGroupType.AI && !unit.unitGroup.IsSkirmishAI())
        {
            if (currentCommand != null && currentCommand.CommandTargetUnit != null && !serverWeapon.IsInRangeFrom(currentCommand.CommandTargetUnit, unit.unitGroup.basePosition, unit.unitGroup.defenseRadius))
            {
                return null;
            }
        }

        return authorizedDriver;
    }

    internal bool GetCombatLocation(ref Vec2 point)
    {
        // The point is written only when the command is valid; otherwise it is left as the caller
        // passed it.
        if (currentCommand != null && currentCommand.IsValid())
        {
            point = currentCommand.TargetPoint;
            return true;
        }

        return false;
    }

    internal bool SetCommand(UnitCommand command)
    {
        // With ValidateTurretAlignment the point must be inside the turret limits and within
        // shooting range. Otherwise the command is refused and nothing changes.
        if (Utils.HasFlag(command.flags, CommandFlags.ValidateTurretAlignment))
        {
            if (!CanTurretHandleTarget(command.targetPoint) || !serverWeapon.IsInShootingRange(null, command.targetPoint))
            {
                return false;
            }
        }

        // Warship module attacks speak through the owner unit. Plain attacks by non-special
        // gunners speak unless SuppressVoice is set. Unit-target or supply commands get a movement
        // acknowledgement.
        if (command.IsWarshipModuleAttackCommand() && unit.HasOwner())
        {
            unit.ownerUnit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, false));
        }
        else if (command.IsAttackingOnly() && !IsSpecialGunner() && !Utils.HasFlag(command.flags, CommandFlags.SuppressVoice))
        {
            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, false));
        }
        else if (command.IncludesUnitTarget() || command.IsSupplyCommand())
        {
            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, false));
        }

        // Stored with Unit authority. The reference alignment is the target's alignment as this
        // player sees it, or None for ground commands.
        currentCommand.SetCommand(command, CommandAuthority.Unit, command.targetUnit != null ? command.targetUnit.GetUnitAlignment(unit.state.player) : Unit.UnitAlignment.None);
        return true;
    }

    internal Vector3 GetCommandTargetPosition()
    {
        // Returns the zero vector when there is no valid command, so callers cannot tell this
        // apart from a real target at the origin.
        if (currentCommand == null || !currentCommand.IsValid())
        {
            return Vector3.zero;
        }

        return currentCommand.TargetPoint;
    }

    internal void ResetCommand()
    {
        // Clears both command slots and fully resets the weapon; ResetCommandAndReload clears the
        // same slots but puts the weapon into reload instead.
        currentCommand.ResetCommand();
        serverWeapon.Reset();
    }

    internal void ResetCommandAndReload()
    {
        currentCommand.ResetCommand();
        serverWeapon.ResetToReload();
    }

    internal bool CanAffectTarget(ServerUnit targetUnit, bool checkVisibility = true, int projectileIdx = -1)
    {
        // With no projectile given, the best one for the target type is chosen; a second -1 means
        // no projectile fits, and the answer is false.
        if (projectileIdx == -1)
        {
            projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.prototype.type);
        }
        if (projectileIdx == -1)
        {
            return false;
        }

        ProjectilePrototype pp = weaponInfo.projectiles[projectileIdx];
        // The projectile must accept the target's type. With checkVisibility the target must also
        // be visible to this player, or, for computer players only, heard.
        return pp.ValidateTargetType(targetUnit.GetUnitType()) && (!checkVisibility || targetUnit.IsVisible(unit.state.player) || (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) && targetUnit.IsHeard(unit.state.player)));
    }

    private bool CanPrivatelyEngageTarget(ServerUnit targetUnit)
    {
        // Extra filters for automatic search only. Supply depots are reserved for AmmoSelfSupply
        // gunners.
        if (targetUnit.IsSupplyDepot() && weaponInfo.gunnerType != GunnerType.AmmoSelfSupply)
        {
            return false;
        }

        // With exclusiveTargeting, a target already held by another gunner of the same unit is
        // skipped, so the unit spreads its fire.
        if (gunnerInfo.exclusiveTargeting)
        {
            foreach (Gunner gunner in unit.gunners)
            {
                if (gunner == this)
                {
                    continue;
                }

                if (gunner.CurrentCommand.TargetUnit == targetUnit)
                {
                    return false;
                }
            }
        }

        // Human control
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player))
        {
            // Non-computer players never auto-target mines; mines are left to explicit orders.
            return targetUnit.GetUnitType() != UnitType.Mine;
        }

        return true;
    }

    internal bool CanHandleTarget(ServerUnit targetUnit, UnitCommand refCommand, bool checkFaction, bool explicite)
    {
        int overridePrjIdx = -1;
        AmmoType overrideAmmoType = AmmoType.None;
        // Ammo flags on the command choose an override ammo type. The first match wins, in the
        // order APCR, ImprovedHE, ImprovedFirePower2, then Reinforce, and Reinforce does not apply
        // to ExecuteRepair commands.
        if (refCommand != null)
        {
            if (Utils.HasFlag(refCommand.flags, CommandFlags.APCRAttack))
            {
                overrideAmmoType = AmmoType.APCR;
            }
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.ImprovedHEAttack))
            {
                overrideAmmoType = AmmoType.ImprovedHE;
            }
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.ImprovedFirePower2Attack))
            {
                overrideAmmoType = AmmoType.ImprovedFirePower2;
            }
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.Reinforce) && refCommand.commandType != UnitCommandType.ExecuteRepair)
            {
                overrideAmmoType = AmmoType.Reinforce;
            }
        }
        // Reinforce needs a matching projectile or the target is refused.
        if (overrideAmmoType == AmmoType.Reinforce)
        {
            overridePrjIdx = serverWeapon.GetProjectileIdx(ProjectileType.Reinforce, overrideAmmoType);
            if (overridePrjIdx == -1)
            {
                return false;
            }
        }
        else if (overrideAmmoType != AmmoType.None)
        {
            // ImprovedHE and ImprovedFirePower2 are looked up as area projectiles and APCR as a
            // unit projectile. If none exists the index stays -1, and CanAffectTarget falls back
            // to the best projectile.
            ProjectileType refType = overrideAmmoType == AmmoType.ImprovedHE || overrideAmmoType == AmmoType.ImprovedFirePower2 ? ProjectileType.Area : ProjectileType.Unit;
            overridePrjIdx = serverWeapon.GetProjectileIdx(refType, overrideAmmoType);
        }

        // The command's target conditions are checked without the faction rules (checkFaction as
        // passed), and the target must be affected and visible.
        return CheckTargetConditions(targetUnit, checkFaction, explicite, refCommand) && CanAffectTarget(targetUnit, true, overridePrjIdx);
    }

    internal bool IsSuitableForCommandType(UnitCommandType commandType)
    {
        // Maps a command type to the weapon or gunner type that can carry it out; the first
        // matching branch decides.
        if (commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackGroundWithGrenade)
        {
            return weaponInfo.weaponType == WeaponType.Grenade;
        }

        if (commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackGroundWithSatchelCharge)
        {
            return weaponInfo.weaponType == WeaponType.SatchelCharge;
        }

        if (commandType == UnitCommandType.DeployFighter
         || commandType == UnitCommandType.DeployBomber
         || commandType == UnitCommandType.DeployTorpedoBomber)
        {
            return weaponInfo.weaponType == WeaponType.Normal;
        }

        if (commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackGroundWithPanzerfaust)
        {
            return weaponInfo.weaponType == WeaponType.Panzerfaust;
        }

        if (commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.AttackGroundWithGrenadeAT)
        {
            return weaponInfo.weaponType == WeaponType.GrenadeAT;
        }

        if (commandType == UnitCommandType.Heal)
        {
            return weaponInfo.gunnerType == GunnerType.Medkit;
        }

        if (commandType == UnitCommandType.ExecuteMedicineHeal)
        {
            return weaponInfo.gunnerType == GunnerType.MedicineKit;
        }

        if (commandType == UnitCommandType.Repair ||
            commandType == UnitCommandType.DeployBridge)
        {
            return weaponInfo.gunnerType == GunnerType.RepairManager ||
                weaponInfo.gunnerType == GunnerType.ReinforceManager;
        }

        if (commandType == UnitCommandType.Demolish)
        {
            return weaponInfo.gunnerType == GunnerType.Demolisher;
        }

        if (commandType == UnitCommandType.ExecuteRepair)
        {
            return weaponInfo.gunnerType == GunnerType.Repairkit;
        }

        if (commandType == UnitCommandType.AmmoResupply)
        {
            return weaponInfo.gunnerType == GunnerType.AmmoSupplyManager;
        }

        if (commandType == UnitCommandType.AmmoSelfSupply)
        {
            return weaponInfo.gunnerType == GunnerType.AmmoSelfSupply;
        }

        if (commandType == UnitCommandType.ExecuteAmmoResupply)
        {
            return weaponInfo.gunnerType == GunnerType.AmmoSupplykit;
        }

        if (commandType == UnitCommandType.FuelResupply)
        {
            return weaponInfo.gunnerType == GunnerType.FuelSupplyManager;
        }

        if (commandType == UnitCommandType.TransferSupply)
        {
            return weaponInfo.gunnerType == GunnerType.SupplyTransfer;
        }

        if (commandType == UnitCommandType.ExecuteFuelResupply)
        {
            return weaponInfo.gunnerType == GunnerType.FuelSupplykit;
        }

        if (commandType == UnitCommandType.LayMine)
        {
            return weaponInfo.gunnerType == GunnerType.MineKit;
        }

        if (commandType == UnitCommandType.DigIn)
        {
            return weaponInfo.gunnerType == GunnerType.Shovel;
        }

        if (commandType == UnitCommandType.DeployHeavyGun)
        {
            return weaponInfo.gunnerType == GunnerType.HeavyGun;
        }

        if (commandType == UnitCommandType.LayTNT)
        {
            return weaponInfo.gunnerType == GunnerType.TNTKit;
        }

        if (commandType == UnitCommandType.DisarmMine)
        {
            // Disarming needs a rifle unit, matching the MineDetector branch of
            // CheckTargetConditions.
            return weaponInfo.gunnerType == GunnerType.MineDetector && unit.prototype.subtype == Subtype.Rifle;
        }

        if (commandType == UnitCommandType.AttackGroundWithSmokeGrenade)
        {
            return weaponInfo.weaponType == WeaponType.Smoke;
        }

        if (commandType == UnitCommandType.AttackUnitWithBanzaiCharge || commandType == UnitCommandType.AttackMoveWithBanzaiCharge)
        {
            return weaponInfo.gunnerType == GunnerType.BanzaiCharge;
        }

        if (commandType == UnitCommandType.MedicineHeal)
        {
            return weaponInfo.gunnerType == GunnerType.MedicineHealManager;
        }

        if (commandType == UnitCommandType.ExecuteMedicineHeal)
        {
            return weaponInfo.gunnerType == GunnerType.MedicineKit;
        }

        if (commandType == UnitCommandType.AimTorpedoes || commandType == UnitCommandType.LaunchTorpedoes)
        {
            // Torpedo commands need at least one projectile with torpedo ammo.
            for (int i = 0; i < weaponInfo.projectiles.Length; i++)
            {
                if (weaponInfo.projectiles[i].ammo == AmmoType.Torpedo)
                {
                    return true;
                }
            }

            return false;
        }

        if (commandType == UnitCommandType.AimFlak || commandType == UnitCommandType.StartFlakBarrage)
        {
            return weaponInfo.weaponType == WeaponType.ManualFlak;
        }

        if (commandType == UnitCommandType.AttackMoveWithBanzaiCharge)
        {
            return weaponInfo.gunnerType == GunnerType.BanzaiCharge;
        }

        // Human control
        if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) && !weaponInfo.autocastByPlayer)
        {
            return false;
        }

        return (commandType != UnitCommandType.AttackUnit && commandType != UnitCommandType.AttackGround) || weaponInfo.IsAttackingType();
    }

    internal bool CanAttackGround()
    {
        // An index of -1 means the weapon has no area projectile to fire at ground.
        return serverWeapon.GetBestAreaProjectileIdx() == -1 ? false : true;
    }

    internal bool IsTargetingRestricted()
    {
        // Manual flak only targets while a parent order from the unit is in effect. Otherwise
        // UpdateTargets drops its target and stops.
        return weaponInfo.weaponType == WeaponType.ManualFlak && (!currentCommand.IsValidPrimary() || currentCommand.authority != CommandAuthority.Unit);
    }

    internal float GetMaxRange()
    {
        // Uses the current target, falling back to the ground range when there is none.
        return GetMaxRange(currentCommand.TargetUnit);
    }

    internal float GetMaxRange(ServerUnit target)
    {
        // Aerial range applies only to airborne aircraft; a null target uses ground range. The
        // weapon training bonus adds a percentage for non-special gunners: maxRange 100 with a 10
        // percent bonus gives 110. The aerial range gets no bonus.
        if (target == null || !target.IsAirborneAircraft())
        {
            // Player control
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype) && !IsSpecialGunner())
            {
                return weaponInfo.maxRange * (1f + 0.01f * DamageSystemPrototype.instance.maxRangeIncreaseOfWeaponTraining);
            }
            return weaponInfo.maxRange;
        }
        return weaponInfo.maxAerialRange;
    }

    internal float GetMinRange()
    {
        return weaponInfo.minRange;
    }

    internal float GetTargetingRange()
    {
        /*
		 * Option for AI to use sight as targeting range
		 */
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
        {
            if (weaponInfo.gunnerType == GunnerType.AmmoSupplyManager || weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.FuelSupplyManager || weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.ReinforceManager)
            {
                return unit.prototype.sight;
            }
        }

        return weaponInfo.targetingRange;
    }

    internal float GetPriorityDPS(ServerUnit targetUnit, bool calcWithArmor = true)
    {
        // Non-attacking weapons score 0, so support gunners get no DPS-based priority.
        if (!weaponInfo.IsAttackingType())
        {
            return 0f;
        }

        int projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.GetUnitType());
        if (projectileIdx == -1)
        {
            return 0f;
        }

        ProjectilePrototype projectilePrototye = weaponInfo.projectiles[projectileIdx];

        // Projectile 0 counts fully and any fallback projectile counts half; a target that is not
        // a primary type halves it again. Example: a fallback projectile against a secondary
        // target type scores a quarter of its DPS.
        float noPriority = projectileIdx > 0 ? 0.5f : 1f;
        if (!projectilePrototye.ValidatePrimaryTargetType(targetUnit.GetUnitType()))
        {
            noPriority *= 0.5f;
        }

        return noPriority * GetBaseDPS(projectilePrototye, targetUnit, calcWithArmor);
    }

    internal float GetAIGroupDPS(ServerUnit targetUnit, bool calcWithArmor = true)
    {
        // Unweighted DPS with the best projectile. Used by the group vulnerability and threat
        // scores, so the group compares raw damage output.
        if (!weaponInfo.IsAttackingType())
        {
            return 0f;
        }

        int projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.GetUnitType());
        if (projectileIdx == -1)
        {
            return 0f;
        }

        ProjectilePrototype projectilePrototye = weaponInfo.projectiles[projectileIdx];

        return GetBaseDPS(projectilePrototye, targetUnit, calcWithArmor);
    }

    internal float GetBaseDPS(ProjectilePrototype projectilePrototye, ServerUnit targetUnit, bool calcWithArmor = true)
    {
        float DPS;

        // Per-shot damage is scaled by the damage system's multiplier for projectile type, shooter
        // subtype and target type; a zero multiplier returns 0 at once.
        float damage = projectilePrototye.damage;
        damage *= DamageSystemPrototype.instance.GetDamageMultiplier(projectilePrototye.projectileType, unit.prototype.subtype, targetUnit.GetUnitType());
        if (damage == 0f)
        {
            return 0f;
        }

        if (calcWithArmor)
        {
            // Non-normal gunner types assume top armor. Normal gunners without line of sight
            // assume front armor; otherwise they use the real side facing the shooter.
            DamageSystem.AttackerDirection direction = DamageSystem.AttackerDirection.Top;
            if (weaponInfo.gunnerType == GunnerType.Normal)
            {
                if (!IsShootableUnit(targetUnit))
                {
                    direction = DamageSystem.AttackerDirection.Front;
                }
                else
                {
                    direction = targetUnit.damageSystem.GetAttackerDirection(unit.ServerPosition);
                }
            }
            // Armor is subtracted per shot and floored at 0, so weak rounds against heavy armor
            // score nothing.
            damage = Mathf.Max(0f, damage - targetUnit.damageSystem.GetArmor(direction, projectilePrototye.ammo));
        }

        // Consider continuous shots which have burst between shots + reloading
        if (weaponInfo.reloadAfterShotNumber > 0)
        {
            // Burst weapons average one full cycle. Example: 3 shots of 30 damage with ReloadTime
            // 4, ReshotTime 0.5 and preShotTime 0.1 give 90 / (4 + 2 × 0.5 + 3 × 0.1) = 90 / 5.3,
            // about 17 per second.
            float oneLoopDamage = damage * weaponInfo.reloadAfterShotNumber;
            float oneLoopTime = ReloadTime + (weaponInfo.reloadAfterShotNumber - 1.0f) * ReshotTime + weaponInfo.reloadAfterShotNumber * weaponInfo.preShotTime;
            DPS = oneLoopDamage / oneLoopTime;
        }
        else
        {
            // Single-shot cadence. Example: 30 damage with ReshotTime 0.5 and preShotTime 0.1
            // gives 50 per second. ReloadTime is not part of this formula.
            DPS = damage / (ReshotTime + weaponInfo.preShotTime);
        }

        return DPS;
    }

    internal UnitState.GunnerState state
    {
        // This slot's entry in the unit's synced state, indexed by weaponId. It is usable only
        // after ServerStart has created serverWeapon.
        get { return unit.state.gunners[serverWeapon.weaponId]; }
    }

    internal Angle GetTurretDir()
    {
        return serverWeapon.turretDir;
    }

    internal Angle GetWeaponElevation()
    {
        return serverWeapon.elevation;
    }

    // Pseudo Turrets are different to the primary gunner's turret
    internal float GetMaxTurretSpeed()
    {
        // A primary gunner with a parent reports the parent's speed, because TurnTurretTo forwards
        // its turning to that parent.
        if (unit.primaryGunner == this && gunnerInfo.parentGunner >= 0)
        {
            Gunner parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
            if (parentGunner != null && parentGunner != this)
            {
                return parentGunner.GetMaxTurretSpeed();
            }
        }
        // Own speed is reduced by 20 percent when not fully crewed and halved in the initial
        // state. Example: turretSpeed 30 gives 24, then 12.
        float speed = gunnerInfo.turretSpeed;
        if (!unit.completelyCrewed)
        {
            speed *= 0.8f;
        }

        if (initialState)
        {
            speed *= 0.5f;
        }

        return speed;
    }

    internal bool HasTurret()
    {
        // Zero turret speed means a fixed mount; facing a target then needs the hull to rotate
        // (see CanTurnTo).
        return GetMaxTurretSpeed() > 0;
    }

    internal Vector3 GetAimPivot()
    {
        // Without a turret pivot, aim is measured from the unit's own position.
        if (pivot == null)
        {
            return unit.ServerPosition;
        }

        return pivot.position;
    }

    internal bool GetTurretLimits(ref float left, ref float right)
    {
        return GetTurretLimits(gunnerInfo, unit.crewManager, ref left, ref right);
    }

    internal static bool GetTurretLimits(GunnerProperties gunnerInfo, CrewManager crewManager, ref float left, ref float right)
    {
        // A crew manager that limits rotation forces a fixed arc of ±20 degrees, regardless of the
        // configured limits.
        if (crewManager != null && crewManager.LimitsTurretRotation())
        {
            left = -externalRotationLimit;
            right = externalRotationLimit;
            return true;
        }

        // Configured limits are offsets from baseRotation. If both are zero the turret is
        // unlimited: the method returns false and leaves left and right unchanged. Callers treat
        // left greater than right as an arc that wraps through the angle seam.
        if (gunnerInfo.rotationLimitLeft != 0 || gunnerInfo.rotationLimitRight != 0)
        {
            left = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitLeft).degrees;
            right = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitRight).degrees;
            return true;
        }
        return false;
    }

    internal bool GetTurretExclusion(ref float left, ref float right)
    {
        return GetTurretExclusion(gunnerInfo, ref left, ref right);
    }

    internal static bool GetTurretExclusion(GunnerProperties gunnerInfo, ref float left, ref float right)
    {
        // A forbidden arc, built from baseRotation like the limits. If both offsets are zero there
        // is none, and the method returns false.
        if (gunnerInfo.rotationExclusionLeft != 0 || gunnerInfo.rotationExclusionRight != 0)
        {
            left = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationExclusionLeft).degrees;
            right = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationExclusionRight).degrees;
            return true;
        }
        return false;
    }

    internal bool CanTurretHandleTarget(Vec2 targePoint)
    {
        // Fixed mounts cannot bring the turret to bear; without limits any bearing is accepted.
        if (!HasTurret())
        {
            return false;
        }

        float left = 0f;
        float right = 0f;
        if (GetTurretLimits(ref left, ref right))
        {
            // The bearing from the aim pivot to the point is taken relative to the hull's yaw
            // before comparing with the limits.
            Angle angle = Angle.FromDir(targePoint - (Vec2)GetAimPivot()) - unit.ServerYaw;
            if (left < right)
            {
                return angle.degrees >= left && angle.degrees <= right;
            }
            else
            {
                // Wrapped arc: accepts a bearing at or beyond left or at or below right. Example:
                // left 120 and right -120 accept 150 and -130 but refuse 0.
                return angle.degrees >= left || angle.degrees <= right;
            }
        }
        return true;
    }

    internal bool CanTurnTo(Vec2 target)
    {
        if (GetMaxTurretSpeed() > 0f && CanTurretHandleTarget(target))
        {
            return true;
        }

        // If the turret cannot reach the point, the whole unit must rotate. Only the primary
        // gunner or an infantry unit may ask for that.
        if (unit.primaryGunner != this && unit.GetUnitType() != UnitType.Infantry)
        {
            return false;
        }

        DriverBase auth = unit.currentDriver;
        // Turning then needs a driver that is either the one authorized for this gunner (with the
        // hold-position check) or not busy with another gunner.
        return auth == null ? false : (auth == GetAuthorizedControl(true) || !auth.IsBusyWithOther(this));
    }

    internal bool CanElevate()
    {
        // Gunners without operative height never limit elevation.
        if (gunnerInfo.operativeHeight <= 0)
        {
            return true;
        }

        // A non-primary gunner may elevate only when the primary gunner's slot is its master.
        if (unit.primaryGunner != this && unit.primaryGunner.serverWeapon.weaponId != gunnerInfo.masterGunner)
        {
            return false;
        }

        // A unit-ordered target in targeting range permits elevating. Otherwise the driver's
        // movement flags must leave secondary control free.
        if (currentCommand != null && currentCommand.TargetUnit != null && currentCommand.authority == CommandAuthority.Unit && IsInTargetingRange(currentCommand.TargetUnit))
        {
            return true;
        }

        return unit.currentDriver != null && unit.currentDriver.CheckMovementFlags(MovementFlags.SecondaryFree);
    }

    internal bool IsFriendlyGunner()
    {
        // Medical, repair, reinforce, ammo and fuel types. UpdatePrivateTarget searches friendly
        // proximity for these and enemy proximity for the rest.
        switch (weaponInfo.gunnerType)
        {
            case GunnerType.Medkit:
            case GunnerType.MedicineKit:
            case GunnerType.MedicineHealManager:

            case GunnerType.Repairkit:
            case GunnerType.RepairManager:
            case GunnerType.ReinforceManager:

            case GunnerType.AmmoSupplykit:
            case GunnerType.AmmoSupplyManager:
            case GunnerType.AmmoSelfSupply:

            case GunnerType.FuelSupplykit:
            case GunnerType.FuelSupplyManager:
                return true;
            default:
                return false;
        }
    }

    internal float GetMaxOperationRangeSqr()
    {
        // Outer bound over ground range and targeting range, widened to aerial range if any
        // projectile can target aircraft.
        float range = Mathf.Max(weaponInfo.maxRange, weaponInfo.targetingRange);
        for (int i = 0; i < weaponInfo.projectiles.Length; i++)
        {
            if (weaponInfo.projectiles[i].ValidateTargetType(UnitType.Aircraft))
            {
                range = Mathf.Max(weaponInfo.maxAerialRange, range);
                break;
            }
        }
        // The training bonus is always included and 10 units of padding added before squaring.
        // Example: ranges 100 and 120 with a 10 percent bonus give (132 + 10)² = 20164.
        return Utils.Sqr(range * (1f + 0.01f * DamageSystemPrototype.instance.maxRangeIncreaseOfWeaponTraining) + rangeTolerance);
    }

    private bool IsOmniTargetingGunner()
    {
        // Only AmmoSelfSupply may pick targets that report themselves as not targetable.
        return weaponInfo.gunnerType == GunnerType.AmmoSelfSupply;
    }

    private bool CheckTargetConditions(ServerUnit target, bool checkFaction, bool explicite, UnitCommand refCommand, Unit.UnitAlignment refAlignment = Unit.UnitAlignment.None, bool checkTargetable = true)
    {
        // Central legality test per gunner type. Dead targets, targets in smoke and units riding
        // in aircraft fail for every type.
        if (target == null || target.isDead || target.state.smokeAffectionTimer > 0f)
        {
            return false;
        }

        // checkTargetable is switched off only for parent targets, whose crews are checked
        // separately in CheckParentTargetConditions.
        if (checkTargetable && !target.IsTargetable() && !IsOmniTargetingGunner())
        {
            return false;
        }

        if (target.IsInAircraft())
        {
            return false;
        }

        // Banzai charge orders are refused when the ordered target is not infantry.
        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && refCommand != null && refCommand.targetUnit != null && refCommand.targetUnit.prototype.type != UnitType.Infantry)
        {
            return false;
        }

        Unit.UnitAlignment targetAlignment = target.GetUnitAlignment(unit.state.player);
        // checkFaction selects the stricter rules used by automatic search, where support types
        // also require own or allied targets. Without it, commanded targets are judged by need
        // alone. explicite relaxes low-resource thresholds and similar limits.
        if (checkFaction)
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    {
                        if (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied)
                        {
                            if (target.state.isSuffering)
                            {
                                // Automatic medics skip suffering units that stand in fire; an
                                // explicit order still heals them.
                                return explicite || !target.IsInFire;
                            }
                        }

                        return false;
                    }

                case GunnerType.MedicineKit:
                    {
                        return (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied) && target.NeedsMedicineHealing();
                    }

                case GunnerType.RepairManager:
                    {
                        // Neutral targets need an explicit order, except repairable bridges, which
                        // qualify at any alignment; all need repair.
                        return (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied || (targetAlignment == Unit.UnitAlignment.Neutral && explicite) || target.IsRepairableBridge()) && target.NeedRepair(unit.state.player);
                    }

                case GunnerType.MedicineHealManager:
                    {
                        return target.NeedsMedicineHealing() && (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied || (targetAlignment == Unit.UnitAlignment.Neutral && explicite));
                    }

                case GunnerType.ReinforceManager:
                    {
                        return (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied || (targetAlignment == Unit.UnitAlignment.Neutral && explicite)) && target.CanBeReinforced();
                    }

                case GunnerType.Repairkit:
                    {
                        bool reinforce = refCommand != null && refCommand.IsReinforceCommand();
                        // Another unit already repairing the target blocks this kit, unless this
                        // unit is the target's reinforcer.
                        if (target.repairerUnit != null && target.repairerUnit != unit && target.reinforcerUnit != unit)
                        {
                            return false;
                        }

                        // A reinforce command accepts an own or allied target even if it needs no
                        // repair.
                        return (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied) && (reinforce || (!reinforce && target.NeedRepair(unit.state.player)));
                    }

                case GunnerType.AmmoSelfSupply:
                    {
                        if (!target.HasGunner(GunnerType.AmmoSupplyManager) || (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied))
                        {
                            return false;
                        }

                        // Self supply tests this unit's own need, not the target's. Automatically
                        // it goes when low on ammo or when its gunner state asks for extra action;
                        // an explicit order accepts any missing ammo.
                        return explicite ? unit.GetRequiredAmmoSupply() > 0 : unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator) || state.requiresAdditionalAction;
                    }

                case GunnerType.AmmoSupplyManager:
                    {
                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                        {
                            return false;
                        }

                        // Automatic resupply waits for the low-ammo indicator. Explicit orders
                        // accept any shortfall, as capped for restricted resupply commands.
                        return explicite ? GetRequiredAmmoSupplyForTarget(target) > 0 : target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                    }

                case GunnerType.AmmoSupplykit:
                    {
                        // Ammo kits do not share a target with another loader; the fuel kit below
                        // keeps the same rule for fuel loaders.
                        if (target.ammoLoaderUnit != null && target.ammoLoaderUnit != unit)
                        {
                            return false;
                        }

                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                        {
                            return false;
                        }

                        return explicite ? target.GetRequiredAmmoSupply() > 0 : target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                    }

                case GunnerType.FuelSupplyManager:
                    {
                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                        {
                            return false;
                        }

                        return explicite ? GetRequiredFuelSupplyForTarget(target) > 0 : target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                    }

                case GunnerType.FuelSupplykit:
                    {
                        if (target.fuelLoaderUnit != null && target.fuelLoaderUnit != unit)
                            return false;
                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;
                        return explicite ? target.GetRequiredFuelSupply() > 0 : target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                    }

                case GunnerType.MineDetector:
                    // Mine detectors work only on rifle units and only on mines that are not own
                    // or allied.
                    if (unit.prototype.subtype != Subtype.Rifle)
                    {
                        return false;
                    }

                    if (targetAlignment == Unit.UnitAlignment.Own || targetAlignment == Unit.UnitAlignment.Allied)
                    {
                        return false;
                    }

                    return target.prototype.type == UnitType.Mine;
                default:
                    {
                        // Attack types need a non-neutral enemy.
                        return !target.IsNeutral() && target.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Enemy;
                    }
            }
        }
        else
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    {
                        return target.state.isSuffering && (explicite || !target.IsInFire);
                    }
                case GunnerType.MedicineKit:
                case GunnerType.MedicineHealManager:
                    {
                        return target.NeedsMedicineHealing();
                    }
                case GunnerType.RepairManager:
                case GunnerType.Repairkit:
                case GunnerType.ReinforceManager:
                    {
                        // Without faction checks, repair types accept a reinforce command whenever
                        // the target can be reinforced, and any other command when it needs
                        // repair.
                        bool reinforce = refCommand != null && refCommand.IsReinforceCommand();
                        if (reinforce)
                        {
                            return target.CanBeReinforced();
                        }

                        return target.NeedRepair(unit.state.player);
                    }

                case GunnerType.Demolisher:
                    {
                        return target.IsDemolishableObstacle();
                    }

                case GunnerType.AmmoSelfSupply:
                    {
                        if (!target.HasGunner(GunnerType.AmmoSupplyManager))
                        {
                            return false;
                        }

                        return explicite ? unit.GetRequiredAmmoSupply() > 0 : unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator) || state.requiresAdditionalAction;
                    }

                case GunnerType.AmmoSupplyManager:
                    {
                        return GetRequiredAmmoSupplyForTarget(target) > 0;
                    }

                case GunnerType.FuelSupplyManager:
                    {
                        return GetRequiredFuelSupplyForTarget(target) > 0;
                    }

                case GunnerType.SupplyTransfer:
                    {
                        return target.GetSupplyTransferNeed() != ServerUnit.SupplyNeed.None;
                    }

                case GunnerType.AmmoSupplykit:
                    {
                        // Explicit kit orders also accept targets whose supply transfer need
                        // includes ammo (fuel for the fuel kit below). Automatic ones wait for the
                        // low indicator.
                        return explicite ? target.GetRequiredAmmoSupply() > 0 || Utils.HasFlag(target.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Ammo) : target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                    }

                case GunnerType.FuelSupplykit:
                    {
                        return explicite ? GetRequiredFuelSupplyForTarget(target) > 0 || Utils.HasFlag(target.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Fuel) : target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                    }

                default:
                    {
                        // Attack types compare alignment with the command's reference alignment
                        // (see CheckAlignmentSeverity), so a command given against one kind of
                        // target stays within that kind.
                        return !target.IsNeutral() && CheckAlignmentSeverity(target.GetUnitAlignment(unit.state.player), refAlignment);
                    }
            }
        }
    }

    private float GetRequiredFuelSupplyForTarget(ServerUnit target)
    {
        // Outside a restricted FuelResupply command the target's full need counts. Under one, the
        // need counts only while the target's fuel is below skirmishSupport.fuelRefillRatio,
        // otherwise 0.
        return unit.currentCommand == null
                          || unit.currentCommand.commandType != UnitCommandType.FuelResupply
                          || !unit.currentCommand.isRestrictedResupplyCommand
            ? target.GetRequiredFuelSupply()
            : target.state.resources.fuel < MultiplayerPrototype.instance.skirmishSupport.fuelRefillRatio
                ? target.GetRequiredFuelSupply()
                : 0;
    }

    private float GetRequiredAmmoSupplyForTarget(ServerUnit target)
    {
        // Outside a restricted AmmoResupply command the full need counts. Under one, each of the
        // target's gunner slots contributes its need capped by skirmishSupport.ammoRefillRatio,
        // and the sum decides.
        if (unit.currentCommand == null
            || unit.currentCommand.commandType != UnitCommandType.AmmoResupply
            || !unit.currentCommand.isRestrictedResupplyCommand)
        {
            return target.GetRequiredAmmoSupply();
        }
        int need = 0;
        for (int i = 0; i < target.gunners.Length; i++)
        {
            need += target.GetRequiredAmmoSupplyCapped(i, MultiplayerPrototype.instance.skirmishSupport.ammoRefillRatio);
        }
        return need;
    }

    private bool CheckAlignmentSeverity(Unit.UnitAlignment check, Unit.UnitAlignment reference)
    {
        // Compares alignments by their enum order; None on either side accepts.
        if (check == Unit.UnitAlignment.None || reference == Unit.UnitAlignment.None)
        {
            return true;
        }

        if (check < reference)
        {
            return false;
        }

        // An Allied or Own check passes only when the reference equals it. Any other check passes
        // when it is at or above the reference.
        if (check == Unit.UnitAlignment.Allied || check == Unit.UnitAlignment.Own)
        {
            if (reference < check != false)
            {
                return false;
            }
        }

        return true;
    }

    private bool CheckParentTargetConditions(ServerUnit target, bool checkFaction, UnitCommand refCommand, bool explicite, Unit.UnitAlignment refAlignment)
    {
        // Parent targets skip the targetable test; instead they need at least one active, alive
        // crew member. An empty crew list fails.
        if (!CheckTargetConditions(target, checkFaction, explicite, refCommand, refAlignment, false))
        {
            return false;
        }

        var crewManagerUnits = target.crewManager.units;
        for (int i = 0, count = crewManagerUnits.Count; i < count; ++i)
        {
            if (crewManagerUnits[i].isActive && crewManagerUnits[i].IsAlive())
            {
                return true;
            }
        }

        return false;
    }

    internal bool IsInTargetingRange(ServerUnit u)
    {
        // Support managers in the same non-AI group as the target serve only targets strictly
        // inside the group's defense radius around its base.
        if (unit.unitGroup != null && unit.unitGroup == u.unitGroup && unit.unitGroup.type != UnitGroup.UnitGroupType.AI)
        {
            if (weaponInfo.gunnerType == GunnerType.AmmoSupplyManager || weaponInfo.gunnerType == GunnerType.FuelSupplyManager || weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.AmmoSupplyManager
                || weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.ReinforceManager)
            {
                if ((u.ServerPosition - unit.unitGroup.basePosition).sqrMagnitude < Utils.Sqr(unit.unitGroup.defenseRadius))
                {
                    return true;
                }

                return false;
            }
        }

        // Global shooting range
        if (UseTargetingRange() || unit.IsAirborneAircraft())
        {
            return serverWeapon.IsInTargetingRange(u.ServerPosition);
        }

        // Computer control
        if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) && !unit.HasOwner() && GetAuthorizedControl(true) != null)
        {
            return true;
        }

        // This is heavier and needs to be at least skipped if we don't have aim or inherited command
        if (serverWeapon.IsInRange(u))
        {
            return GetAuthorizedControl(true) != null || IsShootableUnit(u, true);
        }

        return false;
    }

    private bool IsInTargetingRangeFrom(Vector3 aimPos, ServerUnit u)
    {
        return IsInTargetingRangeFrom(aimPos, u.ServerPosition, u);
    }

    private bool IsInTargetingRangeFrom(Vector3 aimPos, Vector3 targetPos, ServerUnit u)
    {
        // Same range rule as IsInTargetingRange, but measured from a given aim position and target
        // position, without the group, computer or line-of-sight tests.
        if (UseTargetingRange() || unit.IsAirborneAircraft())
        {
            return serverWeapon.IsInTargetingRangeFrom(aimPos, targetPos);
        }

        return serverWeapon.IsInRangeFrom(u, targetPos, aimPos);
    }

    internal bool IsInGroupRange(ServerUnit u, UnitGroup unitGroup)
    {
        return IsInGroupRange(u.ServerPosition, u, unitGroup);
    }

    internal bool IsInGroupRange(Vector3 targetPoint, ServerUnit refTarget, UnitGroup unitGroup)
    {
        // No group imposes no limit.
        if (unitGroup == null)
        {
            return true;
        }

        // Only Defender, Scout, Freelancer and Artillery groups are bounded, to their defense
        // radius around the group's targeting centre; every other group type passes.
        return unitGroup.type != UnitGroup.UnitGroupType.Defender &&
               unitGroup.type != UnitGroup.UnitGroupType.Scout &&
               unitGroup.type != UnitGroup.UnitGroupType.Freelancer &&
               unitGroup.type != UnitGroup.UnitGroupType.Artillery ||
            serverWeapon.IsInRangeFrom(refTarget, targetPoint, unitGroup.GetTargetingCentre(), unitGroup.defenseRadius);
    }

    internal void CompleteCommand(bool resetCurrent = false)
    {
        currentCommand.CompleteCommand(unit, resetCurrent);
    }

    internal void CheckCommandCompletion()
    {
        // Secondary target lost?
        ServerUnit mainTarget = currentCommand.PrimaryTarget;
        ServerUnit secondaryTarget = currentCommand.SecondaryTarget;
        // The gunner's own target inside a parent order is checked first. Anything not chosen by
        // the gunner itself is judged as an explicit order.
        if (secondaryTarget != null && !CheckTargetConditions(secondaryTarget, false, currentCommand.authority != CommandAuthority.Gunner, currentCommand.Command,
                currentCommand.referenceAlignment))
        {
            // While a group or the gunner drives targeting, or a parent target remains, losing the
            // sub-target only reports success locally and the search goes on. A directly ordered
            // target completes the command.
            if (currentCommand.authority == CommandAuthority.Gunner || currentCommand.authority == CommandAuthority.Group || mainTarget != null)
            {
                if (currentCommand.IsAttackingOnly() && !IsSpecialGunner())
                {
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live, false));
                }
            }
            else
            {
                if (currentCommand.IsAttackingOnly() && !IsSpecialGunner())
                {
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission, false));
                }
                // After this reset the authority is Gunner and no parent remains, so the two
                // checks below do not complete it again.
                CompleteCommand(true);
            }
        }

        // Parent target lost?
        if (mainTarget != null && !CheckParentTargetConditions(mainTarget, false, currentCommand.Command, currentCommand.authority != CommandAuthority.Gunner, currentCommand.referenceAlignment))
        {
            CompleteCommand(true);
        }

        // Command outdated (that was used to bypass state checking)
        if (currentCommand.authority == CommandAuthority.Unit && currentCommand.IsOutDated())
        {
            CompleteCommand(true);
        }
    }

    internal void UpdateTargets()
    {
        // Dead crew
        if (!unit.crewManager.HasCommander() || unit.IsNeutral() || !unit.state.deployed || unit.IsPassive() || unit.IsNeutralCapturable() || IsTargetingRestricted())
        {
            if (currentCommand.IsValid())
            {
                currentCommand.ResetCommand();
            }
            return;
        }

        // Carried units that are not modules and not using self-protection: a unit in a building
        // keeps targeting, except a mortar whose owner is not a trench. Any other carried unit
        // drops its command and stops.
        if (unit.HasOwner() && !unit.state.isUsingSelfProtection && !unit.IsModule())
        {
            if (unit.IsInBuilding() && !(unit.prototype.subtype == Subtype.Mortar && unit.ownerUnit.prototype.type != UnitType.Trench))
            {
                // In a building, every command except group assignments is reset each frame,
                // leaving a fresh search below to pick one.
                if (currentCommand.authority != CommandAuthority.Group)
                {
                    currentCommand.ResetCommand();
                }
            }
            else
            {
                if (currentCommand.IsValid())
                {
                    currentCommand.ResetCommand();
                }
                return;
            }
        }

        // Recheck the shooting range if we are in motion
        bool wasOutdatedOnStart = !currentCommand.IsOutDated();
        currentCommand.Update(GameLogic.serverFrameTime);
        if (weaponInfo.weaponType != WeaponType.ManualFlak)
        {
            // Manual flak skips the completion checks here.
            CheckCommandCompletion();
        }

        // Empty weapon cannot target
        if (serverWeapon.GetAmmoCount() == 0 || (gunnerInfo.disableTargetingWhenReloading && serverWeapon.IsReloading()))
        {
            UpdateEmptyTarget();
            return;
        }

        // full manual
        if (gunnerInfo.IsManualTargetingOnly())
        {
            return;
        }

        // Batch the search even for non-units. It is useful for sparse areas.
        bool isBatchable = false;
        {
            // If owned by group and group has disabled the targeting, do not batch.
            if (unit.buildingGroup != null)
            {
                if (unit.unitGroup == null || unit.unitGroup.IsTargetingEnabled())
                {
                    isBatchable = unit.buildingGroup.DoesUpdateInThisFrame();
                }
            }
            else if (unit.unitGroup != null)
            {
                isBatchable = unit.unitGroup.IsTargetingEnabled() && unit.unitGroup.DoesUpdateInThisFrame();
            }
        }

        // Private searches run on one frame in ten, staggered by unit index and updateOffset.
        // Example: unit 5 with offset 0 rechecks on frames 125, 135, and so on. On a clash with a
        // group batch the offset steps down, so the check retries on the next frame and keeps that
        // shifted cadence.
        bool doRecheck = ((MonoBehaviourSingleton<GameLogic>.instance.frameCount + unit.unitIdx + updateOffset) % 10) == 0;
        if (doRecheck && isBatchable)
        {
            --updateOffset;
            updateOffset %= 10;
            doRecheck = false;
        }
        else if (wasOutdatedOnStart && currentCommand.IsOutDated())
        {
            doRecheck = true;
        }

        // Building crews publish candidates to the building group on its update frame and search
        // privately on their recheck frame otherwise. Group targeting switched off stops both.
        if (unit.buildingGroup != null)
        {
            if (unit.unitGroup == null || unit.unitGroup.IsTargetingEnabled())
            {
                if (unit.buildingGroup.DoesUpdateInThisFrame())
                {
                    UpdateBuildingGroupTarget();
                }
                else
                {
                    if (doRecheck)
                    {
                        UpdatePrivateTarget();
                    }
                }
            }
        }
        else if (unit.unitGroup != null)
        {
            if (unit.unitGroup.IsTargetingEnabled())
            {
                if (doRecheck)
                {
                    UpdatePrivateTarget();
                }
            }
        }
        else
        {
            // Units without a group: PassiveNoTarget and PatrolPoint modes follow the unit's
            // orders every frame, and other modes search privately on recheck frames.
            if (gunnerInfo.targetingMode == TargetingMode.PassiveNoTarget || gunnerInfo.targetingMode == TargetingMode.PatrolPoint)
            {
                UpdatePassiveTarget();
            }
            else if (doRecheck)
            {
                UpdatePrivateTarget();
            }
        }
    }

    // Passive target almost as passive as NoTarget, but it will still attack on move command
    private void UpdatePassiveTarget()
    {
        // Only during a manual command or an active patrol segment does the gunner take a ground
        // attack on the unit's target point, and only when it has no valid command. Otherwise its
        // own target slot is cleared.
        if (unit.currentCommand != null && (unit.currentCommand.IncludesPatrolActiveSegment() || unit.currentCommand.IsManualCommand()))
        {
            // Allow auto-switch with gunner authority, unless it has valid command
            if (!this.currentCommand.IsValid())
            {
                this.currentCommand.SetEngageTarget(UnitCommandType.AttackGround, unit.currentCommand.targetPoint, gunnerInfo.alignmentTolerance, CommandAuthority.Gunner, null);
            }
        }
        else
        {
            currentCommand.ResetTarget();
        }
    }

    internal bool IsSelfTargetingGunner()
    {
        // RepairManager gunners add their own unit to the search list in UpdatePrivateTarget.
        return weaponInfo.gunnerType == GunnerType.RepairManager;
    }

    // Gunner should wait for new target without the back burner. Was created in order to allow "self"-targeting.
    private void UpdateEmptyTarget()
    {
        // There is no reason to do a pull-back if we already didn't get one.
        // There is no reason to pass actions in this phase.
        if (currentCommand.HasValidTarget())
        {
            return;
        }

        // Banzai gunners without autocast may still keep targeting if the unit can attack-move
        // with a banzai charge.
        bool doAutocast = autoCast;
        if (!doAutocast && weaponInfo.gunnerType == GunnerType.BanzaiCharge)
        {
            doAutocast = unit.CanAttackMoveWithBanzaiCharge();
        }

        // Only gunner-chosen commands are dropped; unit or group orders are kept for when ammo
        // returns.
        if (!doAutocast && currentCommand.authority == CommandAuthority.Gunner)
        {
            // Drop to no target mode
            currentCommand.ResetCommand();
            return;
        }
    }

    private void UpdatePrivateTarget()
    {
        bool shouldPushTarget = false;
        // A still valid own target normally ends the search. A unit-ordered one is pushed aside
        // only in the cases below.
        if (currentCommand.HasValidTarget())
        {
            // The healer's current target no longer suffers, while another nearby friend suffers
            // with no healer.
            bool lostMedicineHealTarget = weaponInfo.gunnerType == GunnerType.MedicineHealManager
                                          && currentCommand.TargetUnit != null
                                          && !currentCommand.TargetUnit.state.isSuffering && HasSuffering(currentCommand.TargetUnit);
            // A unit-ordered target is pushed when the unit cannot move and is out of range, or
            // cannot turn and the turret cannot reach it. A lost medicine target is pushed
            // whatever the authority.
            if ((currentCommand.authority == CommandAuthority.Unit) &&
                ((!unit.CanMove() && serverWeapon.IsCurrentlyInShootingRange() == false)
                || !unit.CanTurn() && !CanTurretHandleTarget(currentCommand.TargetPoint)) || lostMedicineHealTarget)
            {
                shouldPushTarget = true;
            }
            else
            {
                return;
            }
        }

        bool doAutocast = autoCast;
        if (!doAutocast && weaponInfo.gunnerType == GunnerType.BanzaiCharge)
        {
            doAutocast = unit.CanAttackMoveWithBanzaiCharge();
        }

        // Without autocast, gunner-chosen targeting stops; smoke gunners in a group never pick
        // their own targets.
        if (!doAutocast && currentCommand.authority == CommandAuthority.Gunner || unit.unitGroup != null && weaponInfo.weaponType == WeaponType.Smoke)
        {
            // Drop to no target mode
            currentCommand.ResetCommand();
            return;
        }

        float bestTargetRangeSqr = float.PositiveInfinity;
        float bestTargetPriority = 0;
        ServerUnit currentTarget = null;

        // With a valid master command, Passive mode follows the master's target with a ground
        // attack, and Slave mode with a unit attack when the master has a unit target. Other modes
        // search on.
        if (gunnerInfo.masterGunner >= 0)
        {
            Gunner masterGunner = unit.GetGunner(gunnerInfo.masterGunner);
            if (masterGunner != null && masterGunner.currentCommand != null && masterGunner.currentCommand.IsValid())
            {
                // pick own targets
                if (gunnerInfo.targetingMode == TargetingMode.Passive)
                {
                    currentCommand.SetEngageUnit(UnitCommandType.AttackGround, masterGunner.currentCommand.TargetUnit, CommandAuthority.Gunner, null);
                    return;
                }
                else if (gunnerInfo.targetingMode == TargetingMode.Slave)
                {
                    currentCommand.SetEngageUnit(masterGunner.currentCommand.TargetUnit != null ? UnitCommandType.AttackUnit : UnitCommandType.AttackGround, masterGunner.currentCommand.TargetUnit, CommandAuthority.Gunner, null);
                    return;
                }
            }
        }

        int searchRequest = -1;
        // Building crews pass their crew index so ProcessTargetCandidate can check the building's
        // gunner direction for that position; -1 disables that check.
        BuildingServerModel bsm = unit.ownerUnit == null ? null : unit.ownerUnit.serverModel as BuildingServerModel;
        if (bsm != null && unit.buildingGroup != null)
        {
            searchRequest = bsm.GetCrewIndex(unit);
        }

        List<ServerUnit> searchNodes;
        ServerUnit group = currentCommand.PrimaryTarget;

        if (IsFriendlyGunner())
        {
            searchNodes = unit.proximity.gunnerProximityFriends;
        }
        else
        {
            searchNodes = unit.proximity.gunnerProximityEnemies;
        }

        // A parent target limits the search to that unit's crew, whatever the friend or enemy list
        // would have been.
        if (group != null)
        {
            searchNodes = group.crewManager.units;
        }

        if (IsSelfTargetingGunner())
        {
            // Copied so adding this unit does not change the shared proximity list.
            searchNodes = new List<ServerUnit>(searchNodes);
            searchNodes.Add(unit);
        }

        if (gunnerInfo.targetingMode == TargetingMode.TargetArea)
        {
            // TargetArea scans units within the unit's sight radius around its patrol position,
            // provided the unit can see at all.
            if (unit.GetSightRange(true) > 0f)
            {
                UnitGrid.Enumerator unitEnumerator = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround((Vec2)unit.state.patrolPosition, unit.prototype.sight);
                while (unitEnumerator.MoveNext())
                {
                    ProcessTargetCandidate(unitEnumerator.unit, searchRequest, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
                }
            }
        }
        else if (gunnerInfo.targetingMode == TargetingMode.HugeTargets)
        {
            // HugeTargets and AirborneTargets scan the game-wide lists instead of proximity.
            List<ServerUnit> units = MonoBehaviourSingleton<GameLogic>.instance.hugeUnits;
            foreach (var u in units)
            {
                ProcessTargetCandidate(u, searchRequest, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
            }
        }
        else if (gunnerInfo.targetingMode == TargetingMode.AirborneTargets)
        {
            List<ServerUnit> units = MonoBehaviourSingleton<GameLogic>.instance.airborneUnits;
            foreach (var u in units)
            {
                ProcessTargetCandidate(u, searchRequest, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
            }
        }
        else
        {
            for (int i = 0, count = searchNodes.Count; i < count; ++i)
            {
                ProcessTargetCandidate(searchNodes[i], searchRequest, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
            }
        }

        // A medicine healer that would re-pick its current target keeps it as is, without
        // restarting the command.
        if (weaponInfo.gunnerType == GunnerType.MedicineHealManager && currentCommand.TargetUnit == currentTarget)
        {
            return;
        }

        // A pushed unit order completes only if something replaces it; without a candidate it is
        // kept.
        if (shouldPushTarget && currentTarget != null)
        {
            CompleteCommand(true);
            shouldPushTarget = false;
        }

        // SetTarget with null clears the own target slot.
        if (!shouldPushTarget)
        {
            SetTarget(currentTarget);
        }

        if (currentTarget == null)
        {
            // A flak barrage with nothing found aims above the ground at the first projectile's
            // detonation altitude. The point is this module's position plus its owner-relative
            // offset rotated by minus the owner's yaw, and it is set with no authority.
            if (weaponInfo.weaponType == WeaponType.ManualFlak && currentCommand.CommandType == UnitCommandType.StartFlakBarrage)
            {
                Vector3 pos = unit.ServerPosition;
                Vector3 relPos = unit.ServerPosition - unit.ownerUnit.ServerPosition;
                relPos = Kite.Vec2.Rotate(relPos, -unit.ownerUnit.ServerYaw.degrees);
                pos.x += relPos.x;
                pos.z += relPos.z;
                pos.y = TerrainManager.GetSurfaceHeight(pos) + weaponInfo.projectiles[0].detonationAltitude;
                currentCommand.SetEngageTarget(currentCommand.CommandType, pos, gunnerInfo.alignmentTolerance, CommandAuthority.None, currentCommand.Command);
            }
        }
    }

    private bool HasSuffering(ServerUnit currentTarget)
    {
        // True when any other nearby friend is suffering with neither a healer nor a medicine
        // healer assigned.
        foreach (var friend in unit.proximity.gunnerProximityFriends)
        {
            if (friend == currentTarget)
            {
                continue;
            }

            if (friend.medicineHealerUnit == null && friend.healerUnit == null && friend.GetHealthStatus() == HealthStatus.Suffering)
            {
                return true;
            }
        }
        return false;
    }

    private void ProcessTargetCandidate(ServerUnit targetCandidate, int gunnerIdx, ref ServerUnit currentTarget, ref float bestTargetRangeSqr, ref float bestTargetPriority)
    {
        // Filters, cheapest first: private engagement rules, faction-checked conditions, ability
        // to affect (visibility skipped for mine2 units), then targeting range.
        if (targetCandidate != null && CanPrivatelyEngageTarget(targetCandidate) && CheckTargetConditions(targetCandidate, true, false, null) && CanAffectTarget(targetCandidate, !unit.isMine2Unit) && IsInTargetingRange(targetCandidate))
        {
            // The turret or hull must be able to face the candidate, unless the weapon is already
            // aligned with it.
            if (CanTurnTo(targetCandidate.ServerPosition) || serverWeapon.IsAligned(targetCandidate.ServerPosition))
            {
                // Medic can not heal while healing
                if (weaponInfo.gunnerType == GunnerType.Medkit && targetCandidate.healerUnit != null && targetCandidate.healerUnit != unit)
                {
                    return;
                }
                if (weaponInfo.gunnerType == GunnerType.MedicineHealManager && !ServerUnit.CheckMedicineHealing(unit, targetCandidate))
                {
                    return;
                }
                // Banzai charges skip candidates carried by another unit.
                if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && targetCandidate.ownerUnit != null)
                {
                    return;
                }

                // Is target value better than current target value?
                Vector3 targetRel = targetCandidate.ServerPosition - unit.ServerPosition;
                // gunnerIdx comes from searchRequest; -1 skips the building direction check.
                if (gunnerIdx >= 0 && !unit.buildingGroup.ValidateGunnerDirection(targetRel, gunnerIdx))
                {
                    return;
                }

                // Easy and normal AI infantry in multiplayer wait until the group's next allowed
                // delayed-shot frame, shifted by a small random jitter.
                if (ShouldDelayAfterShoot() && unit.unitGroup != null)
                {
                    if (MonoBehaviourSingleton<GameLogic>.instance.frameCount < (unit.unitGroup.nextPossibleDelayedShootFrameCount + Kite.ServerRandom.Range(-3, 3)))
                    {
                        return;
                    }
                }

                // The first surviving candidate is taken as is. Later ones win on higher priority,
                // or on equal priority when nearer by squared distance.
                if (currentTarget == null)
                {
                    currentTarget = targetCandidate;
                    bestTargetPriority = GetTargetPriority(targetCandidate);
                    bestTargetRangeSqr = targetRel.sqrMagnitude;
                }
                else
                {
                    float priority = GetTargetPriority(targetCandidate);
                    if (priority > bestTargetPriority)
                    {
                        currentTarget = targetCandidate;
                        bestTargetPriority = priority;
                        bestTargetRangeSqr = targetRel.sqrMagnitude;
                    }
                    else if (priority == bestTargetPriority)
                    {
                        float nodeTargetRangeSqr = targetRel.sqrMagnitude;
                        if (nodeTargetRangeSqr < bestTargetRangeSqr)
                        {
                            currentTarget = targetCandidate;
                            bestTargetPriority = priority;
                            bestTargetRangeSqr = nodeTargetRangeSqr;
                        }
                    }
                }
            }
        }
    }

    internal bool IsShootableUnit(ServerUnit targetUnit, bool allowIndirectFireShots = false)
    {
        // Self, bridges for repairers, obstacles for demolishers and, when allowed, indirect fire
        // pass without touching the cache.
        if (targetUnit == unit)
        {
            return true;
        }
        if (targetUnit.IsBridge() && (weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.Repairkit || weaponInfo.gunnerType == GunnerType.ReinforceManager))
        {
            return true;
        }
        if (targetUnit.IsObstacle() && weaponInfo.gunnerType == GunnerType.Demolisher)
        {
            return true;
        }
        if (allowIndirectFireShots && weaponInfo.gunnerType == GunnerType.IndirectFire)
        {
            return true;
        }

        // Cached results from proximity are used first. Each uncached pair is ray-tested once and
        // then stored either way.
        if (unit.proximity.IsShootableUnit(targetUnit))
        {
            return true;
        }

        if (unit.proximity.IsUnShootableUnit(targetUnit))
        {
            return false;
        }

        profileIsShootableUnit.Begin();

        Vector3 p1 = unit.ServerPosition + new Vector3(0f, 1f, 0f);
        Vector3 p2 = targetUnit.ServerPosition + new Vector3(0f, 1f, 0f);
        ServerUnit[] additionalIgnore = null;
        // The shooter's own owner is ignored by the ray, so carried or crewing units are not
        // blocked by their vehicle or building.
        if(unit.HasOwner())
            additionalIgnore = new ServerUnit[] { unit.ownerUnit };
        var hits = new List<GameLogic.IntersectHit>();
        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IntersectObstacles(p1, p2, TerrainManager.IntersectOptions.LineOfSight, hits, additionalIgnore);
        if (hits.Count > 0)
        {
            bool couldHitOwner = false;
            bool hitNonOwner = false;
            int ownerIdx = -1;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].hitUnit == null)
                {
                    // Any prop in the way blocks the shot outright.
                    if (hits[i].propObject != null)
                    {
                        unit.proximity.AddUnShootableUnit(targetUnit);
                        profileIsShootableUnit.End();
                        return false;
                    }
                    continue;
                }
                // Any hit unit other than the target or its owner blocks the shot.
                if ((hits[i].hitUnit != targetUnit) && (hits[i].hitUnit != targetUnit.ownerUnit))
                {
                    hitNonOwner = true;
                }
                if (hits[i].hitUnit == targetUnit.ownerUnit)
                {
                    ownerIdx = i;
                }
            }

            // Hitting only the target, or nothing, counts as a clear shot. A hit on the target's
            // owner passes only under the crew-position test below.
            if (!hitNonOwner)
            {
                if (ownerIdx > -1)
                {
                    // The owner hit must lie within 3 units of the target horizontally, and the
                    // shooter must be within 90 degrees of the crew position's facing. Example: 60
                    // degrees off passes, 120 fails.
                    Vec2 intersectPoint = hits[ownerIdx].hitPoint;
                    Vec2 tailPoint = targetUnit.ServerPosition;
                    float distToTail = (intersectPoint - tailPoint).magnitude;
                    if (distToTail < 3f)
                    {
                        if (targetUnit.buildingGroup != null)
                        {
                            Vec2 buildingForward = targetUnit.buildingGroup.GetCrewUnitDir(targetUnit);
                            Angle buildingWeaponDir = Angle.AngleBetween(buildingForward, (unit.ServerPosition - targetUnit.ServerPosition).normalized);
                            if (Angle.Abs(buildingWeaponDir).degrees < 90f)
                            {
                                couldHitOwner = true;
                            }
                        }
                    }
                }
                else
                {
                    couldHitOwner = true;
                }
            }

            if (!couldHitOwner)
            {
                unit.proximity.AddUnShootableUnit(targetUnit);
                profileIsShootableUnit.End();
                return false;
            }

        }
        profileIsShootableUnit.End();
        unit.proximity.AddShootableUnit(targetUnit);

        return true;
    }

    private bool CheckHostile(UnitGroup.HostileProximity hp)
    {
        // Unit group hostiles use the full faction check and the best projectile.
        return CheckTargetConditions(hp.unit, true, false, null) && CanAffectTarget(hp.unit);
    }

    private bool CheckHostile(BuildingGroup.HostileProximity hp)
    {
        // Building hostiles must suit the hostile's command type. A point without a unit needs an
        // area projectile, and explicit hostiles skip the faction check.
        if (!IsSuitableForCommandType(hp.commandType))
        {
            return false;
        }

        if (hp.unit == null)
        {
            return CanAttackGround();
        }

        return CheckTargetConditions(hp.unit, !hp.explicite, false, null) && CanAffectTarget(hp.unit);
    }

    private float GetHostileThreat(UnitGroup.HostileProximity hp)
    {
        // A point hostile poses no threat.
        if (hp.unit == null)
        {
            return 0;
        }
        return GetTargetThreat(hp.unit);
    }

    private float GetHostileVulnerability(UnitGroup.HostileProximity hp)
    {
        // A point hostile counts as fully vulnerable, so UpdateUnitGroupTarget does not skip it.
        if (hp.unit == null)
        {
            return 1f;
        }
        return GetTargetVulnerability(hp.unit);
    }

    private float GetHostilePriority(BuildingGroup.HostileProximity hp)
    {
        // A point hostile has priority 0 in the building candidate list.
        if (hp.unit == null)
        {
            return 0;
        }
        return GetTargetPriority(hp.unit);
    }

    private void UpdateBuildingGroupTarget()
    {
        BuildingGroup bg = unit.buildingGroup;

        // Without autocast only explicit hostiles are considered.
        bool manualOnly = !autoCast;
        int searchRequest = -1;
        // ownerUnit is read without a null check; the caller in UpdateTargets runs this only for
        // units in a building group.
        BuildingServerModel bsm = unit.ownerUnit.serverModel as BuildingServerModel;
        if (bsm != null)
        {
            searchRequest = bsm.GetCrewIndex(unit);
        }

        for (int i = 0, count = bg.hostiles.Count; i < count; ++i)
        {
            BuildingGroup.HostileProximity hp = bg.hostiles[i];
            if (manualOnly && !hp.explicite)
            {
                continue;
            }

            if (CheckHostile(hp))
            {
                var gp = new BuildingGroup.GunnerPositions();
                // Walks the valid positions, starting GetNextValidPosition from -1, until it
                // returns a negative index; only positions from which the hostile is in range are
                // kept.
                for (int p = hp.accessiblePositions.GetNextValidPosition(-1); p >= 0; p = hp.accessiblePositions.GetNextValidPosition(p))
                {
                    if (serverWeapon.IsInRangeFrom(hp.unit, hp.position, bg.GetGunnerPosition(p)))
                    {
                        gp.AddPosition(p);
                    }
                }

                if (gp.Count > 0)
                {
                    // The crew's own position is offered only when it is among the in-range
                    // positions, otherwise -1. The candidate also carries priority, squared
                    // distance and all usable positions.
                    int searchPosition = gp.IsPositionValid(searchRequest) ? searchRequest : -1;
                    hp.candidates.Add(new BuildingGroup.HostileProximity.EngageCandidate(unit, serverWeapon.weaponId, GetHostilePriority(hp), searchPosition, (hp.position - unit.ServerPosition).sqrMagnitude, gp));
                }
            }
        }
    }

    internal void UpdateUnitGroupTarget()
    {
        if (!Enabled)
        {
            return;
        }

        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
        {
            return;
        }

        // Skip non-shooters
        if (!serverWeapon.weaponInfo.IsAttackingType())
        {
            return;
        }

        // Empty weapon cannot target
        if (serverWeapon.GetAmmoCount() == 0)
        {
            return;
        }

        // With targeting disabled during reload, a pending shot time keeps the gunner out of the
        // group's choice.
        if (serverWeapon.gunnerInfo.disableTargetingWhenReloading && state.nextShotTime > 0f)
        {
            return;
        }

        UnitGroup ug = unit.unitGroup;
        for (int i = 0, count = ug.hostiles.Count; i < count; ++i)
        {
            UnitGroup.HostileProximity hp = ug.hostiles[i];
            if (CheckHostile(hp) && IsInGroupRange(hp.position, hp.unit, ug))
            {
                float vulnerability = GetHostileVulnerability(hp);
                // Skip invalid targets
                if (vulnerability == 0f && weaponInfo.weaponType != WeaponType.Smoke)
                {
                    continue;
                }

                UnitGroup.HostileProximity.EngageCandidate candidate = new UnitGroup.HostileProximity.EngageCandidate(unit, serverWeapon.weaponId);
                candidate.targetThreat = GetHostileThreat(hp);
                candidate.targetVulnerability = vulnerability;
                // Records whether the hostile is in range from the current position, so the group
                // can compare threat, damage and reachability.
                candidate.isInRange = IsInTargetingRangeFrom(unit.ServerPosition, hp.position, hp.unit);
                hp.candidates.Add(candidate);
            }
        }
    }

    internal void ResetTarget()
    {
        // Releases the medkit healer link on the target, then clears the own target slot.
        if (weaponInfo.gunnerType == GunnerType.Medkit && currentCommand.TargetUnit != null)
            currentCommand.TargetUnit.healerUnit = null;

        currentCommand.ResetTarget();
    }

    internal bool ShouldDelayAfterShoot()
    {
        // Only in multiplayer, for computer players below Hard, on infantry carrying a non-normal
        // weapon type.
        if (!Multiplayer.instance.IsMultiplayerGame)
        {
            return false;
        }

        Player player = unit.GetPlayer();
        if (player == null)
        {
            return false;
        }

        if (player.control == Player.ControlType.Computer && player.aiStrength != Player.AIStrength.Hard && unit.IsInfantry() && weaponInfo.weaponType != WeaponType.Normal)
        {
            return true;
        }

        return false;
    }

    internal void TargetHostile(UnitGroup.HostileProximity hp, CommandAuthority auth)
    {
        SetTarget(hp.unit, auth);
    }

    internal void TargetHostile(BuildingGroup.HostileProximity hp, CommandAuthority auth)
    {
        // Point hostiles become a ground engagement with the hostile's command type. Manual
        // hostiles keep that command type against the unit, and automatic ones go through
        // SetTarget's per-type mapping.
        if (hp.unit == null)
        {
            currentCommand.SetEngageTarget(hp.commandType, hp.position, gunnerInfo.alignmentTolerance, auth, hp.command);
        }
        else if (hp.manual)
        {
            currentCommand.SetEngageUnit(hp.commandType, hp.unit, auth, hp.command);
        }
        else
        {
            SetTarget(hp.unit, auth, hp.manual);
        }
    }

    internal void SetTarget(ServerUnit currentTarget, CommandAuthority auth = CommandAuthority.Gunner, bool highPriority = false, UnitCommand source = null)
    {
        // Maps a chosen unit to the command fitting this gunner type, usually with an
        // acknowledgement voice line. A null target clears the own target slot.
        if (currentTarget != null)
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.Heal, currentTarget, auth, source);
                    // The medkit claims the target as its healer; ResetTarget releases the claim.
                    currentTarget.healerUnit = unit;
                    break;

                case GunnerType.Repairkit:
                    currentCommand.SetEngageUnit(UnitCommandType.ExecuteRepair, currentTarget, auth, source);
                    break;

                case GunnerType.RepairManager:
                case GunnerType.ReinforceManager:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.Repair, currentTarget, auth, source);
                    break;

                case GunnerType.AmmoSupplyManager:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.AmmoResupply, currentTarget, auth, source);
                    break;

                case GunnerType.AmmoSelfSupply:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.AmmoSelfSupply, currentTarget, auth, source);
                    break;

                case GunnerType.AmmoSupplykit:
                    currentCommand.SetEngageUnit(UnitCommandType.ExecuteAmmoResupply, currentTarget, auth, source);
                    break;

                case GunnerType.FuelSupplyManager:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.FuelResupply, currentTarget, auth, source);
                    break;

                // SupplyTransfer gunners set no command here.
                case GunnerType.SupplyTransfer:
                    break;

                case GunnerType.FuelSupplykit:
                    currentCommand.SetEngageUnit(UnitCommandType.ExecuteFuelResupply, currentTarget, auth, source);
                    break;

                case GunnerType.MedicineHealManager:
                    // answer
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                    currentCommand.SetEngageUnit(UnitCommandType.MedicineHeal, currentTarget, auth, source);
                    break;

                default:
                    // Attack gunners voice an acknowledgement only when CanShoot allows fire.
                    if (CanShoot())
                    {
                        if (unit.IsWarshipModule() && unit.HasOwner())
                        {
                            // Warship modules speak through the owner unless their first
                            // projectile primarily targets aircraft.
                            if (weaponInfo.projectiles.Length != 0 && !weaponInfo.projectiles[0].ValidatePrimaryTargetType(UnitType.Aircraft))
                            {
                                unit.ownerUnit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Transmission, false));
                            }
                        }
                        else
                        {
                            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
                        }
                    }
                    currentCommand.SetEngageUnit(UnitCommandType.AttackUnit, currentTarget, auth, source);
                    break;
            }
        }
        else
        {
            ResetTarget();
        }
    }

    private float GetTargetPriority(ServerUnit targetUnit)
    {
        // Cannot affect or not visible (also consider Stealth)
        if (!CanAffectTarget(targetUnit) || !targetUnit.IsVisible(unit.state.player))
        {
            return 0.002f;
        }

        // Medicine healing
        if (weaponInfo.gunnerType == GunnerType.MedicineHealManager)
        {
            if (!targetUnit.NeedsMedicineHealing())
            {
                return 0.002f;
            }
            else
            {
                switch (targetUnit.GetHealthStatus())
                {
                    case HealthStatus.Suffering:
                        return 2f;

                    case HealthStatus.Injured:
                        return 1f;
                    default:
                        return 0.002f;
                }
            }
        }

        // Total weapon damage against this particular target
        float priority = GetPriorityDPS(targetUnit);

        // Example with DPS 4, hp 0.5 and full HP 200: strongest-target mode gives 4 + 100 = 104;
        // most-damaged mode gives (1 + 4) × 0.5 = 2.5.
        switch (gunnerInfo.targetingPriority)
        {
            case TargetingPriority.HighestDPSAgainstStrongestTarget:
                priority += targetUnit.state.hp * targetUnit.GetFullHP();
                break;

            case TargetingPriority.HighestDPSAgainstMostDamagedTarget:
                priority = (1f + priority) * Mathf.Clamp(1f - targetUnit.state.hp, 0, 1f);
                break;
        }

        // The command's own target gets 10 percent extra. Any other target outside shooting range
        // drops to a tenth and skips the adjustments below.
        if (currentCommand.CommandTargetUnit != null && currentCommand.CommandTargetUnit == targetUnit)
        {
            priority *= 1.1f;
        }
        // Out of range (usually caused by ghost targeting)
        else if (!serverWeapon.IsInShootingRange(targetUnit))
        {
            return 0.1f * priority;
        }

        // No line of sight halves the score.
        if (!IsShootableUnit(targetUnit))
        {
            priority *= 0.5f;
        }

        if (unit.IsWarshipModule())
        {
            // A warship owner's focus target overrides everything with int.MaxValue.
            if (unit.ownerUnit.focusTarget == targetUnit)
            {
                priority = int.MaxValue;
            }
        }

        return priority;
    }

    private float GetTargetVulnerability(ServerUnit targetUnit)
    {
        // Cannot affect or not visible (also consider Stealth)
        if (!CanAffectTarget(targetUnit) || !targetUnit.IsVisible(unit.state.player))
        {
            return 0f;
        }

        // Total weapon damage against this particular target
        float vulnerability = GetAIGroupDPS(targetUnit);
        if (vulnerability == 0)
        {
            return 0f;
        }

        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && targetUnit.ownerUnit != null)
        {
            return 0f;
        }

        if (!IsShootableUnit(targetUnit))
        {
            vulnerability *= 0.5f;
        }

        return vulnerability;
    }

    private float GetTargetThreat(ServerUnit targetUnit)
    {
        float threat = 0f;

        // Sums the DPS of each of the target's gunners able to affect this unit, without
        // visibility or armor.
        for (int i = 0, cnt = targetUnit.GetGunnerCount(); i < cnt; ++i)
        {
            Gunner gunner = targetUnit.GetGunner(i);

            // Use worst-case situation
            if (!gunner.CanAffectTarget(unit, false))
            {
                continue;
            }

            threat += gunner.GetAIGroupDPS(unit, false);
        }

        return threat;
    }

    internal float GetArrivalTolerance()
    {
        // Example: max range 100 and min range 20 give 20.
        return (GetMaxRange() - weaponInfo.minRange) * arrivalToleranceFactor;
    }

    private void UpdateMovement()
    {
        // Non-authoritive gunners leave altitude, detours and moves alone.
        if (IsNonAuthoritive)
        {
            return;
        }

        // Primary gunners of units with operative height request attack height when this gunner or
        // one of its slaves has a loaded weapon, a valid command and the target in range.
        // Otherwise they release the request with -1.
        if (gunnerInfo.operativeHeight > 0 && unit.primaryGunner == this)
        {
            DriverBase driver = unit.currentDriver;
            // Elevation
            if (driver != null)
            {
                if (CanElevate())
                {
                    bool anyTargetAvailable = false;
                    // Torpedo bombers instead descend whenever the unit's command is in an active
                    // patrol segment.
                    if (unit.aircraftType == AircraftType.NavalTorpedoBomber)
                    {
                        anyTargetAvailable = unit.currentCommand != null && unit.currentCommand.IncludesPatrolActiveSegment();
                    }
                    else
                    {
                        for (int i = 0, cnt = unit.GetGunnerCount(); i < cnt; ++i)
                        {
                            Gunner gunner = unit.GetGunner(i);
                            if (gunner != null && (gunner == this || gunner.gunnerInfo.masterGunner == serverWeapon.weaponId) && !gunner.serverWeapon.IsReloading() && gunner.CurrentCommand.IsValid() && gunner.serverWeapon.IsInRange(gunner.CurrentCommand.TargetUnit, gunner.CurrentCommand.TargetPoint))
                            {
                                anyTargetAvailable = true;
                                elevationControlTarget = gunner.CurrentCommand.TargetUnit;
                                break;
                            }
                        }
                    }

                    if (anyTargetAvailable && serverWeapon.IsArmed())
                    {
                        // The second argument is true only for naval bombers and torpedo bombers.
                        driver.RequestElevation(driver.prototype.attackHeight, unit.aircraftType == AircraftType.NavalBomber || unit.aircraftType == AircraftType.NavalTorpedoBomber);
                    }
                    else
                    {
                        driver.RequestElevation(-1);
                        elevationControlTarget = null;
                    }
                }
                else
                {
                    driver.RequestElevation(-1);
                    elevationControlTarget = null;
                }
            }
        }
        else if (unit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT && unit.primaryGunner == this)
        {
            DriverBase driver = unit.currentDriver;
            if (driver != null)
            {
                if (CanElevate())
                {
                    ServerUnit target = currentCommand.TargetUnit;
                    if (target != null)
                    {
                        Vec2 p0 = unit.ServerPosition;
                        Angle p0f = unit.ServerYaw;
                        Vec2 p1 = target.ServerPosition;
                        Angle p1f = target.ServerYaw;

                        Vec2 d0 = p1 - p0;
                        Vec2 d1 = p0 - p1;
                        float plane0Forward = Vec2.Dot(d0, p0f.ToDir());
                        float plane1Forward = Vec2.Dot(d1, p1f.ToDir());

                        if (plane0Forward < 0f)
                        {
                            if (plane1Forward > 0f)
                            {
                                driver.RequestElevation(driver.prototype.attackHeight);
                            }
                            else
                            {
                                driver.RequestElevation(-1);
                            }
                        }
                        else
                        {
                            driver.RequestElevation(Mathf.Max(currentCommand.TargetUnit.ServerPosition.y, driver.prototype.bottom));
                        }
                    }
                    else
                    {
                        driver.RequestElevation(-1);
                    }
                }
                else
                {
                    driver.RequestElevation(-1);
                }
            }
        }

        // Detour
        if (GetAuthorizedControl(currentCommand.authority == CommandAuthority.Gunner) == null)
        {
            DriverBase driver = unit.currentDriver;
            if (driver != null)
            {
                // Any move detour from this gunner is revoked, since it may not steer now.
                driver.RevokeMoveDetour(this);
            }

            if (unit.primaryGunner == this && driver != null)
            {
                if (currentCommand.IsValid())
                {
                    // A reachable target only refreshes the detour with SkipAlignmentCheck. An
                    // unreachable one asks the hull to align: as a move for unit orders, as a
                    // detour otherwise, with IgnoreForcedDirection.
                    bool cannotTurnToCommandTarget = CanTurretHandleTarget(currentCommand.TargetPoint) == false;
                    if (!driver.IsBusyWithOther(this))
                    {
                        if (!cannotTurnToCommandTarget)
                        {
                            driver.UpdateDetour(this, CommandFlags.SkipAlignmentCheck);
                        }
                        else
                        {
                            CommandFlags adjFlags = CommandFlags.IgnoreForcedDirection;
                            if (currentCommand.authority == CommandAuthority.Unit)
                            {
                                if (currentCommand.IsAttackingPoint())
                                {
                                    driver.RequestMove(new UnitCommand()
                                    {
                                        commandType = UnitCommandType.AttackGroundAlignOnly,
                                        flags = adjFlags,
                                        targetPoint = currentCommand.TargetPoint,
                                        arrivalTolerance = GetArrivalTolerance(),
                                        alignmentTolerance = gunnerInfo.alignmentTolerance
                                    }, unit, true);
                                }
                                else
                                {
                                    driver.RequestMove(new UnitCommand()
                                    {
                                        commandType = UnitCommandType.AttackUnitAlignOnly,
                                        flags = adjFlags,
                                        targetUnit = currentCommand.TargetUnit,
                                        arrivalTolerance = GetArrivalTolerance(),
                                        alignmentTolerance = gunnerInfo.alignmentTolerance
                                    }, unit, true);
                                }
                            }
                            else
                            {
                                if (currentCommand.IsAttackingPoint())
                                {
                                    driver.RequestDetour(new UnitCommand()
                                    {
                                        commandType = UnitCommandType.AttackGroundAlignOnly,
                                        flags = adjFlags,
                                        targetPoint = currentCommand.TargetPoint,
                                        arrivalTolerance = GetArrivalTolerance(),
                                        alignmentTolerance = gunnerInfo.alignmentTolerance
                                    }, this);
                                }
                                else
                                {
                                    driver.RequestDetour(new UnitCommand()
                                    {
                                        commandType = UnitCommandType.AttackUnitAlignOnly,
                                        flags = adjFlags,
                                        targetUnit = currentCommand.TargetUnit,
                                        arrivalTolerance = GetArrivalTolerance(),
                                        alignmentTolerance = gunnerInfo.alignmentTolerance
                                    }, this);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no valid command, the primary gunner withdraws its detour request.
                    driver.RevokeDetour(this);
                }
            }
            return;
        }

        // Movement
        if (currentCommand.IsValid())
        {
            UnitCommandType cmdType;
            CommandFlags flags = CommandFlags.None;
            // Execute-type supply, repair and medicine commands keep their own type only while the
            // target has engineer positions; otherwise they become an aligned unit attack.
            if (currentCommand.CommandType == UnitCommandType.ExecuteRepair || currentCommand.CommandType == UnitCommandType.ExecuteAmmoResupply ||
                currentCommand.CommandType == UnitCommandType.ExecuteFuelResupply || currentCommand.CommandType == UnitCommandType.ExecuteMedicineHeal)
            {
                // Prevent overwriting the command when targets are idle.
                if (currentCommand.TargetUnit.serverModel != null && currentCommand.TargetUnit.serverModel.engineerTransforms.Count > 0)
                {
                    cmdType = currentCommand.CommandType;
                }
                else
                {
                    cmdType = UnitCommandType.AttackUnitAligned;
                }
            }
            else
            {
                // If the turret can reach the point, or in SubUnitOffset mode, the plain attack
                // type is used. Otherwise the Aligned variant asks the hull to face it, and forced
                // direction is ignored.
                bool targetAimable = CanTurretHandleTarget(currentCommand.TargetPoint);
                cmdType = (targetAimable || (gunnerInfo.targetingMode == TargetingMode.SubUnitOffset)) ?
                    (currentCommand.IsAttackingPoint() ? UnitCommandType.AttackGround : UnitCommandType.AttackUnit) :
                    (currentCommand.IsAttackingPoint() ? UnitCommandType.AttackGroundAligned : UnitCommandType.AttackUnitAligned);
                if (!targetAimable)
                {
                    flags |= CommandFlags.IgnoreForcedDirection;
                }
            }

            // Unit orders become move requests that keep the order's group and offset. Gunner and
            // group targets become detours owned by this gunner.
            if (currentCommand.authority == CommandAuthority.Unit)
            {
                if (currentCommand.IsAttackingPoint())
                {
                    authorizedDriver.RequestMove(new UnitCommand()
                    {
                        commandType = cmdType,
                        flags = flags,
                        targetPoint = currentCommand.TargetPoint,
                        arrivalTolerance = GetArrivalTolerance(),
                        alignmentTolerance = gunnerInfo.alignmentTolerance,
                        group = currentCommand.Command.group,
                        offset = currentCommand.Command.offset,
                    }, unit, true);
                }
                else
                {
                    // A unit target without line of sight sends the unit to a nearby point
                    // instead, with a tight arrival tolerance of 1 unit.
                    if (IsShootableUnit(currentCommand.TargetUnit, true))
                    {
                        authorizedDriver.RequestMove(new UnitCommand()
                        {
                            commandType = cmdType,
                            flags = flags,
                            targetUnit = currentCommand.TargetUnit,
                            arrivalTolerance = GetArrivalTolerance(),
                            alignmentTolerance = gunnerInfo.alignmentTolerance,
                            group = currentCommand.Command.group,
                            offset = currentCommand.Command.offset,
                        }, unit, true);
                    }
                    else
                    {
                        authorizedDriver.RequestMove(new UnitCommand()
                        {
                            commandType = UnitCommandType.MoveToPoint,
                            flags = flags,
                            targetPoint = GetNonShootableTarget(currentCommand.TargetUnit),
                            arrivalTolerance = 1f,
                            alignmentTolerance = gunnerInfo.alignmentTolerance,
                            group = currentCommand.Command.group,
                            offset = currentCommand.Command.offset,
                        }, unit, true);
                    }
                }
            }
            else
            {
                if (currentCommand.IsAttackingPoint())
                {
                    authorizedDriver.RequestDetour(new UnitCommand()
                    {
                        commandType = cmdType,
                        flags = flags,
                        targetPoint = currentCommand.TargetPoint,
                        arrivalTolerance = GetArrivalTolerance(),
                        alignmentTolerance = gunnerInfo.alignmentTolerance
                    }, this);
                }
                else
                {
                    if (IsShootableUnit(currentCommand.TargetUnit, true))
                    {
                        authorizedDriver.RequestDetour(new UnitCommand()
                        {
                            commandType = cmdType,
                            flags = flags,
                            targetUnit = currentCommand.TargetUnit,
                            arrivalTolerance = GetArrivalTolerance(),
                            alignmentTolerance = gunnerInfo.alignmentTolerance
                        }, this);
                    }
                    else
                    {
                        authorizedDriver.RequestDetour(new UnitCommand()
                        {
                            commandType = UnitCommandType.MoveToPoint,
                            flags = flags,
                            targetPoint = GetNonShootableTarget(currentCommand.TargetUnit),
                            arrivalTolerance = 1f,
                            alignmentTolerance = gunnerInfo.alignmentTolerance
                        }, this);
                    }
                }
            }
        }
        else
        {
            // No valid command: this gunner's detour is withdrawn.
            authorizedDriver.RevokeDetour(this);
        }
    }

    private Vector3 GetNonShootableTarget(ServerUnit target)
    {
        // For a building with window information the point moves out along the window's facing by
        // the approach fighting range. Example: ranges 20 to 100 put it 60 units out. Otherwise
        // the target's position is used.
        Vector3 aimPoint = target.ServerPosition;
        Vec2 windowForward = Vec2.forward;
        if (target.GetBuildingWindowInfo(ref aimPoint, ref windowForward))
        {
            aimPoint += windowForward * GetApproachFightingRange();
        }
        return aimPoint;
    }

    internal float GetApproachMinRange()
    {
        // 35 percent into the range band. Example: 20 to 100 gives 48.
        return GetMinRange() + (GetMaxRange() - GetMinRange()) * 0.35f;
    }

    internal float GetApproachFightingRange()
    {
        // Middle of the range band. Example: 20 to 100 gives 60.
        return GetMinRange() + (GetMaxRange() - GetMinRange()) * 0.5f;
    }

    private void UpdateTurretIdle()
    {
        // Only idle units without a master unit sway; otherwise the offset returns to 0.
        bool isDefensive = (unit.state.behaviour == UnitState.Behaviour.Idle) && !unit.HasMasterUnit();

        // Restore default turret angle
        if (!isDefensive)
        {
            idleTurnAngleOffset = 0f;
            return;
        }

        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        // Every 5 to 10 seconds a new offset between -20 and 20 degrees is drawn.
        if (elapsedTime > nextIdleTurnTime)
        {
            float lowerBoundDegrees = externalRotationLimit;
            float lowerBoundSeconds = 5f;
            float upperBoundSeconds = rangeTolerance;
            idleTurnAngleOffset = Kite.ServerRandom.Range(-lowerBoundDegrees, lowerBoundDegrees);
            nextIdleTurnTime = elapsedTime + Kite.ServerRandom.Range(lowerBoundSeconds, upperBoundSeconds);
        }
    }

    private void TurnTowardsTarget()
    {
        // The default heading is base rotation plus idle sway for resetPassiveHeading gunners,
        // otherwise the current direction, which means no turn.
        Angle turretDesiredTurretDir = Angle.FromDegrees(gunnerInfo.resetPassiveHeading ? (gunnerInfo.baseRotation + idleTurnAngleOffset) : serverWeapon.turretDir.degrees);

        if (CurrentCommand.IsValid())
        {
            Vector3 aimPoint = CurrentCommand.TargetPoint;

            // Calculate how much we have to turn to face the target
            Vector3 aimPos = GetAimPivot();
            // The bearing from the aim pivot to the target, relative to the hull yaw, since
            // turretDir is hull-relative.
            turretDesiredTurretDir = Angle.FromDir(aimPoint - aimPos) - unit.ServerYaw;

            // Apply elevation
            serverWeapon.ElevateTo(aimPoint);
            initialState = false;
        }
        else if (gunnerInfo.resetPassiveHeading || !unit.state.deployed || this.initialState)
        {
            serverWeapon.ResetElevation();
            this.initialState = true;
        }

        // Skipped for one call after a child pseudo turret turned this turret; the flag is cleared
        // at the end of every call.
        if (HasTurret() && !turretOverride)
        {
            ClampAngleToLimits(ref turretDesiredTurretDir);
            TurnTurretTo(turretDesiredTurretDir);
        }
        turretOverride = false;
    }

    private void ClampAngleToLimits(ref Angle angle)
    {
        float left = 0f, right = 0f;
        // Clamps into the allowed arc. For a wrapped arc, an angle in the forbidden gap moves to
        // right when above the gap's midpoint and to left otherwise.
        if (this.GetTurretLimits(ref left, ref right))
        {
            if (left < right)
            {
                angle = Angle.FromDegrees(Mathf.Clamp(angle.degrees, left, right));
            }
            else
            {
                if (angle.degrees < left && angle.degrees > right)
                {
                    float halfway = (left + right) * 0.5f;
                    angle = Angle.FromDegrees(angle.degrees > halfway ? right : left);
                }
            }
        }
    }

    private void ClampAngleToLimitsWithExclusion(ref Angle angle)
    {
        ClampAngleToLimitsWithExclusion(ref angle, gunnerInfo, unit.crewManager);
    }

    internal static void ClampAngleToLimitsWithExclusion(ref Angle angle, GunnerProperties gunnerInfo, CrewManager crewManager = null)
    {
        float left = 0f, right = 0f;

        if (GetTurretLimits(gunnerInfo, crewManager, ref left, ref right))
        {
            if (left < right)
            {
                angle = Angle.FromDegrees(Mathf.Clamp(angle.degrees, left, right));
            }
            else
            {
                if (angle.degrees < left && angle.degrees > right)
                {
                    float halfway = (left + right) * 0.5f;
                    angle = Angle.FromDegrees(angle.degrees > halfway ? right : left);
                }
            }
        }

        // After the limit clamp, an angle strictly inside the exclusion arc moves to its right
        // edge when below the midpoint, else to its left edge. Used for directional commands.
        if (GetTurretExclusion(gunnerInfo, ref left, ref right))
        {
            float halfway = (left + right) * 0.5f;
            if (angle.degrees > left && angle.degrees < right)
            {
                angle = Angle.FromDegrees(angle.degrees < halfway ? right : left);
            }
        }
    }

    private void CalculateTurnSpeed(float currentDegrees, float desiredDegrees)
    {
        // Arrived?
        float angleDiff = Mathf.Abs(desiredDegrees - currentDegrees);
        // Within 0.1 degrees the turret stops at once, without braking.
        if (angleDiff < 0.1f)
        {
            currentTurnSpeed = 0f;
        }
        else
        {
            // If the braking distance at the current speed is shorter than the remaining angle,
            // accelerate toward full speed; otherwise brake toward zero. Each frame changes speed
            // by at most turretAcceleration times frame time.
            if (DriverBase.GetAccelerationRange(currentTurnSpeed, 0f, gunnerInfo.turretAcceleration) < angleDiff)
            {
                float maxSpeed = GetMaxTurretSpeed();

                // Determine allowed direction for performing the most optimized turn
                if (currentDegrees < desiredDegrees)
                {
                    float left = 0f, right = 0f;
                    float turretDir = 1f;

                    if (this.GetTurretLimits(ref left, ref right))
                    {
                        // Range is half of the blocked arc. Turning up, if the turret is below
                        // right plus range and the target lies beyond right, the turn reverses and
                        // goes the other way.
                        float range = left < right ? 0.5f * (360f - right + left) : 0.5f * (left - right);
                        if ((right + range) > currentDegrees && desiredDegrees > right)
                        {
                            turretDir = -1f;
                        }
                    }
                    currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, turretDir * maxSpeed, gunnerInfo.turretAcceleration * GameLogic.serverFrameTime);
                }
                else
                {
                    float left = 0f, right = 0f;
                    float turretDir = -1f;

                    if (this.GetTurretLimits(ref left, ref right))
                    {
                        // Mirror case for turning down: below left, and the turret above left
                        // minus range, the turn goes up instead.
                        float range = left < right ? 0.5f * (360f - right + left) : 0.5f * (left - right);
                        if ((left - range) < currentDegrees && desiredDegrees < left)
                        {
                            turretDir = 1f;
                        }
                    }
                    currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, turretDir * maxSpeed, gunnerInfo.turretAcceleration * GameLogic.serverFrameTime);
                }
            }
            else
            {
                currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, 0, gunnerInfo.turretAcceleration * GameLogic.serverFrameTime);
            }
        }
    }

    internal void TurnTurretTo(Angle desiredTurretDir, bool overrideTurret = false)
    {
        // Has control over the turret?
        if (unit.crewManager.HasGunner(serverWeapon.weaponId) && unit.state.deployed)
        {
            Gunner parentGunner;
            // Pseudo turret (eg. AA MGs on M16)?
            if (unit.primaryGunner == this && gunnerInfo.parentGunner >= 0)
            {
                // Forward turn request to the parent gunner (the real turret)
                parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
                if (parentGunner != null && parentGunner != this)
                {
                    parentGunner.TurnTurretTo(desiredTurretDir - Angle.FromDegrees(gunnerInfo.baseRotation), true);
                    return;
                }
            }

            float currentDegrees = serverWeapon.turretDir.degrees;
            float desiredDegrees = desiredTurretDir.degrees;
            // Picks the equivalent target angle nearest the current one. Example: current 170 and
            // desired -170 become 190, a 20 degree turn instead of 340.
            float diffCycle = desiredDegrees;
            if (Mathf.Abs(currentDegrees - (diffCycle - 360f)) < Mathf.Abs(currentDegrees - diffCycle))
            {
                desiredDegrees -= 360f;
            }
            else if (Mathf.Abs(currentDegrees - (diffCycle + 360f)) < Mathf.Abs(currentDegrees - diffCycle))
            {
                desiredDegrees += 360f;
            }

            // With manual steering and no parent gunner, the input angle replaces the desired one,
            // without that wrap adjustment.
            if (unit.GetGunner(gunnerInfo.parentGunner) == null && GameInput.useManualSteering)
            {
                CalculateTurnSpeed(currentDegrees, GameInput.degree);
            }
            else
            {
                CalculateTurnSpeed(currentDegrees, desiredDegrees);
            }

            serverWeapon.turretDir += Angle.FromDegrees(currentTurnSpeed * GameLogic.serverFrameTime);
            turretOverride = overrideTurret;
        }
        else if (!unit.state.deployed || unit.crewManager.LimitsTurretRotation())
        {
            serverWeapon.turretDir = Angle.MoveTowards(serverWeapon.turretDir, Angle.FromDegrees(gunnerInfo.transportRotation), GetMaxTurretSpeed() * GameLogic.serverFrameTime);
        }
    }

    internal float ReloadTime
    {
        get
        {
            float reload = weaponInfo.reloadTime;

            // Player skill?
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirePower, unit.prototype.subtype) || (unit.IsGroundVehicle() && unit.state.elite))
            {
                // The fire power skill, or elite status on ground vehicles, shortens reload by a
                // percentage. Example: reload 4 with 20 percent gives 3.2, and 3.52 if not fully
                // crewed.
                reload *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.firePower;
            }

            // Crew condition
            if (!unit.completelyCrewed)
            {
                reload *= 1.1f;
            }

            // Deployed heavy guns with more than one crew member reload faster by the support
            // gunner loading percentage.
            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && unit.GetCrewNumber() > 1)
            {
                reload *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.supportGunnerFastLoading;
            }

            return reload;
        }
    }

    internal float ReshotTime
    {
        get
        {
            // Same skill and crew scaling as ReloadTime, without the heavy gun bonus.
            float reshot = weaponInfo.reshotTime;

            // Player skill?
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirePower, unit.prototype.subtype) || (unit.IsGroundVehicle() && unit.state.elite))
            {
                reshot *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.firePower;
            }

            // Crew condition
            if (!unit.completelyCrewed)
            {
                reshot *= 1.1f;
            }

            return reshot;
        }
    }

    internal float Scatter
    {
        get
        {
            // Player skill?
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype) || (unit.IsGroundVehicle() && unit.state.elite))
            {
                return weaponInfo.scatter * (1f - 0.01f * DamageSystemPrototype.instance.scatterDecreaseOfWeaponTraining);
            }

            return weaponInfo.scatter;
        }
    }

    /// <summary>
    /// Profiler section wrapping the ray test in IsShootableUnit.
    /// </summary>
    private static Profiler.Section profileIsShootableUnit = new Profiler.Section("Gunner.IsShootableUnit", Profiler.Frame.Server);

    internal static Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos, float invProjectileSpeed, float factor = 1f)
    {
        Vector3 targetPos = target.ServerPosition;
        // Lead applies only with a known projectile speed and a driver in motion. Example: 300
        // units at speed 600 gives a 0.5 s flight time.
        if (invProjectileSpeed > 0f)
        {
            DriverBase targetDriver = target.currentDriver;
            if (targetDriver != null && targetDriver.IsInMotion())
            {
                float distance = (shootPos - targetPos).magnitude;
                float hitTime = distance * invProjectileSpeed;
                return GetPredictedTargetPosition(target, targetDriver, hitTime, factor);
            }
        }
        return targetPos;
    }

    internal static Vector3 GetPredictedTargetPosition(ServerUnit target, DriverBase motor, float hitTime, float factor = 1f)
    {
        Vector3 targetPos = target.ServerPosition;
        {
            // Extrapolates the velocity over the flight time, rotated by half the turn expected
            // meanwhile, plus vertical speed, all scaled by factor. Ground units divide the turn
            // by minus the turn radius; airborne aircraft use the turning speed directly.
            float relativeTurnAngle = 0.5f * hitTime * motor.syncState.turningSpeed * Mathf.Rad2Deg;
            if (!target.IsAirborneAircraft())
            {
                relativeTurnAngle /= -motor.prototype.turnRadius;
            }

            Vector3 relativeVelocity = Vec2.Rotate(hitTime * motor.syncState.velocity, relativeTurnAngle);
            float relativeYMovement = hitTime * motor.syncState.verticalSpeed;
            targetPos += (relativeVelocity + Vector3.up * relativeYMovement) * factor;
        }
        return targetPos;
    }

    internal class GunnerCommand
    {
        /// <summary>
        /// Holds two slots. command is the gunner's own concrete target; parentCommand is an
        /// external order whose target is a group to pick from or a preselection. Getters mostly
        /// prefer command; authority is the parent's while one exists. longevity counts seconds
        /// before IsOutDated, and each setter re-runs Update and SyncValidate.
        /// </summary>
        private Gunner owner;

        private CommandAuthority _authority = CommandAuthority.Gunner;

        /// <summary>
        /// Parent orders default to Unit authority; ResetCommand restores that.
        /// </summary>
        private CommandAuthority _parentAuthority = CommandAuthority.Unit;

        // Used with auto-target
        private UnitCommand command;

        // Used with preselected target or target (parentAuthority + targetUnit)
        private UnitCommand parentCommand;

        // Command that generated the target and is now obsolete
        internal UnitCommand sourceCommand;

        /// <summary>
        /// While true on a supply, repair, bridge, transfer or medicine command, Update stops
        /// ageing longevity. Every setter clears it.
        /// </summary>
        internal bool supplyProcessed;

        /// <summary>
        /// Recorded by SetCommand and passed to CheckTargetConditions, so attack gunners stay
        /// within the kind of target they were ordered against.
        /// </summary>
        internal Unit.UnitAlignment referenceAlignment = Unit.UnitAlignment.None;

        // Used for attack-move, smoke grenades and some FOW handling
        internal float longevity = 3f;

        /* Helper variable used when we need to hold original target pos when we change it to scatter pos */
        private Vector3 targetBackup = Vector3.zero;

        private GunnerCommand()
        {
        }

        internal GunnerCommand(Gunner owner)
        {
            this.owner = owner;
        }

        internal CommandAuthority authority
        {
            // The parent order's authority wins while it exists, even if the own slot was chosen
            // by the gunner.
            get { return parentCommand != null ? _parentAuthority : _authority; }
        }

        internal bool IsOutDated()
        {
            return longevity <= 0f;
        }

        internal bool IsValid()
        {
            // A parent order keeps the command valid even when outdated; only an own command ages
            // out. The target is then checked against its type's rules.
            if (command == null && parentCommand == null)
            {
                return false;
            }

            if (IsOutDated() && parentCommand == null)
            {
                return false;
            }

            UnitCommandType commandType = command != null ? command.commandType : parentCommand.commandType;
            ServerUnit target = command != null ? command.targetUnit : parentCommand.targetUnit;
            return ValidateTarget(target, commandType);
        }

        internal bool IsValidPrimary()
        {
            return parentCommand != null;
        }

        internal bool IsHighPriority()
        {
            // High priority means a source command generated this target.
            if (command == null && parentCommand == null)
            {
                return false;
            }

            return sourceCommand != null;
        }

        internal bool HasValidTarget()
        {
            // Looks only at the own slot, so a parent order without a chosen target counts as no
            // target.
            if (command == null)
            {
                return false;
            }

            if (longevity <= 0f)
            {
                return false;
            }

            // Re-validate
            return ValidateTarget(command.targetUnit, command.commandType);
        }

        internal bool HasValidShootTarget()
        {
            if (command == null) { return false; }

            // Aiming commands are not shoot targets.
            if (UnitCommand.IsAiming(command.commandType)) { return false; }

            return HasValidTarget();
        }

        private bool ValidateTarget(ServerUnit tu, UnitCommandType uct)
        {
            // Per command type, whether the target still warrants the command; unlisted types,
            // including ground attacks, always pass. The Reinforce and Transfer flags are read
            // from the own command slot.
            switch (uct)
            {
                case UnitCommandType.Heal:
                    return tu != null && !tu.isDead && tu.state.isSuffering;
                case UnitCommandType.MedicineHeal:
                case UnitCommandType.ExecuteMedicineHeal:
                    return tu != null && tu.NeedsMedicineHealing();
                case UnitCommandType.Repair:
                    if (Utils.HasFlag(command.flags, CommandFlags.Reinforce))
                    {
                        return tu != null && !tu.isDead && tu.CanBeReinforced();
                    }

                    return tu != null && !tu.isDead && tu.NeedRepair(owner.unit.state.player);

                case UnitCommandType.DeployBridge:
                    return tu != null && !tu.isDead && tu.NeedRepair(owner.unit.state.player);
                case UnitCommandType.Demolish:
                    return tu != null && tu.IsDemolishableObstacle();
                case UnitCommandType.ExecuteRepair:
                    // Another repairer, or another ammo or fuel loader below, invalidates the
                    // command for this unit.
                    if (tu.repairerUnit != null && tu.repairerUnit != owner.unit)
                    {
                        return false;
                    }
                    if (Utils.HasFlag(command.flags, CommandFlags.Reinforce))
                    {
                        return tu != null && !tu.isDead && tu.CanBeReinforced();
                    }

                    return tu != null && !tu.isDead && tu.NeedRepair(owner.unit.state.player);

                case UnitCommandType.ExecuteAmmoResupply:
                    if (tu == null || tu.isDead)
                    {
                        return false;
                    }
                    if (tu.ammoLoaderUnit != null && tu.ammoLoaderUnit != owner.unit)
                    {
                        return false;
                    }
                    if (Utils.HasFlag(command.flags, CommandFlags.Transfer))
                    {
                        return Utils.HasFlag(tu.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Ammo);
                    }
                    return tu.GetRequiredAmmoSupply() > 0;

                case UnitCommandType.AmmoResupply:
                    return tu != null && !tu.isDead && tu.GetRequiredAmmoSupply() > 0;

                case UnitCommandType.AmmoSelfSupply:
                    return tu != null && !tu.isDead && tu.HasGunner(GunnerType.AmmoSupplyManager);

                case UnitCommandType.ExecuteFuelResupply:
                    if (tu == null || tu.isDead)
                    {
                        return false;
                    }
                    if (tu.fuelLoaderUnit != null && tu.fuelLoaderUnit != owner.unit)
                    {
                        return false;
                    }
                    if (Utils.HasFlag(command.flags, CommandFlags.Transfer))
                    {
                        return Utils.HasFlag(tu.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Fuel);
                    }
                    return tu.GetRequiredFuelSupply() > 0;

                case UnitCommandType.FuelResupply:
                    return tu != null && !tu.isDead && tu.GetRequiredFuelSupply() > 0;
                case UnitCommandType.TransferSupply:
                    return tu != null && !tu.isDead && !(tu.GetSupplyTransferNeed() == ServerUnit.SupplyNeed.None);
                case UnitCommandType.DisarmMine:
                    return tu != null && !tu.isDead && !tu.isDestroyed;
                // attacks
                case UnitCommandType.AttackUnit:
                case UnitCommandType.AttackUnitWithGrenade:
                case UnitCommandType.AttackUnitWithPanzersfaust:
                case UnitCommandType.AttackUnitWithGrenadeAT:
                case UnitCommandType.AttackUnitWithSatchelCharge:
                    // Attack commands end when the target dies or turns neutral.
                    return tu != null && !tu.isDead && !tu.IsNeutral();
                default:
                    return true;
            }
        }

        internal bool IsAttackingPoint()
        {
            if (command != null)
            {
                return command.IsAttackingPoint();
            }
            return parentCommand.IsAttackingPoint();
        }

        internal bool IsManual()
        {
            if (command != null)
            {
                return command.IsManualCommand();
            }
            return parentCommand.IsManualCommand();
        }

        internal bool IsAttackingOnly()
        {
            if (command != null)
            {
                return command.IsAttackingOnly();
            }

            return parentCommand.IsAttackingOnly();
        }

        internal void Update(float time)
        {
            // Called each frame with the frame time, and with 0 after each setter so target points
            // are correct immediately.
            if (command == null && parentCommand == null)
            {
                return;
            }

            if (command != null)
            {
                if (command.targetUnit != null)
                {
                    // Supply and engineering work on bridges aims at the closest accessible
                    // engineer spot; other engineering follows the target's engineer position
                    // along a path.
                    if (command.targetUnit.IsBridge() && (command.IsSupplyCommand() || command.IsEngineeringCommand()))
                    {
                        command.targetPoint = command.targetUnit.GetClosestAccessibleBridgeEngineerPosition(owner.unit);
                    }
                    else
                    if (command.IsEngineeringCommand())
                    {
                        // Dynamically update the position if there is a path
                        command.targetUnit.GetEngineerPosition(owner.unit, out command.targetPoint);
                    }
                    else if (command.IsDemolishCommand() && command.targetUnit.IsObstacle())
                    {
                        command.targetPoint = command.targetUnit.GetCloseDemolishPoint(owner.unit.ServerPosition);
                    }
                    else if (command.targetUnit.ownerUnit != null
                        && command.targetUnit.ownerUnit.GetUnitType() == UnitType.Trench)
                    {
                        command.targetPoint = command.targetUnit.ServerPosition + new Vector3(0f, 1f, 0f);
                    }
                    else if (owner.weaponInfo.gunnerType == GunnerType.Normal)
                    {
                        command.targetPoint = Gunner.GetPredictedTargetPosition(command.targetUnit, owner.unit.ServerPosition, owner.invProjectileSpeed);
                    }
                    else if (owner.weaponInfo.predictionFactor > 0)
                    {
                        command.targetPoint = Gunner.GetPredictedTargetPosition(command.targetUnit, owner.unit.ServerPosition, owner.invProjectileSpeed, owner.weaponInfo.predictionFactor);
                    }
                    else if (owner.gunnerInfo.targetingMode == TargetingMode.HugeTargets)
                    {
                        command.targetPoint = GetHugeTargetAimPoint(command); 
                    }
                    else if (owner.gunnerInfo.targetingMode == TargetingMode.SubUnitOffset)
                    {
                        // inputReleasePoint is an offset in the target's local frame, rotated by
                        // the target's yaw.
                        Vector3 positionRelative = command.inputReleasePoint;
                        command.targetPoint = command.targetUnit.ServerPosition + Quaternion.AngleAxis(command.targetUnit.ServerYaw.degrees, Vector3.up) * positionRelative;
                        // borderLimitAxis is the horizontal distance that the height above
                        // operativeHeight allows at this attack angle. Example: 100 above with
                        // tangent 0.5 gives 200.
                        if (owner.gunnerInfo.attackAngleTangent > 0)
                        {
                            // All positions are in World space except a gun relative offset 
                            Vector3 ownerPos = owner.unit.ServerPosition;
                            Vector3 targetPos = command.targetUnit.ServerPosition;
                            Vec2 targetPosRelative = command.targetPoint - ownerPos;
                            Vec2 ownerPosRelative = ownerPos - targetPos;
                            Vec2 ownerForward = owner.unit.ServerYaw.ToDir();
                            Vec2 targetForward = command.targetUnit.ServerYaw.ToDir();

                            // Control value used to verify if we need skip further calculations
                            float relativeHeight = ownerPos.y - owner.gunnerInfo.operativeHeight;
                            float borderLimitAxis = relativeHeight / owner.gunnerInfo.attackAngleTangent;

                            // Control value used to check if attack the angle is possible relative to operative height
                            float cosTarget = Mathf.Abs(Vec2.Dot(ownerForward, targetPosRelative));
                            // Inside that distance, the local z offset becomes this unit's
                            // projection along the target's axis plus or minus borderLimitAxis,
                            // signed by whether both face the same way. Beyond half the target's
                            // aimVolume.z, the opposite sign is used.
                            if (cosTarget < borderLimitAxis)
                            {
                                // Possible alignments:
                                // Forward 90'.....full attack angle available depends on a cos from target unit s axis.
                                //                 Pros: use maximum available attack range
                                //                 Cons: weaker critical attack
                                // Along 0.....only possible left or right attack angles which means weaker critical attack.
                                //           Pros: maximum critical attack
                                //           Cons: use minimum possible attack range (especially bad for long range guns)

                                float cosSide = Vec2.Dot(targetForward, ownerPosRelative);
                                float cosCenter = Vec2.Dot(ownerForward, targetForward);
                                // original clipping causes no relevant attack angle,
                                float newPosX = cosSide + (Mathf.Sign(cosCenter) * borderLimitAxis);
                                // reflected clipping only possible for the attack-angle along axis and which is not available for original clipping,
                                // so direction is deterministic
                                if (command.targetUnit.prototype.aimVolume.z > 0
                                    && (0.5f * command.targetUnit.prototype.aimVolume.z) < Mathf.Abs(newPosX))
                                {
                                    newPosX = cosSide - (Mathf.Sign(cosCenter) * borderLimitAxis);
                                }
                                Vector3 adjustedPositionRelative = new Vector3(positionRelative.x, positionRelative.y, newPosX);
                                command.targetPoint = command.targetUnit.ServerPosition +
                                    Quaternion.AngleAxis(command.targetUnit.ServerYaw.degrees, Vector3.up) * adjustedPositionRelative;
                            }
                        }


                    }
                    else
                    {
                        // Any other case aims at the target's current position without prediction.
                        command.targetPoint = command.targetUnit.ServerPosition;
                    }
                }
            }

            // Parent orders follow their target's engineer position or current position.
            if (parentCommand != null && parentCommand.targetUnit != null)
            {
                if (parentCommand.IsEngineeringCommand())
                {
                    parentCommand.targetUnit.GetEngineerPosition(owner.unit, out parentCommand.targetPoint);
                }
                else
                {
                    parentCommand.targetPoint = parentCommand.targetUnit.ServerPosition;
                }
            }

            // There are two options for directing a gunner - either deterministically via command, or leaves it free range like AA soldiers
            // Deterministic needs to be clamped to a valid range
            if (command != null)
            {
                // Directional commands aim 75 percent of max range along the clamped direction.
                // Example: max range 200 puts the point 150 away.
                if (command.IsDirectional())
                {
                    Angle dir = Angle.FromDegrees(command.direction) - owner.unit.ServerYaw;
                    owner.ClampAngleToLimitsWithExclusion(ref dir);
                    Angle worldDir = owner.unit.ServerYaw + dir;
                    command.targetPoint = (Vector3)((Vec2)owner.unit.ServerPosition + Vec2.Rotate(Vec2.forward, worldDir.degrees) * owner.weaponInfo.maxRange * 0.75f);
                }
                else if (owner.gunnerInfo.targetingMode == TargetingMode.ScatterArea)
                {
                    // The first Update stores the commanded point and marks it Handled, so later
                    // frames scatter from the original point instead of compounding the offset.
                    if (!Utils.HasFlag(command.flags2, CommandFlags2.Handled))
                    {
                        targetBackup = command.targetPoint;
                        command.flags2 |= CommandFlags2.Handled;
                    }
                    command.targetPoint = GetScatterAimPoint(targetBackup);
                }
                command.targetPoint.y += owner.gunnerInfo.aimAltitude;
            }

            UnitCommandType commandType = CommandType;
            // Processed supply, repair, bridge, transfer and medicine targets stop ageing.
            bool isSupplyTarget = supplyProcessed
                && (commandType == UnitCommandType.AmmoResupply ||
                    commandType == UnitCommandType.FuelResupply ||
                    commandType == UnitCommandType.AmmoSelfSupply ||
                    commandType == UnitCommandType.Repair ||
                    commandType == UnitCommandType.DeployBridge ||
                    commandType == UnitCommandType.TransferSupply ||
                    commandType == UnitCommandType.MedicineHeal);

            // The own slot ages when chosen with gunner authority. Under unit authority, a hidden
            // main target also ages it; a visible one resets it to 3 s unless it is already
            // ageing.
            bool needsLongevityRefreshed = (_authority == CommandAuthority.Gunner) && !isSupplyTarget;
            bool refreshWithValidTarget = false;

            // Active TargetUnit can be present only with Unit Command Authority.
            if (authority == CommandAuthority.Unit && MainTargetUnit != null)
            {
                // We should not have an invalid Command on this path, trusting the parent.
                // However, TargetUnit can be escorted (eg. with infantry) and can be not visible
                bool visible = MainTargetUnit.IsVisible(owner.unit.state.player);

                if (visible)
                {
                    // The escorting units can still be alive, but it is no longer our target,
                    // so we have to give up on its disappearance.
                    refreshWithValidTarget = true;
                }
                else
                {
                    needsLongevityRefreshed = true;
                }
            }

            if (needsLongevityRefreshed)
            {
                // 3s for smokes when out of sight (dropped usually 1.5s after leaving area)
                // 1.5s for regular weapon IDLE when out of sight
                // 0s for supply targets
                longevity -= time;
            }
            else if (refreshWithValidTarget)
            {
                longevity = 3f;
            }

            // Keeps the shared state flags matching after every per-frame change.
            SyncValidate();
        }

        private Vector3 GetHugeTargetAimPoint(UnitCommand cmd)
        {
            // The normalised module offset is scaled by the target's aimVolume. Example: 0.25 on a
            // target with aimVolume.x 80 gives 20 units along its local x.
            Vec2 offset = new Vec2(owner.aimOffset.x * cmd.targetUnit.prototype.aimVolume.x,
                                   owner.aimOffset.z * cmd.targetUnit.prototype.aimVolume.z);

            Vec2 ownerDir = owner.unit.HasOwner() ? owner.unit.ownerUnit.ServerYaw.ToDir() : owner.unit.ServerYaw.ToDir();
            Vec2 targetDir = cmd.targetUnit.ServerYaw.ToDir();
            // If the target faces against the owner, the offset is turned 180 degrees so the
            // module aims at its matching side.
            Angle adjustAngle = (Vec2.Dot(ownerDir, targetDir) < 0.0f ? Angle.FromDegrees(180f) : Angle.Zero);
            Vec2 adjustOffset = Vec2.Rotate(offset, (cmd.targetUnit.ServerYaw + adjustAngle).degrees);

            Vector3 point = cmd.targetUnit.ServerPosition + (Vector3)adjustOffset;
            return point;
        }

        private Vector3 GetScatterAimPoint(Vector3 point)
        {
            // The stored local offset is rotated back to world space by the owner's yaw.
            Angle yaw = owner.unit.HasOwner() ? owner.unit.ownerUnit.ServerYaw : owner.unit.ServerYaw;
            Vec2 offset = Vec2.Rotate(owner.aimOffset, yaw.degrees);
            // Each axis is widened to at least Scatter, keeping its sign; Mathf.Sign treats 0 as
            // positive. Example: offset (2, -8) with scatter 5 gives (5, -8).
            offset.x = Mathf.Sign(offset.x) * Mathf.Max(Mathf.Abs(offset.x), owner.Scatter);
            offset.z = Mathf.Sign(offset.z) * Mathf.Max(Mathf.Abs(offset.z), owner.Scatter);

            return point + (Vector3)offset;
        }

        private void SetSourceCommand(UnitCommand source)
        {
            // Before a new source is stored, the previous one loses its Autoindependent flag
            // unless it has already completed.
            if (sourceCommand != null && !Utils.HasFlag(sourceCommand.flags2, CommandFlags2.Completed))
            {
                sourceCommand.flags2 &= ~CommandFlags2.Autoindependent;
            }

            sourceCommand = source;
        }

        internal void ResetTarget()
        {
            // Releases the healer or medicine healer claim held by the own command before clearing
            // it.
            if (command != null && command.targetUnit != null)
            {
                if (command.commandType == UnitCommandType.Heal)
                {
                    command.targetUnit.healerUnit = null;
                }
                else if (command.commandType == UnitCommandType.ExecuteMedicineHeal ||
                         command.commandType == UnitCommandType.MedicineHeal)
                {
                    command.targetUnit.medicineHealerUnit = null;
                }
            }

            // Restores the own slot's defaults; the parent order stays.
            command = null;
            _authority = CommandAuthority.Gunner;
            longevity = 3f;
            supplyProcessed = false;
            referenceAlignment = Unit.UnitAlignment.None;
            SetSourceCommand(null);
            SyncValidate();
        }

        internal void ResetCommand()
        {
            // Clears the parent order as well, then everything ResetTarget clears.
            parentCommand = null;
            _parentAuthority = CommandAuthority.Unit;
            ResetTarget();
        }

        internal void SetEngageUnit(UnitCommandType cmd, ServerUnit target, CommandAuthority authority, UnitCommand source)
        {
            // Replaces the own slot with a fresh unit command. Computer players may add APCR;
            // Update(0) fills in the target point at once.
            command = new UnitCommand(cmd, target);
            SetupCommandFlags();
            _authority = authority;
            longevity = 3f;
            supplyProcessed = false;
            referenceAlignment = Unit.UnitAlignment.None;
            SetSourceCommand(source);
            Update(0f);
            SyncValidate();
        }

        internal void SetEngageTarget(UnitCommandType cmd, Vector3 targetPoint, float alignmentTolerance, CommandAuthority authority, UnitCommand source)
        {
            // Same as SetEngageUnit for a ground point.
            command = new UnitCommand(cmd, targetPoint, alignmentTolerance);
            SetupCommandFlags();
            _authority = authority;
            longevity = 3f;
            supplyProcessed = false;
            referenceAlignment = Unit.UnitAlignment.None;
            SetSourceCommand(source);
            Update(0f);
            SyncValidate();
        }

        internal void SetCommand(UnitCommand command, CommandAuthority authority, Unit.UnitAlignment refAlignment)
        {
            // Orders without TargetCrew or EnableAutoTarget are deterministic: stored as the own
            // command, with parent and source cleared.
            if ((command.flags & CommandFlags.TargetCrew) == 0 && (command.flags2 & CommandFlags2.EnableAutoTarget) == 0)
            {
                // everything deterministic that does not require AI, normal turret does PRE-selection
                this.command = command;
                sourceCommand = null;
                parentCommand = null;
                _authority = authority;
                longevity = 3f;
                supplyProcessed = false;
            }
            else
            {
                // primary priority by external entity, turret does AUTO-selection
                this.parentCommand = command;
                _parentAuthority = authority;
                ResetTarget();
            }

            // Assigned after the branches because ResetTarget in the second branch clears it.
            referenceAlignment = refAlignment;
            SetSourceCommand(null);
            Update(0f);
            SyncValidate();
        }

        internal void CompleteCommand(ServerUnit owner, bool reset)
        {
            // The parent order, if any, is reported. It is captured before the optional reset
            // clears both slots.
            UnitCommand sourceCommand = parentCommand != null ? parentCommand : command;
            if (reset)
            {
                ResetCommand();
            }

            owner.CompleteCommand(sourceCommand);
        }

        private void SetupCommandFlags()
        {
            // Computer players holding APCR ammo fire it from the primary gunner at ground
            // vehicles.
            if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(owner.unit.state.player))
            {
                if (owner.unit.state.resources.apcrAmmo > 0)
                {
                    if (command.targetUnit != null && owner.unit.primaryGunner == owner && command.targetUnit.IsGroundVehicle())
                    {
                        command.flags |= CommandFlags.APCRAttack;
                    }
                }
            }
        }

        internal ServerUnit TargetUnit
        {
            get
            {
                // The own target first, the parent's otherwise; MainTargetUnit reverses that
                // preference.
                if (command == null)
                {
                    return parentCommand != null ? parentCommand.targetUnit : null;
                }
                return command.targetUnit;
            }
        }

        internal ServerUnit CommandTargetUnit
        {
            get { return command != null ? command.targetUnit : null; }
        }

        private ServerUnit MainTargetUnit
        {
            get { return parentCommand == null ? CommandTargetUnit : parentCommand.targetUnit; }
        }

        internal Vector3 TargetPoint
        {
            get
            {
                // The zero vector with no command; callers check IsValid first.
                if (command == null)
                {
                    return parentCommand != null ? parentCommand.targetPoint : Vector3.zero;
                }
                return command.targetPoint;
            }
        }

        internal UnitCommandType CommandType
        {
            get
            {
                if (command == null)
                {
                    // Stop stands for no command.
                    return parentCommand != null ? parentCommand.commandType : UnitCommandType.Stop;
                }
                return command.commandType;
            }
        }

        internal UnitCommand Command
        {
            get
            {
                if (command == null)
                {
                    return parentCommand != null ? parentCommand : null;
                }

                return command;
            }
        }

        internal bool IsOneShotAttack()
        {
            if (command == null)
            {
                return parentCommand != null ? parentCommand.IsOneShotAttack() : false;
            }
            return command.IsOneShotAttack();
        }

        internal ServerUnit PrimaryTarget
        {
            // The parent order's unit, such as a crewed building or vehicle whose crew the search
            // scans.
            get { return parentCommand != null ? parentCommand.targetUnit : null; }
        }

        internal ServerUnit SecondaryTarget
        {
            // The own slot's unit, the crew member or target actually engaged.
            get { return command != null ? command.targetUnit : null; }
        }

        private void SyncValidate()
        {
            // Publishes validity to the shared gunner state. isReadyToShoot is refreshed only
            // while valid and otherwise keeps its last value.
            owner.state.isCommandValid = IsValid();
            if (owner.state.isCommandValid)
            {
                owner.state.isReadyToShoot = owner.serverWeapon.IsReadyToShoot();
            }
        }

        internal bool EqualsCommand(UnitCommand cmd)
        {
            // Reference equality against either slot.
            return cmd == command || cmd == parentCommand;
        }

        internal delegate bool CommandQuery(UnitCommand command);

        internal bool QueryCommand(CommandQuery query)
        {
            // The parent order is queried first; the own command is queried only when no parent
            // order exists.
            if (parentCommand != null)
                return query(parentCommand);

            if (command != null)
                return query(command);

            return false;
        }
    }
}
