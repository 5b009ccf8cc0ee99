/*
 * Checks one server-side command for a unit, then acts on it or queues it, and returns
 * CommandResult flags. Fail means the command was rejected, Processed alone means it was handled
 * or queued, and Processed with Success marks most immediate actions. The command first passes a
 * chain of gates: tutorial hooks, parachute, self-targeting, suffering, banzai, queueing and
 * stance changes. It then reaches the outer switch of immediate state changes, or the default
 * branch, which picks a gunner or asks the driver to move before handing the command to
 * SetupCommand. Several branches re-enter ExecuteCommand with a new stance command, or send a
 * command to a crew or target unit. The passed command is changed in place (flags, commandType,
 * targetUnit, forceCommand, offset), so the caller's object reflects those edits afterwards.
 */
using Kite;
using MultiplayerSystem;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ServerUnit {
    /// <summary>
    /// clearQueue is read only on two paths: when a non-stance command arrives during a stance
    /// change, and when SetupCommand is reached. The queued path returns before either, so
    /// clearQueue has no effect there.
    /// </summary>
    public CommandResult ExecuteCommand(UnitCommand cmd, bool clearQueue = true) {
        // Tutorial events are reported before any validation, so they fire even for commands that
        // are rejected further down.
        if(cmd.useLineFormation && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.FormationUsed)) {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.FormationUsed, this);
        }

        if(cmd.IsSkillType() && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.SkillUsed)) {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEventExecuteCommand(TutorialServerEventType.SkillUsed, this, cmd.commandType);
        }

        // A unit whose current driver is a parachute driver refuses every command. The null
        // prototype check lets units without a driver prototype continue.
        if(state.currentDriverState.prototype != null && state.currentDriverState.prototype.type == DriverType.ParachuteDriver)
            return CommandResult.Fail;

        // DeployFighter may target the issuing unit itself. Any other self-targeted command needs
        // both a self-targeting gunner and a command type that UnitCommand lists as
        // self-targetable.
        if(cmd.targetUnit == this && cmd.commandType != UnitCommandType.DeployFighter) {
            if(!HasSelfTargetingGunner() || !UnitCommand.IsSelfTargetableCommand(cmd.commandType))
                return CommandResult.Fail;
        }

        // A suffering unit accepts only UseMedkit and the two behaviour toggles. Movement and
        // attacks stay blocked until UseMedkit clears the suffering state.
        if(state.isSuffering && cmd.commandType != UnitCommandType.UseMedkit && cmd.commandType != UnitCommandType.SetOffensive && cmd.commandType != UnitCommandType.SetDefensive)
            return CommandResult.Fail;

        if(currentCommand != null) {
            // Lying down (SetLay or SetBaseLay) is refused both while the current command is a
            // banzai attack and while IsBanzaiCharge reports a charge, so either condition alone
            // blocks it.
            if(currentCommand.commandType == UnitCommandType.AttackUnitWithBanzaiCharge || IsBanzaiCharge()) {
                if(cmd.commandType == UnitCommandType.SetLay || cmd.commandType == UnitCommandType.SetBaseLay)
                    return CommandResult.Fail;
            }
        }

        // forceCommand starts from the GroupDefault flag. The default branch sets it to true when
        // it resolves a Default command, and gunner selection receives it as an argument.
        var forceCommand = Utils.HasFlag(cmd.flags, CommandFlags.GroupDefault);

        if(IsBuilding()) {
            if(cmd.IsAttacking() || cmd.IsAttackingPoint()) {
                // For buildings, attack orders store the inverse of GroupDefault in
                // cmd.forceCommand: a group-default attack becomes non-forced and a direct one
                // becomes forced. The same inversion is applied again in the default branch just
                // before SetupCommand.
                cmd.forceCommand = !forceCommand;
            }
        }

        bool vipPriority = false;
        // The QueueCommand flag is consumed here and removed from cmd. In its place, either the
        // movement group refreshes its members' queue state, or both this unit's current command
        // and the new command are marked QueueOriginated.
        if((cmd.flags & CommandFlags.QueueCommand) != 0) {
            cmd.flags &= ~CommandFlags.QueueCommand;
            if(movementGroup != null && movementGroup.IsQueueOriginatedCommand()) {
                movementGroup.UpdateCommandQueueStateForMembers();
            } else {
                if(currentCommand != null) {
                    currentCommand.flags |= CommandFlags.QueueOriginated;
                    // state.currentCommandFlags mirrors currentCommand.flags, so it is rewritten
                    // right after those flags change.
                    state.currentCommandFlags = currentCommand.flags;
                }

                cmd.flags |= CommandFlags.QueueOriginated;
            }

            // vipPriority is true only when the command may bypass the queue and either there is
            // no current command or the current one allows bypass. A queued order also runs at
            // once when the current command is Stop, because of the check below.
            vipPriority = cmd.CanBypassQueue() && (currentCommand == null || currentCommand.AllowsQueueBypass());
            // When a queued order arrives it is sent to the queue unless it may bypass the queue.
            // A queued order with no current command is not queued and runs at once.
            if(currentCommand != null && currentCommand.commandType != UnitCommandType.Stop && !vipPriority) {
                // The supply approach is issued when the order arrives, before it goes into the
                // queue. The method then returns Processed without touching the current command.
                IssueSupplyApproachCommandOnDemand(cmd);

                QueueCommand(cmd);

                return CommandResult.Processed;
            }
        }

        // A stance command the unit cannot take right now is rejected before the stance-change
        // handling below can make it current.
        if(cmd.IsStanceChanging() && !CanAcceptStance(cmd.commandType))
            return CommandResult.Fail;

        // While the unit is changing stance, any command that gets this far becomes current at
        // once through SetCurrentCommand and returns Processed. It skips the immediate-action
        // switch, the driver and the gunners.
        if(IsStanceChanging()) {
            if(cmd.IsStanceChanging()) {
                // This case is a new stance command while the current command is not a stance
                // command. The queue is emptied, OnClearCommandQueueEvent is raised, and the
                // current command is put back into the queue.
                if(!currentCommand.IsStanceChanging()) {
                    commandQueue.Clear();
                    AddEvent(new OnClearCommandQueueEvent());

                    // queue move command
                    QueueCommand(currentCommand);
                } else if(cmd.commandType == UnitCommandType.SetLay || cmd.commandType == UnitCommandType.SetStand) {
                    // When both the running and the new command are stance commands, a new SetLay
                    // or SetStand is rewritten to the opposite of the running one. For example,
                    // SetLay arriving while SetLay runs becomes SetStand, and SetStand arriving
                    // while SetStand runs becomes SetLay.
                    if(currentCommand.commandType == UnitCommandType.SetLay) {
                        cmd.commandType = UnitCommandType.SetStand;
                    } else if(currentCommand.commandType == UnitCommandType.SetStand) {
                        cmd.commandType = UnitCommandType.SetLay;
                    }
                }
            } else {
                // A non-stance command replaces the current one during a stance change. Queued
                // orders are dropped only when clearQueue is true.
                if(clearQueue) {
                    commandQueue.Clear();
                    AddEvent(new OnClearCommandQueueEvent());
                }
            }

            SetCurrentCommand(cmd);
            return CommandResult.Processed;
        }

        #region Group forced stand up
        // A forced infantry order first sets the base stance to Standing and runs a nested
        // SetStand if the unit is not standing. It then clears cmd.forceCommand before the command
        // continues.
        if(prototype.type == UnitType.Infantry && cmd.forceCommand) {
            // causes infantry to stand up
            state.baseStance = UnitState.Stance.Standing;
            if(state.stance != UnitState.Stance.Standing) {
                ExecuteCommand(new UnitCommand(UnitCommandType.SetStand));
            }
            cmd.forceCommand = false;
        }

        #endregion

        // Dug-hole auxiliary units forward every command except UnloadAllUnit to their first crew
        // unit. The crew count check keeps the index valid when the hole is empty.
        if(prototype.auxType == AuxiliaryType.DiggedHole && cmd.commandType != UnitCommandType.UnloadAllUnit && crewManager.units.Count > 0) {
            crewManager.units[0].ExecuteCommand(cmd);
            return CommandResult.Processed;
        }

        //========================================================================    
        // Mine
        if(IsWarship() && cmd.commandType == UnitCommandType.LayMine && state.resources.mine > 0) {
            // A mine is laid only when a MineKit gunner exists and is not reloading. One mine is
            // spent, the weapon's shot time starts, and laySeaMineTimer and laySeaMineCounter are
            // reset to 0 and 3.
            var gunner = GetGunner(GunnerType.MineKit);
            if(gunner != null && !gunner.state.isReloading) {
                state.resources.Shoot(AmmoType.Mine, 1f);
                gunner.serverWeapon.ShootTime();
                
                laySeaMineTimer = 0f;
                laySeaMineCounter = 3f;
            }
            
            // If it's a player accidiently pushed the mine button NOT doing anything
            return CommandResult.Processed | CommandResult.Success;
        }

        //========================================================================
        // special
        switch(cmd.commandType) {
            // Only targetable units lose their hp. The command reports success either way.
            case UnitCommandType.DebugKillUnit:
                if(IsTargetable())
                    state.hp = 0f;
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.Teleport:
                Teleport(cmd.targetPoint);
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.SetOffensive:
                state.behaviour = UnitState.Behaviour.Offensive;
                return CommandResult.Processed | CommandResult.Success;

            // Unlike SetOffensive, which only changes the flag, the defensive switch also cancels
            // the primary gunner's command and takes the damage system out of combat.
            case UnitCommandType.SetDefensive:
                state.behaviour = UnitState.Behaviour.Defensive;
                if(primaryGunner != null) {
                    primaryGunner.ResetCommand();
                }
                damageSystem.SetOutOfCombat();
                return CommandResult.Processed | CommandResult.Success;

            // Base stance and current stance are stored separately. A nested SetLay is issued only
            // when the current stance differs, so repeating SetBaseLay changes nothing further.
            case UnitCommandType.SetBaseLay:
                state.baseStance = UnitState.Stance.Lying;
                if(state.stance != UnitState.Stance.Lying) {
                    ExecuteCommand(new UnitCommand(UnitCommandType.SetLay));
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.SetBaseStand:
                state.baseStance = UnitState.Stance.Standing;
                if(state.stance != UnitState.Stance.Standing) {
                    ExecuteCommand(new UnitCommand(UnitCommandType.SetStand));
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.SetFortified:
                // Fortifying needs a ground vehicle with no master unit whose vehicle model has
                // the matching fortified model, and a player who owns the matching skill. When
                // both variants qualify, the bunker flag is set rather than the plain one. While
                // protectionHp is zero or below, nothing changes, yet success is still returned.
                if(IsGroundVehicle() && !HasMasterUnit()) {
                    var canBeFortified = ((serverModel as VehicleServerModel).hasFortifiedModel && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagCover, prototype.subtype));
                    var canBeFortifiedBunker = ((serverModel as VehicleServerModel).hasFortifiedBunkerModel && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagBunker, prototype.subtype));
                    if(canBeFortified || canBeFortifiedBunker) {
                        if(state.protectionHp > 0f) {
                            // The driver also receives the fortify command as a move request when
                            // one is present.
                            if(currentDriver != null)
                                currentDriver.RequestMove(cmd, this);
                            if(canBeFortifiedBunker) state.isFortifiedBunker = true;
                            else state.isFortified = true;
                        }
                    }
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.ClearFortified:
                // Both fortification flags are cleared together because SetFortified sets exactly
                // one of them.
                state.isFortified = false;
                state.isFortifiedBunker = false;
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.SetHiding:
                // if unit is brush and friendly vision req is granted for this unit allow setting it to hiding
                if(prototype.feedback.fortifiedModel != null && state.canBeSeenByTeams == UnitProximitySystem.TeamIdToFlag(MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(state.player).team)) {
                    if(currentDriver != null)
                        currentDriver.RequestMove(cmd, this);
                    state.isHiding = true;
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.OpenHatch:
                state.hatchOpened = true;
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.CloseHatch:
                state.hatchOpened = false;
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UseMedkit:
                // Example: with sufferLimit 20 and medkitExtraHP 30, hp becomes 0.2 + 0.3 = 0.5.
                // Hp is capped at 1, and the medkit is consumed only while the unit is suffering.
                if(state.isSuffering && state.resources.medkit) {
                    damageSystem.SetSuffering(false);
                    state.resources.medkit = false;
                    state.hp = Mathf.Min(DamageSystemPrototype.instance.sufferLimit * 0.01f + SkillSystemPrototype.instance.skillParams.medkitExtraHP * 0.01f, 1f);
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UseRepairkit:
                // The kit is consumed only when the gun, engine or track is damaged. The repair
                // itself is deferred by setting repairKitUsingCountdown to the skill's use
                // duration.
                if(state.gunDamaged || state.engineDamaged || state.trackDamaged) {
                    if(state.resources.repairkit) {
                        state.repairKitUsingCountdown = SkillSystemPrototype.instance.skillParams.repairKitUseDuration;
                        state.resources.repairkit = false;
                    }
                }

                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UnloadAllUnit:
                // Infantry have no crew to unload, so for them this is a successful no-op.
                if(!IsInfantry()) {
                    crewManager.UnloadAllUnit(cmd.targetPoint);
                }
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UnloadToPoint:
                ExecuteUnloadToPoint(cmd.targetPoint);
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UnloadPassengers:
                if(!IsInfantry()) {
                    crewManager.UnloadPassengers(cmd.targetPoint);
                }
                // Carriers also release every stored cargo unit at the same point, in addition to
                // unloading passengers.
                if(IsCarrier()) {
                    cargoManager.UnStoreAllUnits(cmd.targetPoint);
                }
                    
                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UnloadUnit:
                if(!IsInfantry() && !IsWatercraft()) {
                    crewManager.UnloadUnit(cmd.targetUnit);
                }

                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.RequestTow:
            case UnitCommandType.RequestRescueTow:
                // A tow request continues into the default branch only if some towing pairing
                // works in either direction, plain or rescue. Otherwise it is dropped but still
                // reported as success.
                if(CheckTowingPotential(this, cmd.targetUnit) && CheckTowing(this, cmd.targetUnit) ||
                    CheckTowingPotential(cmd.targetUnit, this) && CheckTowing(cmd.targetUnit, this) ||
                    CheckRescueTowing(cmd.targetUnit, this) || CheckRescueTowing(this, cmd.targetUnit))
                    goto default;

                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.UnTow:
            case UnitCommandType.RescueUnTow:
                // Untowing is processed only while this unit is linked as either slave or master.
                // For an unlinked unit it is a successful no-op.
                if(HasSlaveUnit() || HasMasterUnit())
                    goto default;

                return CommandResult.Processed | CommandResult.Success;

            case UnitCommandType.Tow:
            case UnitCommandType.RescueTow:
                // Starting a tow clears fortification before normal processing.
                state.isFortified = false;
                state.isFortifiedBunker = false;
                goto default;

            case UnitCommandType.ReturnToParentRepairUnit: {
                    // Returning to the parent repair unit reuses all of Stop's cleanup and then
                    // follows Stop into the default branch.
                    goto case UnitCommandType.Stop;
                }
            case UnitCommandType.DetonateTNT:
                // Only TNT and satchel charge units can detonate. Any other unit type gets Fail.
                if(prototype.type == UnitType.TNT || prototype.type == UnitType.SatchelCharge) {
                    damageSystem.DetonateBombCharge(prototype.type);
                    return CommandResult.Processed | CommandResult.Success;
                }

                return CommandResult.Fail;

            case UnitCommandType.UseSmokeGrenade:
                // The first smoke launcher that still has ammo is activated. If there is none, the
                // result is Processed without Success.
                for(int i = 0, cnt = gunners.Length; i < cnt; ++i) {
                    if(gunners[i].weaponInfo.gunnerType == GunnerType.SmokeGrenadeLauncher && gunners[i].serverWeapon.GetAmmoCount() > 0) {
                        ((ServerSmokeGrenadeLauncher)gunners[i].serverWeapon).Activate();
                        return CommandResult.Processed | CommandResult.Success;
                    }
                }

                return CommandResult.Processed;
            case UnitCommandType.AttackUnitWithRAM:
            {
                // Without the RAM skill the order is accepted as success but does nothing. With
                // the skill, the inner switch has no case for it, so it reaches the driver through
                // the inner default.
                var hasRAM = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.RAM, prototype.subtype);
                if(!hasRAM)
                {
                    return CommandResult.Processed | CommandResult.Success;
                }

                goto default;
            }
            case UnitCommandType.AttackUnitWithBanzaiCharge:
                goto default;
            case UnitCommandType.BuyUnit:
                // Purchase commands apply only to factory units. intParam is cast to the player
                // id, and intParam2 is passed as the item argument.
                if(prototype.factoryType != FactoryType.None) {
                    PrepareItemToBuy((PlayerId)cmd.intParam, cmd.intParam2);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.ConfirmBuying:
                if(prototype.factoryType != FactoryType.None) {
                    ConfirmBuying((PlayerId)cmd.intParam);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.CancelBuying:
                if(prototype.factoryType != FactoryType.None) {
                    CancelBuying((PlayerId)cmd.intParam);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.RemoveBoughtUnit:
                if(prototype.factoryType != FactoryType.None) {
                    RemoveItemFromBuying((PlayerId)cmd.intParam, cmd.intParam2);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.AttackMoveWithBanzaiCharge:
                goto default;
            case UnitCommandType.UseEmergencySupplies:
            {
                // Each resource the prototype uses rises by the skill percentage, capped at 1.
                // Example: ammoAP 0.8 with emergencySuppliesAmmo 30 gives min(0.8 + 0.3, 1) = 1.
                // The supplies are used up only if they were available.
                if(state.resources.emergencySupplies)
                {
                    if(prototype.ammoAP > 0)
                    {
                        state.resources.ammoAP = Mathf.Min(state.resources.ammoAP + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    }

                    if(prototype.ammoHE > 0)
                    {
                        state.resources.ammoHE = Mathf.Min(state.resources.ammoHE + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    }

                    if(prototype.ammoBullet > 0)
                    {
                        state.resources.ammoBullet = Mathf.Min(state.resources.ammoBullet + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    }

                    if(prototype.fuel > 0)
                    {
                        state.resources.fuel = Mathf.Min(state.resources.fuel + SkillSystemPrototype.instance.skillParams.emergencySuppliesFuel * 0.01f, 1f);
                    }

                    state.resources.emergencySupplies = false;
                }

                return CommandResult.Processed | CommandResult.Success;
            }
            //========================================================================
            case UnitCommandType.Stop: {
                    // Stop cleanup runs here; the gunner and driver parts follow in the Stop case
                    // of the inner switch.
                    if(HasFiringManualFlak()) {
                        ResetManualFlak();
                    }

                    // A running engineering command releases the slot it held on its target. The
                    // index is then reset to -1 so no slot stays reserved.
                    if(currentCommand != null && currentCommand.IsEngineeringCommand() && currentCommand.targetUnit != null) {
                        currentCommand.targetUnit.usedEngineerSlots[currentEngineerSlotIdx] = null;
                    }
                    currentEngineerSlotIdx = -1;

                    // Only a non-internal stop during a tow request is passed on to the tow
                    // target, which receives InternalStopCommand.
                    bool isTowing = currentCommand != null && currentCommand.commandType == UnitCommandType.RequestTow
                        && currentCommand.targetUnit != null && (cmd.flags & CommandFlags.Internal)==0;

                    bool isRescueTowing = currentCommand != null && currentCommand.commandType == UnitCommandType.RequestRescueTow
                        && currentCommand.targetUnit != null && (cmd.flags & CommandFlags.Internal) == 0;

                    if(isTowing || isRescueTowing)
                        currentCommand.targetUnit.InternalStopCommand();

                    // The type check matters because ReturnToParentRepairUnit also reaches this
                    // code. Only a player-issued Stop starts tempDisableGunnersTimer.
                    if((cmd.commandType == UnitCommandType.Stop) && Utils.HasFlag(cmd.flags, CommandFlags.PlayerCommand)) {
                        tempDisableGunnersTimer = DamageSystemPrototype.instance.tempDisableGunnersTime;
                    }

                    // Satchel charges keep their busy state when stopped.
                    if(prototype.type != UnitType.SatchelCharge)
                        SetToNonBusy();

                    goto default;
                }

            default: {
                    // BanzaiCharge
                    if(cmd.commandType == UnitCommandType.AttackUnitWithBanzaiCharge || cmd.commandType == UnitCommandType.AttackMoveWithBanzaiCharge) {
                        // A banzai command without a BanzaiCharge gunner, or whose gunner has a
                        // pending nextShotTime, is accepted as success with no effect.
                        var banzai = GetGunner(GunnerType.BanzaiCharge);
                        if(banzai == null || banzai.state.nextShotTime != 0f) {
                            return CommandResult.Processed | CommandResult.Success;
                        }
                    }

                    bool executeCommand = false;
                    // PreProcessDefaultCommand may handle a Default command completely. Otherwise
                    // its type is replaced by GetDefaultCommand for the target, and it is treated
                    // as forced for gunner selection.
                    if(cmd.commandType == UnitCommandType.Default) {
                        var result = PreProcessDefaultCommand(cmd, Utils.HasFlag(cmd.flags, CommandFlags.QueueCommand));
                        if(result == CommandResult.Processed) {
                            return CommandResult.Processed;
                        }
                        cmd.commandType = GetDefaultCommand(cmd.targetUnit);
                        forceCommand = true;
                    }

                    if(cmd.IsMovementType() && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.MoveCommand) && Utils.HasFlag(cmd.flags, CommandFlags.PlayerCommand))
                        MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.MoveCommand, this);

                    // Warships treat an attack as setting a focus target plus a voice report, and
                    // return before touching the driver or gunners.
                    if(IsWarship()) {
                        if(cmd.commandType == UnitCommandType.AttackUnit || cmd.commandType == UnitCommandType.Default) {
                            focusTarget = cmd.targetUnit;
                            AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission, false));
                            return CommandResult.Processed;
                        }
                    }

                    // A Default that is still Default after resolution has nothing to run and
                    // fails. Warships are checked before this point, so for them it is still
                    // accepted.
                    if(cmd.commandType == UnitCommandType.Default) {
                        return CommandResult.Fail;
                    }

					// Resupplying an infantry target becomes an AmmoSelfSupply order that the
					// target executes itself, built with this unit as its unit argument.
					if(cmd.commandType == UnitCommandType.AmmoResupply && cmd.targetUnit!=null && cmd.targetUnit.IsInfantry()) {
						cmd.targetUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AmmoSelfSupply, this));
						return CommandResult.Processed;
					}

                    //========================================================================    
                    // Aircaft
                    if(IsAirborneAircraft() && (cmd.flags & CommandFlags.Internal) == 0) {
                        // Airborne aircraft accept only internal commands. Any other command is
                        // reported Processed without being run.
                        return CommandResult.Processed;
                    }

                    // A building attack skips the inner switch and goes straight to SetupCommand
                    // with executeCommand false.
                    if(IsBuilding()) {
                        if(cmd.IsAttacking() || cmd.IsAttackingPoint()) {
                            cmd.forceCommand = !forceCommand;
                            SetupCommand(cmd, false, clearQueue);
                            return CommandResult.Processed;
                        }
                    }
                    #region command processing
                    // driverState stays None unless a branch stores a RequestMove result. A
                    // Completed result triggers CompleteCommand after setup.
                    DriverBase.MoveRequestResult driverState = DriverBase.MoveRequestResult.None;
                    switch(cmd.commandType) {
                        #region GunnerCommandProcessing
                        // Gunner command 
                        case UnitCommandType.AttackUnit:
                        case UnitCommandType.AttackUnitWithGrenade:
                        case UnitCommandType.AttackUnitWithPanzersfaust:
                        case UnitCommandType.AttackUnitWithSatchelCharge:
                        case UnitCommandType.AttackUnitWithBanzaiCharge:
                        case UnitCommandType.AttackUnitWithGrenadeAT:
                        case UnitCommandType.Heal:
                        case UnitCommandType.Repair:
                        case UnitCommandType.DeployBridge:
                        case UnitCommandType.ExecuteRepair:
                        case UnitCommandType.AmmoResupply:
                        case UnitCommandType.ExecuteAmmoResupply:
                        case UnitCommandType.AmmoSelfSupply:
                        case UnitCommandType.FuelResupply:
                        case UnitCommandType.ExecuteFuelResupply:
                        case UnitCommandType.TransferSupply:
                        case UnitCommandType.Demolish:
                        case UnitCommandType.DisarmMine: {
                                // Gunner commands choose a weapon that suits the target. If none
                                // fits, they fall back to attacking the target's crew, and that
                                // fallback is marked with the TargetCrew flag.
                                Gunner gunner = null;
                                bool switchPrimGunner = true;

                                if (cmd.commandType == UnitCommandType.Repair || cmd.commandType == UnitCommandType.DeployBridge)
                                {
                                    // Repairing or deploying onto a bridge redirects the command
                                    // to the bridge part chosen for this unit's position. If no
                                    // part is returned, the command fails.
                                    if (cmd.targetUnit != null && cmd.targetUnit.IsBridge())
                                    {
                                        cmd.targetUnit = cmd.targetUnit.GetBridgeRepairTarget(ServerPosition);

                                        if (cmd.targetUnit == null)
                                            return CommandResult.Fail;
                                    }
                                }

                                if(cmd.targetUnit != null) {
                                    gunner = GetSuitableGunnerAgainstTarget(cmd.targetUnit, cmd, forceCommand);
                                }

                                if(gunner == null) {
                                    gunner = CheckTargetCrewForAttack(cmd, forceCommand);
                                    if(gunner != null)
                                        cmd.flags |= CommandFlags.TargetCrew;
                                }

                                // For adaptive commands, the chosen gunner becomes primary, and
                                // the old primary's command is reset unless it is an ammo or fuel
                                // supply manager. Other commands only require that some gunner was
                                // found.
                                if(IsAdaptiveGunnerCommand(cmd.commandType)) {
                                    if(gunner != null) {
                                        if(primaryGunner != null && primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager && primaryGunner.weaponInfo.gunnerType != GunnerType.FuelSupplyManager) {
                                            primaryGunner.ResetCommand();
                                        }
                                        switchPrimGunner = SwitchPrimaryGunner(gunner);
                                    } else {
										return CommandResult.Fail;
                                    }
                                } else {
                                    if(gunner == null) {
										return CommandResult.Fail;
                                    }
                                }

                                // The command is handed to the primary gunner only when the switch
                                // succeeded, but executeCommand is set whenever a primary gunner
                                // exists.
                                if(primaryGunner != null) {
                                    if(switchPrimGunner) {
                                        primaryGunner.SetCommand(cmd);
                                    }
                                    executeCommand = true;
                                }

                                // Repair and bridge targets record this unit as their
                                // repairManager. All other gunner commands get the supply approach
                                // instead.
                                if((cmd.commandType == UnitCommandType.Repair || cmd.commandType == UnitCommandType.DeployBridge) && cmd.targetUnit != null) {
                                    cmd.targetUnit.repairManager = this;
                                } else {
                                    IssueSupplyApproachCommandOnDemand(cmd);
                                }
                            }
                            break;

                        case UnitCommandType.MedicineHeal:
                        case UnitCommandType.ExecuteMedicineHeal: {
                                Gunner gunner = null;
                                if(cmd.targetUnit != null) {
                                    gunner = GetSuitableGunnerAgainstTarget(cmd.targetUnit, cmd, forceCommand);
                                }

                                // The medic gunner's old command is reset before the new one, and
                                // only when it became primary. executeCommand is set even if the
                                // switch failed.
                                if(gunner != null) {
                                    if(SwitchPrimaryGunner(gunner)) {
                                        gunner.ResetCommand();
                                        gunner.SetCommand(cmd);
                                    }
                                }  else {
									return CommandResult.Fail;
                                }

                                executeCommand = true;
                            }
                            break;

                        case UnitCommandType.AttackGround:
                        case UnitCommandType.AttackGroundWithGrenade:
                        case UnitCommandType.AttackGroundWithPanzerfaust:
                        case UnitCommandType.AttackGroundWithGrenadeAT:
                        case UnitCommandType.AttackGroundWithSatchelCharge:
                        case UnitCommandType.AttackGroundWithSmokeGrenade:
                        case UnitCommandType.DeployHeavyGun:
                        case UnitCommandType.AimAtGround:
                        case UnitCommandType.LayTNT:
                        case UnitCommandType.LayMine: {
                                // Infantry search all gunners for the first one that suits the
                                // command and can attack ground, and make it primary. Vehicles
                                // must already have a primary gunner that qualifies.
                                if(GetUnitType() == UnitType.Infantry) {
                                    Gunner suitableGunner = null;

                                    for(int i = 0, cnt = gunners.Length; i < cnt; ++i) {
                                        if(gunners[i].IsSuitableForCommandType(cmd.commandType)) {

                                            if(gunners[i].CanAttackGround()) {
                                                suitableGunner = gunners[i];
                                                break;
                                            }
                                        }
                                    }

                                    if(suitableGunner != null) {
                                        if(primaryGunner != null) {
                                            primaryGunner.ResetCommand();
                                        }
                                        SwitchPrimaryGunner(suitableGunner);
                                    } else {
										return CommandResult.Fail;
                                    }

                                    // Deploying a heavy gun marks the infantry unit busy.
                                    if(cmd.commandType == UnitCommandType.DeployHeavyGun) {
                                        state.isBusy = true;
                                    }
                                } else {
                                    if(primaryGunner == null || !primaryGunner.CanAttackGround() || !primaryGunner.IsSuitableForCommandType(cmd.commandType)) {
                                        return CommandResult.Fail;
                                    }
                                }

                                if(primaryGunner != null) {
                                    // If the primary gunner refuses the command, the whole command
                                    // fails before SetupCommand is reached.
                                    if(!primaryGunner.SetCommand(cmd)) {
                                        return CommandResult.Fail;
                                    }
                                    executeCommand = true;
                                }
                            }
                            break;

                        case UnitCommandType.UndeployHeavyGun: {

                                // A repeated UndeployHeavyGun does nothing new. The first one
                                // starts the undeploy through the first crew unit's deployer
                                // weapon, and executeCommand stays false.
                                if(currentCommand.commandType != UnitCommandType.UndeployHeavyGun) {
                                    if(Prototype.heavyGunType == HeavyGunType.None) {
										return CommandResult.Fail;
                                    }


                                    if(crewManager != null && crewManager.units.Count > 0) {
                                        var deployerWeapon = crewManager.units.First().TryGetDeployerWeapon();
                                        if(deployerWeapon != null) {
                                            var deployer = deployerWeapon;
                                            deployer.SetupUndeploy();
                                        }
                                    }
                                }
                            }
                            break;
                        #endregion

                        case UnitCommandType.AttackMoveWithBanzaiCharge: {
                                // A banzai move makes the banzai gunner primary, clears every
                                // gunner command, and sends the move to the driver. SuppressVoice
                                // is forwarded to the driver.
                                var banzaiGunner = GetGunner(GunnerType.BanzaiCharge);
                                if(banzaiGunner != null) {
                                    primaryGunner.ResetCommand();
                                    SwitchPrimaryGunner(banzaiGunner);
                                    ResetAllGunnerCommands();
                                    currentDriver.RequestMove(cmd, this, Utils.HasFlag(cmd.flags, CommandFlags.SuppressVoice));
                                    executeCommand = IsFreeDriverCommand(cmd.commandType);
                                } else {
                                    return CommandResult.Fail;
                                }
                            }
                            break;

                        case UnitCommandType.DigIn: {
                                if(HasOwner())  // no digging while we're attached to another unit
                                    return CommandResult.Fail;

                                var suitableGunner = GetGunner(GunnerType.Shovel);
                                // FinalizeDelegate is attached before the checks, so the
                                // deployable block is removed from GameLogic's handler when the
                                // command finishes. The block itself is registered only on the
                                // success path, with the foxhole prototype's size.
                                cmd.FinalizeDelegate = delegate (ServerUnit unit, UnitCommand command) { MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.Remove(this); };
                                if(suitableGunner != null && CanDig(cmd.targetPoint)) {
                                    MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.AddDeployableUnitBlockInfo(this, cmd.targetPoint, DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize);
                                    MetaGameSingleton<InGameUI>.instance.commandGhostHandler.AddCommandGhost(state, UnitCommandType.DigIn);
                                    primaryGunner.ResetCommand();
                                    SwitchPrimaryGunner(suitableGunner);
                                    ResetAllGunnerCommands();
                                    if(IsPrimaryGunnerOfType(GunnerType.Shovel))
                                        primaryGunner.SetCommand(cmd);

                                    executeCommand = true;
                                } else {
									return CommandResult.Fail;
                                }
                            }
                            break;

                        case UnitCommandType.DeployBomber:
                        case UnitCommandType.DeployTorpedoBomber:
                        case UnitCommandType.DeployFighter: {
                                // Naval deployment needs a suitable primary gunner that is not
                                // busy and the matching naval ammo. On success it returns
                                // Processed without calling SetupCommand.
                                if(primaryGunner == null || !primaryGunner.IsSuitableForCommandType(cmd.commandType) || IsPrimaryWeaponBusy() || !HasProperNavalAmmo(cmd.commandType)) {
                                    return CommandResult.Fail;
                                }

                                if(primaryGunner != null) {
                                    // Bombers always take the target point as their offset, while
                                    // fighters do so only when they also have a target unit.
                                    if(cmd.commandType == UnitCommandType.DeployBomber) {
                                        cmd.offset = cmd.targetPoint;
                                    } else if(cmd.commandType == UnitCommandType.DeployFighter && cmd.targetUnit != null) {
                                        cmd.offset = cmd.targetPoint;
                                    }

                                    if(!primaryGunner.SetCommand(cmd)) {
										return CommandResult.Fail;
									}
                                    SetBusyByWarshipWeapon(UnitState.WarshipWeaponType.NavalDeployer);
                                    return CommandResult.Processed;
                                }
                            }
                            break;

                        case UnitCommandType.LaunchTorpedoes:
                        case UnitCommandType.StartFlakBarrage:
                        case UnitCommandType.AimTorpedoes:
                        case UnitCommandType.AimFlak: {
                                // Module units give a duplicate of the command to the first
                                // suitable gunner, and a flak barrage duplicate also gets
                                // EnableAutoTarget. Other units mark themselves busy, fire through
                                // moduleManager, spend one torpedo for a launch, and return early.
                                if(IsModule()) {
                                    for(int i = 0, cnt = gunners.Length; i < cnt; ++i) {
                                        if(gunners[i].IsSuitableForCommandType(cmd.commandType)) {
                                            var subcmd = UnitCommand.Duplicate(cmd);
                                            if(cmd.commandType == UnitCommandType.StartFlakBarrage)
                                                subcmd.flags2 |= CommandFlags2.EnableAutoTarget;
                                            gunners[i].SetCommand(subcmd);
                                            break;
                                        }
                                    }
                                } else {
                                    if(cmd.commandType == UnitCommandType.LaunchTorpedoes || cmd.commandType == UnitCommandType.StartFlakBarrage) {
                                        var weaponType = UnitState.WarshipWeaponType.None;
                                        if(cmd.commandType == UnitCommandType.LaunchTorpedoes) {
                                            weaponType = UnitState.WarshipWeaponType.Torpedo;
                                        } else if(cmd.commandType == UnitCommandType.StartFlakBarrage) {
                                            weaponType = UnitState.WarshipWeaponType.Flak;
                                        }
                                        SetBusyByWarshipWeapon(weaponType);
                                    }
                                    
                                    if(moduleManager != null) {
                                        moduleManager.ShootModules(cmd);

                                        if(cmd.commandType == UnitCommandType.LaunchTorpedoes) {
                                            state.resources.Shoot(AmmoType.Torpedo, 1f);
                                        }
                                    }
                                    return CommandResult.Processed;
                                }  
                            }
                            break;

                        case UnitCommandType.DeployCargo: {
                                // Trains unload all cargo directly, while other units pass the
                                // command to the primary gunner. Either way SetupCommand is called
                                // with executeCommand false.
                                if(IsTrain()) {
                                    UnloadAllCargo();
                                } else if(primaryGunner != null) {
                                    primaryGunner.SetCommand(cmd);
                                }
                                executeCommand = false;
                            }
                            break;

                        case UnitCommandType.EraseSelf: {
                                // EraseSelf does no gunner or driver work and is only recorded
                                // through SetupCommand.
                                executeCommand = false;
                            }
                            break;

                        case UnitCommandType.Stop: {
                                if(currentDriver != null) {
                                    // Stop reaches the driver first. Gunner resets are told
                                    // whether the stop is internal, and non-internal stops also
                                    // reset the gunners of every active crew unit.
                                    driverState = currentDriver.RequestMove(cmd, this);
                                }

                                bool internalCommand = (cmd.flags & CommandFlags.Internal) != 0;
                                ResetAllGunnerCommands(internalCommand);

                                // A special primary gunner keeps the stop executing. Otherwise
                                // IsFreeDriverCommand decides, based on the command type.
                                if(primaryGunner != null && primaryGunner.IsSpecialGunner()) {
                                    executeCommand = true;
                                } else {
                                    executeCommand = IsFreeDriverCommand(cmd.commandType);
                                }

                                if(!Utils.HasFlag(cmd.flags, CommandFlags.Internal)) {
                                    for(int i = 0, cnt = crewManager.units.Count; i < cnt; ++i) {
                                        var crewUnit = crewManager.units[i];
                                        if(crewUnit != null && crewUnit.isActive) {
                                            crewUnit.ResetAllGunnerCommands(internalCommand);
                                        }
                                    }
                                }
                            }
                            break;

                        case UnitCommandType.TurnToDir: {
                                // Turning becomes a move to the unit's own position with a heading
                                // that points from the unit toward targetPoint. Without a driver,
                                // both commands become Stop.
                                var turnCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                                turnCommand.direction = Angle.FromDir((Vec2)(cmd.targetPoint - ServerPosition)).degrees;
                                turnCommand.targetPoint = ServerPosition;
                                if(currentDriver != null) {
                                    driverState = currentDriver.RequestMove(turnCommand, this);
                                } else {
                                    cmd.commandType = UnitCommandType.Stop;
                                    turnCommand.commandType = UnitCommandType.Stop;
                                }
                                executeCommand = IsFreeDriverCommand(turnCommand.commandType);
                            }
                            break;

                        default: {
                                // Every other command is treated as movement: gunner commands are
                                // cleared and the driver gets the move. Without a driver, the
                                // command is rewritten to Stop.
                                ResetAllGunnerCommands();
                                if(currentDriver != null) {
                                    driverState = currentDriver.RequestMove(cmd, this, Utils.HasFlag(cmd.flags, CommandFlags.SuppressVoice));
                                } else {
                                    cmd.commandType = UnitCommandType.Stop;
                                }
                                executeCommand = IsFreeDriverCommand(cmd.commandType);
                            }
                            break;
                    }
                    #endregion
                    // SetupCommand records the final, possibly rewritten command and receives
                    // executeCommand and clearQueue as set above.
                    SetupCommand(cmd, executeCommand, clearQueue);
                    // this is because pathfinder called SetArrived reset after path is found however this unit already queued new xommand that is immediately switched back to stop
                    if(driverState == DriverBase.MoveRequestResult.Completed)
                        CompleteCommand();

                    return CommandResult.Processed;
                }
        }
    }
}
