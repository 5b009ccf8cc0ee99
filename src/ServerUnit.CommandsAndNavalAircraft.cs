/*
 * Runs a server unit's command lifecycle and its aircraft missions. Commands enter through
 * SetupCommand, and the ExecuteCommand and QueueCommand calls used here. Non-interrupting commands
 * become the current command and are mirrored into the unit state. Interruptions sit in their own
 * slot until CompleteCommand ends them. CompleteCommand then pulls the next live entry from the
 * queue, re-runs the suspended command, or falls back to an internal Stop. Airstrike and carrier
 * methods build chains of movement and attack commands from the unit's heading and prototype
 * ranges: the first leg is executed and the rest are queued. Listener delegates report progress,
 * and they set the return-to-carrier and patrol-busy state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;
using Map;
using UnityEngine.Playables;

public partial class ServerUnit
{
    /// <summary>
    /// Starts the busy timer for a warship weapon as burst count times burst interval. For example,
    /// 4 bursts 0.5 apart give a total busy time of 2. NavalDeployer uses the unit's own primary
    /// gunner, and the module loop never overrides it because neither module condition can match
    /// that type.
    /// </summary>
    private void SetBusyByWarshipWeapon(UnitState.WarshipWeaponType type)
    {
        if (type == UnitState.WarshipWeaponType.NavalDeployer)
        {
            state.totalBusyTime = primaryGunner.weaponInfo.burstCount * primaryGunner.weaponInfo.burstInterval;
        }

        foreach (var module in moduleManager.modules)
        {
            if (module == null || module.primaryGunner == null)
                continue;

            // && binds tighter than ||, so this reads as (Torpedo and torpedo ammo) or (Flak and
            // manual flak). projectiles[0] is only read when the type is Torpedo. The first
            // matching module sets the time and ends the search.
            if (type == UnitState.WarshipWeaponType.Torpedo &&
                module.primaryGunner.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo ||
                type == UnitState.WarshipWeaponType.Flak &&
                module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak)
            {
                state.totalBusyTime = module.primaryGunner.weaponInfo.burstCount *
                                      module.primaryGunner.weaponInfo.burstInterval;
                break;
            }
        }

        // The timer restarts even when no module matched, in which case totalBusyTime keeps
        // whatever value it held before.
        state.busyProgress = 0f;
        state.isBusy = true;
        state.lastWarshipWeapon = type;
        state.warshipWeaponState = UnitState.WarshipWeaponState.Shooting;
    }

    internal ServerDeployableUnitDeployer TryGetDeployerWeapon()
    {
        // FirstOrDefault yields null when no heavy-gun gunner carries this deployer type, and the
        // as-cast passes that null through. Callers must therefore check the result.
        return gunners
            .Where(g => g.serverWeapon is ServerDeployableUnitDeployer && g.weaponInfo.gunnerType == GunnerType.HeavyGun)
            .Select(g => g.serverWeapon)
            .FirstOrDefault() as ServerDeployableUnitDeployer;
    }

    internal ServerHeavyGunDeployer TryGetHeavyGunDeployerWeapon()
    {
        return gunners
            .Where(g => g.serverWeapon is ServerHeavyGunDeployer && g.weaponInfo.gunnerType == GunnerType.HeavyGun)
            .Select(g => g.serverWeapon)
            .FirstOrDefault() as ServerHeavyGunDeployer;
    }

    /// <summary>
    /// True as soon as any module's primary gunner is a manual flak weapon that is currently
    /// firing. Null modules and modules without a gunner are skipped.
    /// </summary>
    private bool HasFiringManualFlak()
    {
        foreach (var module in moduleManager.modules)
        {
            if (module != null && module.primaryGunner != null &&
                module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak &&
                module.primaryGunner.state.isFiring)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps each aircraft deploy command to the carrier stock it consumes. Any other command type
    /// throws, so only call this with the three deploy commands.
    /// </summary>
    internal bool HasProperNavalAmmo(UnitCommandType commandType)
    {
        switch (commandType)
        {
            case UnitCommandType.DeployFighter:
                return state.resources.navalFighter > 0;
            case UnitCommandType.DeployBomber:
                return state.resources.navalBomber > 0;
            case UnitCommandType.DeployTorpedoBomber:
                return state.resources.navalTorpedoBomber > 0;
            default:
                throw new Exception("Command type is not sufficient");
        }
    }

    /// <summary>
    /// Handles a default order on an own supply unit by making that supplier run its own default
    /// resupply command, with this unit passed to the command constructor. The redirect is skipped
    /// when the supplier needs critical repair and this unit can repair it, so the repair path can
    /// take over. Every other case returns Fail, leaving the caller to handle the order normally.
    /// </summary>
    internal CommandResult PreProcessDefaultCommand(UnitCommand cmd, bool queued)
    {
        if (cmd.targetUnit != null)
        {
            if (cmd.targetUnit.HasGunner(GunnerType.AmmoSupplyManager) ||
                cmd.targetUnit.HasGunner(GunnerType.FuelSupplyManager))
            {
                if (cmd.targetUnit.GetUnitAlignment(state.player) == Unit.UnitAlignment.Own)
                {
                    if (!(cmd.targetUnit.NeedCriticalRepair() && HasGunner(GunnerType.RepairManager)))
                    {
                        var rcmd = cmd.targetUnit.GetDefaultCommand(this);

                        if (rcmd == UnitCommandType.AmmoResupply || rcmd == UnitCommandType.FuelResupply)
                        {
                            UnitCommand command = new UnitCommand(rcmd, this);
                            // A queued order takes no flags for infantry; other units get both
                            // enqueue flags set on the supplier's command.
                            if (queued)
                            {
                                command.flags = (IsInfantry()
                                    ? CommandFlags.None 
                                    : CommandFlags.EnqueueToFront | CommandFlags.EnqueueToBack);
                            }

                            cmd.targetUnit.ExecuteCommand(command, true);
                            return CommandResult.Processed;
                        }
                    }
                }
            }
        }

        return CommandResult.Fail;
    }

    /// <summary>
    /// Adaptive commands pick the first gunner that suits the command type and can handle the
    /// target. Other commands only consider the primary gunner. Returns null when nothing
    /// qualifies.
    /// </summary>
    private Gunner GetSuitableGunnerAgainstTarget(ServerUnit target, UnitCommand cmd, bool checkFaction)
    {
        if (IsAdaptiveGunnerCommand(cmd.commandType))
        {
            Gunner retGunner = null;

            for (int i = 0, count = gunners.Length; i < count; i++)
            {
                if (!gunners[i].IsSuitableForCommandType(cmd.commandType))
                    continue;

                // MedicineHeal leaves the scan at the first suitable gunner and hands the choice
                // to the nurse-distance selection instead of the per-gunner target check.
                if (cmd.commandType == UnitCommandType.MedicineHeal)
                    return GetMostSuitableMedicalTruckGunner(target);

                if (gunners[i].CanHandleTarget(target, cmd, checkFaction, true))
                {
                    retGunner = gunners[i];
                    break;
                }
            }

            return retGunner;
        }

        if (primaryGunner == null || !primaryGunner.IsSuitableForCommandType(cmd.commandType))
            return null;

        if (primaryGunner == null || !primaryGunner.CanHandleTarget(target, cmd, checkFaction, true))
            return null;

        return primaryGunner;
    }

    /// <summary>
    /// Picks a medical gunner in three tiers. First comes any enabled gunner that has no nurse out.
    /// Next comes the gunner whose nurse is serving a target that is no longer suffering, nearest
    /// to the new target. Last comes the nearest nurse overall. Returns null when no medical gunner
    /// is enabled.
    /// </summary>
    private Gunner GetMostSuitableMedicalTruckGunner(ServerUnit target)
    {
        // These queries are lazy, so each Count and First call evaluates them again against the
        // current gunner state.
        var enabledGunners = gunners.Where(g => g.weaponInfo.gunnerType == GunnerType.MedicineHealManager && g.Enabled);

        var noGunner = enabledGunners.Where(g => g.ownedNurseUnit == null);
        if (noGunner.Count() > 0)
            return noGunner.First();

        var availableGunners = enabledGunners.Where(g =>
            g.ownedNurseUnit != null &&
            g.CurrentCommand != null &&
            g.CurrentCommand.TargetUnit != null &&
            !g.CurrentCommand.TargetUnit.state.isSuffering);

        if (availableGunners.Count() > 0)
        {
            float shortestDistance = float.MaxValue;
            Gunner foundGunner = null;
            foreach (var g in availableGunners)
            {
                // Squared distances keep the ordering and avoid a square root. Nurses 3 and 5 away
                // compare as 9 and 25, so the first nurse wins.
                var newDistance = Vector3.SqrMagnitude(target.ServerPosition - g.ownedNurseUnit.ServerPosition);
                if (newDistance < shortestDistance)
                {
                    shortestDistance = newDistance;
                    foundGunner = g;
                }
            }

            return foundGunner;
        }

        // Reached only when every enabled gunner already owns a nurse, so ownedNurseUnit is
        // non-null for each item being ordered.
        return enabledGunners
            .OrderBy(g => Vector3.SqrMagnitude(target.ServerPosition - g.ownedNurseUnit.ServerPosition))
            .FirstOrDefault();
    }

    // check target units and return first enabled and fully-functional gunner that can handle it -- mainly used in regroup command
    private Gunner CheckTargetCrewForAttack(UnitCommand cmd, bool checkFaction)
    {
        // Crew members that are null, inactive or dead are skipped, and the first remaining member
        // with a matching gunner decides the result.
        if (cmd.targetUnit == null)
            return null;

        for (int i = 0, len = cmd.targetUnit.crewManager.units.Count; i < len; i++)
        {
            var uc = cmd.targetUnit.crewManager.units[i];

            if (uc == null || !uc.isActive || !uc.IsAlive())
                continue;

            var gunner = GetSuitableGunnerAgainstTarget(uc, cmd, checkFaction);
            if (gunner != null)
                return gunner;
        }

        return null;
    }

    /// <summary>
    /// Installs a command. clearQueue drops all pending commands first and announces that. An
    /// interruption only fills the interruption slot and leaves the current command and the
    /// mirrored state untouched.
    /// </summary>
    private void SetupCommand(UnitCommand cmd, bool freeDriver, bool clearQueue)
    {
        if (clearQueue)
        {
            commandQueue.Clear();
            AddEvent(new OnClearCommandQueueEvent());
        }

        if (cmd.IsInterruption())
        {
            interruption = cmd;
        }
        else
        {
            SetCurrentCommand(cmd);

            // Only player-level commands are remembered for resumption after a breakdown. Internal
            // commands such as the fallback Stop never overwrite the stored one.
            if ((cmd.flags & CommandFlags.Internal) == CommandFlags.None)
            {
                // save command before fired
                // _before_breakdown_fire
                storedCommandBeforeBreakdown = cmd;
            }

            // 커맨드 타입
            state.currentCommandType = cmd.commandType;

            // 각종 커맨드 정보
            state.isCurrentCommandAPCRAttack = cmd.IsAPCRAttack();
            state.isCurrentCommandImprovedHEAttack = cmd.IsImprovedHEAttack();
            state.isCurrentCommandImprovedFirePower2Attack = cmd.IsImprovedFirePower2Attack();
            state.isCurrentCommandActiveSegment = cmd.IncludesPatrolActiveSegment();

            // 현재 커맨드의 타겟 포인트
            state.currentCommandTargetPoint = cmd.targetPoint;

            // 현재 커맨드 플래그 (몇몇 Delegate에서 무슨 커맨드를 수행하였는지 확인하기 위해 필요하다)
            state.currentCommandFlags = cmd.flags;
            state.currentCommandFlags2 = cmd.flags2;

            // 타겟 유닛 (몇몇 Delegate에서 무슨 커맨드를 수행하였는지 확인하기 위해 필요하다)
            state.targetUnit = (cmd.targetUnit != null) ? cmd.targetUnit.unitIdx : -1;

            // handle driver => primary gunner linking
            if (primaryGunner != null)
            {
                // The driver is handed control of the primary gunner only when the caller frees
                // it; otherwise any previous authorization is cleared.
                if (freeDriver && currentDriver != null)
                {
                    primaryGunner.AuthorizeControl(currentDriver);
                }
                else
                {
                    primaryGunner.AuthorizeControl(null);
                }
            }
        }
    }

    /// <summary>
    /// The Internal flag keeps this Stop from replacing storedCommandBeforeBreakdown.
    /// CompleteCommand uses it as the universal fallback.
    /// </summary>
    public void InternalStopCommand()
    {
        UnitCommand cmd = new UnitCommand(UnitCommandType.Stop);
        cmd.flags = CommandFlags.Internal;
        ExecuteCommand(cmd, true);
    }
    
    /// <summary>
    /// Discards null entries and entries already marked Completed by CompleteCrewCommand, returning
    /// the first live command. Returns null once the queue is empty; discarded entries are gone for
    /// good.
    /// </summary>
    private UnitCommand DequeNextCommand()
    {
        while (commandQueue.Count > 0)
        {
            UnitCommand cmd = commandQueue.Dequeue();

            if (cmd != null && !cmd.flags2.HasFlag(CommandFlags2.Completed))
                return cmd;
        }

        return null;
    }

    public void CompleteCommand(UnitCommand commandToComplete)
    {
        // Reference check: a stale command that has already been replaced is ignored instead of
        // ending whatever now runs.
        if(currentCommand != commandToComplete) {
            return;
        }

        CompleteCommand(commandToComplete.commandType);
    }

    /// <summary>
    /// Ends a crew command now if it is current. If it is still waiting in the queue, it is only
    /// marked, so DequeNextCommand drops it when it comes up.
    /// </summary>
    public void CompleteCrewCommand(UnitCommand ucmd)
    {
        if (ucmd == null)
            return;

        // do NOT check command type, because other unit can change command to other type
        if (currentCommand == ucmd)
        {
            CompleteCommand();
        }
        else
        {
            // delay for complete to next execution
            ucmd.flags2 |= CommandFlags2.Completed;
        }
    }

    public void CompleteCommand()
    {
        // With no current command the completion runs as NoTask, which still advances the queue.
        CompleteCommand(currentCommand != null ? currentCommand.commandType : UnitCommandType.NoTask);
    }

    /// <summary>
    /// Finishes the current command or the active interruption. The no-interruption path advances
    /// the queue and may auto-continue bridge work. The interruption path resumes the suspended
    /// command by re-executing a clone of it.
    /// </summary>
    public void CompleteCommand(UnitCommandType commandType)
    {
        UnitCommand baseCommand = new UnitCommand(UnitCommandType.Stop);
        baseCommand.flags = CommandFlags.Internal;

        if (interruption == null)
        {
            // Captured before dequeuing because executing the next command replaces
            // currentCommand, and the completion delegate and bridge follow-up need the finished
            // command.
            UnitCommand oldCommand = currentCommand;

            // 큐에서 꺼내고
            UnitCommand nextCmd = DequeNextCommand();

            // 실행해보고 실패하면
            if (nextCmd != null)
            {
                // Queue-originated commands are tagged so the client can reflect the dequeue.
                if(HasCommandQueueFeedback(nextCmd))
                {
                    AddEvent(new OnDequeueCommandEvent());
                    nextCmd.flags |= CommandFlags.QueueOriginated;
                }

                // A queued command that cannot be processed any more is abandoned for a Stop, so
                // the unit never ends up without a command.
                if (!Utils.HasFlag(ExecuteCommand(nextCmd, false), CommandResult.Processed))
                {
                    InternalStopCommand();
                }
            }
            else if (!IsWarship() || !UnitCommand.IsAttacking(commandType))
            {
                // 주둔함
                InternalStopCommand();
            }

            UnitCommand autoCmd = null;

            if (oldCommand != null)
            {
                if (oldCommand.commandType == UnitCommandType.DeployBridge ||
                    oldCommand.commandType == UnitCommandType.Repair)
                {
                    // After bridge deploy or repair, the same command object is retargeted to the
                    // next bridge section found from the unit's position and executed again. The
                    // completion delegate only fires when no further section remains.
                    if (oldCommand.targetUnit != null && oldCommand.targetUnit.IsBridge())
                    {
                        ServerUnit auxTarget = oldCommand.targetUnit.GetBridgeRepairTarget(ServerPosition);

                        if (auxTarget != null)
                        {
                            autoCmd = oldCommand;
                            autoCmd.targetUnit = auxTarget;
                        }
                    }
                }

                if (autoCmd == null)
                {
                    if (oldCommand.CompletionDelegate != null)
                        oldCommand.CompletionDelegate(this, oldCommand);
                }
                else
                    ExecuteCommand(autoCmd, true);
            }
        }
        else
        {
            // The slot is cleared before the delegate runs, so a delegate that issues a new
            // interruption is not wiped out afterwards.
            UnitCommand oldCommand = interruption;
            interruption = null;

            if (oldCommand.CompletionDelegate != null)
                oldCommand.CompletionDelegate(this, oldCommand);

            // After a weapon change with no real current command, a valid primary gunner command
            // means the interruption queued follow-up work itself. Returning here leaves that work
            // waiting instead of forcing a Stop.
            if (oldCommand.commandType == UnitCommandType.ChangeWeapon)
            {
                if (currentCommand == null || currentCommand.commandType == UnitCommandType.NoTask)
                {
                    if (primaryGunner != null &&
                        primaryGunner.CurrentCommand.IsValid())
                    {
                        // 인터럽션의 Execute에 의해 Enqueue 된 커맨드를 묵힌다
                        return;
                    }
                }
            }

            // 지금 수행하고 있는 커맨드가 없으면 강제로 다음 커맨드를 검사
            if (currentCommand == null)
            {
                InternalStopCommand();
            }
            else
            {
                // The clone is taken before FinalizeDelegate is cleared on the live command and
                // before the live command may be replaced, so re-execution starts from the
                // suspended command as it was.
                UnitCommand currentCommandClone = UnitCommand.Clone(currentCommand);

                // 델리게이트 초기화
                currentCommand.FinalizeDelegate = null;

                // If the current command is itself an interruption, it is swapped for the next
                // queued command or a plain Stop before the clone is executed.
                if (currentCommand.IsInterruption())
                {
                    // 인터럽션인 경우

                    // 큐를 검사하여
                    UnitCommand nextCommand = DequeNextCommand();

                    if (nextCommand == null)
                    {
                        SetCurrentCommand(new UnitCommand(UnitCommandType.Stop));
                    }
                    else
                    {
                        if (HasCommandQueueFeedback(nextCommand))
                        {
                            AddEvent(new OnDequeueCommandEvent());
                        }

                        SetCurrentCommand(nextCommand);
                    }
                }

                // execute again
                if (!Utils.HasFlag(ExecuteCommand(currentCommandClone, false), CommandResult.Processed))
                {
                    InternalStopCommand();
                }
            }
        }
    }

    /// <summary>
    /// Called on arrival; only loading and returning to the parent repair unit act here, and other
    /// command types do nothing.
    /// </summary>
    internal void OnReachTarget()
    {
        switch (currentCommand.commandType)
        {
            case UnitCommandType.LoadUnit:
                if (currentCommand.targetUnit != null)
                {
                    // A non-positive entry range means no limit. Otherwise the unit must be within
                    // it of the command's target point. For example, entry range 5 gives 25, so a
                    // squared distance of 16 loads and 36 does not.
                    float entryRSqr = Utils.Sqr(currentCommand.targetUnit.prototype.entryRange);
                    float currDstSqr = (currentCommand.targetPoint - ServerPosition).sqrMagnitude;

                    if (entryRSqr <= 0f || entryRSqr >= currDstSqr)
                    {
                        // Infantry board as crew, using the command's intParam; any other unit is
                        // stored as cargo.
                        if (IsInfantry())
                        {
                            currentCommand.targetUnit.crewManager.LoadUnit(this, currentCommand.intParam, true, false);
                        }
                        else
                        {
                            currentCommand.targetUnit.cargoManager.StoreUnit(this, false);
                        }
                    }
                }
                break;
            case UnitCommandType.ReturnToParentRepairUnit:
                ReturnToSupplyOwner();
                break;
        }
    }

    /// <summary>
    /// Removes this unit from the first of the parent's ownership lists that contains it, then
    /// destroys the unit. Destruction happens even when there is no parent or no list holds it.
    /// </summary>
    internal void ReturnToSupplyOwner()
    {
        if (parentSupplyUnit != null)
        {
            if (parentSupplyUnit.ownedEngineerUnits.Contains(this))
            {
                parentSupplyUnit.ownedEngineerUnits.Remove(this);
            }
            else if (parentSupplyUnit.ownedReinforceEngineerUnits.Contains(this))
            {
                parentSupplyUnit.ownedReinforceEngineerUnits.Remove(this);
            }
            else if (parentSupplyUnit.ownedAmmoLoaderUnits.Contains(this))
            {
                parentSupplyUnit.ownedAmmoLoaderUnits.Remove(this);
            }
            else if (parentSupplyUnit.ownedFuelLoaderUnits.Contains(this))
            {
                parentSupplyUnit.ownedFuelLoaderUnits.Remove(this);
            }
            else if (parentSupplyUnit.ownedAmmoSupplyUnits.Contains(this))
            {
                parentSupplyUnit.ownedAmmoSupplyUnits.Remove(this);
            }
            else if(parentSupplyUnit.ownedFuelSupplyUnits.Contains(this))
            {
                parentSupplyUnit.ownedFuelSupplyUnits.Remove(this);
            }
        }

        DestroyUnit(false);
    }

    internal void SetAircraftPatrolArea(Vector3 targetPosition, float direction, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null)
    {
        // The target is projected onto the ground, and direction is a yaw in degrees turned into a
        // forward heading around the up axis.
        targetPosition = TerrainManager.AlignToGround((Vec2)targetPosition, 0f);
        state.patrolPosition = targetPosition;
        state.patrolDir = direction;

        Vector3 targetHeading = Quaternion.AngleAxis(direction, Vector3.up) * Vector3.forward;

        Location endLoc;

        // Strike units pattern: move to the exact point, then enter at given height, jusk attack the designated point, and exit
        // Fighter, Scout, LightBomber: move to a point on the radius, then orbit at given height
        if (aircraftType == AircraftType.TacBomber)
        {
            // Tactical bombers centre their strike on the target by backing the aim point off half
            // the strike range. The approach leg then starts two turn radii plus weapon range
            // further back. For example, with strike range 100, turn radius 20 and range 50, the
            // move point is 140 behind the original target and the area attack begins 90 behind
            // it.
            targetPosition -= (targetHeading * strikeRange * 0.5f);

            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand.targetPoint = targetPosition - targetHeading * (currentDriver.TurnRadius * 2f + GetMaxRange());
            moveCommand.direction = direction;
            moveCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            moveCommand.flags2 = CommandFlags2.GiveBackAircraftSupply;
            moveCommand.alignmentTolerance = 15f;
            AddAircraftListener(moveCommand);
            ExecuteCommand(moveCommand, true);

            UnitCommand cmd1 = new UnitCommand(UnitCommandType.AttackArea);
            cmd1.targetPoint = targetPosition - targetHeading * currentDriver.TurnRadius * 2f;
            cmd1.direction = moveCommand.direction;
            cmd1.alignmentTolerance = 180f;
            cmd1.range = strikeRange;
            // The first leg is executed at once and replaces the current command; the attack is
            // queued behind it.
            cmd1.intParam = 2;
            cmd1.flags = CommandFlags.Internal;
            QueueCommand(cmd1);
        }
        else if (aircraftType == AircraftType.HeavyBomber || aircraftType == AircraftType.ParatrooperPlane)
        {

            // Prepare
            UnitCommand moveCommand0 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            // The staging point lies behind the target by two turn radii plus the strike-in and
            // approach ranges, so the bomber can line up on the heading before the strafe-in leg.
            moveCommand0.targetPoint = targetPosition - targetHeading * (currentDriver.TurnRadius * 2f + prototype.strikeRangeIn + prototype.strikeApproachRange);
            moveCommand0.direction = direction;
            moveCommand0.flags = CommandFlags.Internal | CommandFlags.Rush;
            moveCommand0.flags2 = CommandFlags2.GiveBackAircraftSupply;
            moveCommand0.alignmentTolerance = 15f;
            ExecuteCommand(moveCommand0, true);

            // Strafe in
            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand.targetPoint = targetPosition - targetHeading * prototype.strikeRangeIn;
            moveCommand.direction = direction;
            moveCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            moveCommand.alignmentTolerance = 180f;
            AddAircraftListener(moveCommand);
            QueueCommand(moveCommand);

            // Strafe
            UnitCommand cmd1 = new UnitCommand(UnitCommandType.AttackLane);
            // The lane ends past the target by the strike-out and exit ranges, along the same
            // heading.
            cmd1.targetPoint = targetPosition + targetHeading * (prototype.strikeRangeOut + prototype.strikeExitRange);
            cmd1.direction = moveCommand0.direction;
            cmd1.alignmentTolerance = 15f;
            cmd1.flags = CommandFlags.Internal;

            // A supplied landing delegate replaces the usual mission action listener on the strafe
            // command.
            if (crewLandedDelegate == null)
            {
                AddAircraftActionListener(cmd1);
            }
            else
            {
                cmd1.CompletionDelegate = crewLandedDelegate;
            }

            QueueCommand(cmd1);
        }
        else
        {
            // Other aircraft orbit at a radius of sight minus 15 around the target.
            float radius = prototype.sight - 15f;

            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            Vec2 entryDir = (Vec2)(targetPosition - ServerPosition);
            float entryDirMag = entryDir.magnitude;
            if (entryDirMag > 0f)
            {
                entryDir.Normalize();
            }
            else
            {
                // When the unit is exactly on the target, the entry direction falls back to its
                // own yaw to avoid normalizing a zero vector.
                entryDir = Vec2.Rotate(Vec2.forward, ServerYaw.degrees);
            }

            // From outside the circle the aircraft aims for the tangent point. acos(r/d) is the
            // angle at the centre between the line back to the unit and that point. For example, r
            // 30 and d 60 give 60 degrees. The heading is perpendicular to that radius, so the
            // aircraft arrives already flying along the orbit.
            if (entryDirMag > radius)
            {
                // angle between center and desired tanget point
                float ratio = radius / entryDirMag;
                float angleFromCenter = Mathf.Acos(ratio) * Mathf.Rad2Deg;

                Vec2 patrolEntryDir = Vec2.Rotate(-entryDir, -angleFromCenter);
                moveCommand.targetPoint = targetPosition + (Vector3)patrolEntryDir * radius;
                moveCommand.direction = Angle.FromDir(Vec2.Perpendicular(patrolEntryDir)).degrees;
            }
            else
            {
                // From inside the circle the entry point is on the far side along the current
                // travel direction.
                moveCommand.targetPoint = targetPosition + (Vector3)entryDir * radius;
                moveCommand.direction = Angle.FromDir(Vec2.Perpendicular(entryDir)).degrees;
            }

            moveCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            moveCommand.flags2 = CommandFlags2.GiveBackAircraftSupply;
            moveCommand.alignmentTolerance = 15f;
            AddAircraftListener(moveCommand);
            ExecuteCommand(moveCommand, true);

            UnitCommand cmd1 = new UnitCommand(UnitCommandType.PatrolArea);
            cmd1.targetPoint = targetPosition;
            cmd1.range = radius;
            // intParam is passed through unchanged to the PatrolArea command.
            cmd1.intParam = 4;
            cmd1.flags = CommandFlags.Internal;
            QueueCommand(cmd1);
        }

        // The exit leg goes to the player's named air end location when the map defines one;
        // otherwise it goes back to the air start position. Names use a 1-based player number.
        Vector3 p = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(state.player).GetAirStartPosition();
        string endLocName = "P" + ((int)state.player + 1) + "_AirEndLocation";

        if (MonoBehaviourSingleton<GameLogic>.instance.locations.ContainsKey(endLocName))
        {
            endLoc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(endLocName);
            p = endLoc.position;
        }

        UnitCommand cmd2 = new UnitCommand(UnitCommandType.MoveToPoint);
        cmd2.targetPoint = p;
        // Heavy bombers and paratrooper planes leave without Rush; the others rush out.
        // Player.OnAirstrikeComplete always runs when the exit leg completes, followed by any
        // extra completion delegate.
        cmd2.flags = (aircraftType == AircraftType.HeavyBomber || aircraftType == AircraftType.ParatrooperPlane) ? CommandFlags.Internal : CommandFlags.Internal | CommandFlags.Rush;
        cmd2.CompletionDelegate += new UnitCommand.UnitCommandDelegate(Player.OnAirstrikeComplete);

        if (completionDelegate != null)
        {
            cmd2.CompletionDelegate += completionDelegate;
        }

        QueueCommand(cmd2);

        AddEvent(new OnSetAircraftPatrolAreaEvent(true));
    }

    /// <summary>
    /// Launches a carrier aircraft: takeoff from the unit's carrier is executed first, so every
    /// mission leg added by the type-specific builders is queued behind it. Fighters receive the
    /// takeoff command so they can hook into its completion.
    /// </summary>
    internal void SendNavalAirplane(ServerUnit targetUnit, Vector3 targetPosition, Vector3 auxPosition, Kite.Vec2 auxPos2D, ServerUnit ownerCarrier, int squadIdx, float direction, int intParam)
    {
        targetPosition = TerrainManager.AlignToGround((Vec2)targetPosition, 0f);
        state.patrolPosition = targetPosition;
        state.patrolDir = direction;

        Vector3 targetHeading = Quaternion.AngleAxis(direction, Vector3.up) * Vector3.forward;

        UnitCommand takeoffCmd = new UnitCommand(UnitCommandType.AircraftTakeoff);
        takeoffCmd.flags = CommandFlags.Internal;
        takeoffCmd.alignmentTolerance = 15f;
        takeoffCmd.targetUnit = carrier;
        takeoffCmd.intParam2 = squadIdx;
        ExecuteCommand(takeoffCmd, true);

        switch (aircraftType)
        {
            case AircraftType.NavalBomber:
                SendOutNavalBomber(targetUnit, auxPosition, auxPos2D, ownerCarrier, intParam);
                break;
            case AircraftType.NavalTorpedoBomber:
                SendOutNavalTorpedoBomber(targetPosition, auxPosition, direction, targetHeading);
                break;
            default:
                SendOutNavalFighter(targetUnit, (Vec2)targetPosition, auxPos2D, squadIdx, prototype.strikeApproachRange, takeoffCmd);
                break;

        }

        // The carrier mission is ended right after the legs are queued, not when they finish.
        EndNavalMission(ownerCarrier, true);
        AddEvent(new OnSetAircraftPatrolAreaEvent(true));
    }

    private void SendOutNavalBomber(ServerUnit targetUnit, Vector3 auxPosition, Kite.Vec2 auxPos2D, ServerUnit ownerCarrier, int intParam)
    {
        // Stores the target and its offset so the unit can keep following the moving ship.
        navalTargetUnit = targetUnit;
        navalTargetOffset = auxPosition;

        // A positive intParam adds a lead-in leg and a return leg around the attack.
        bool bHasField = intParam > 0;

        if (bHasField)
        {
            // The offset is expressed in the target's frame: rotating it by the target's yaw and
            // adding its position gives the world point near the ship that the lead-in leg faces.
            var cmdNearTarget = (Vec2)targetUnit.ServerPosition + Vec2.Rotate((Vec2)auxPosition, targetUnit.ServerYaw.degrees);

            var moveCommand0 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand0.targetPoint = (Vector3)auxPos2D;
            moveCommand0.direction = Angle.FromDir(cmdNearTarget - auxPos2D).degrees;
            moveCommand0.arrivalTolerance = 30;
            moveCommand0.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            moveCommand0.alignmentTolerance = 15f;

            QueueCommand(moveCommand0);

            state.navalTargetPos = moveCommand0.targetPoint;
        }

        state.useNavalTarget = true;

        UnitCommand moveCommand = new UnitCommand(UnitCommandType.AttackGround);
        moveCommand.targetUnit = targetUnit;
        moveCommand.inputReleasePoint = auxPosition;
        moveCommand.alignmentTolerance = 5f;
        moveCommand.flags = CommandFlags.Internal;
        moveCommand.flags2 = CommandFlags2.MissionCompleted;

        // Without the return leg, finishing the attack itself flags the aircraft as returning to
        // the carrier.
        if (!bHasField)
            moveCommand.CompletionDelegate += SetReturnToCarrier;

        AddAircraftActionListener(moveCommand);

        QueueCommand(moveCommand);

        if (bHasField)
        {
            var posAfterAttack = auxPos2D;

            UnitCommand moveCmdToShip = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCmdToShip.targetPoint = (Vector3)posAfterAttack;
            // The return leg goes back to the lead-in point, facing the carrier's position at the
            // time of launch.
            moveCmdToShip.direction = Angle.FromDir((Vec2)ownerCarrier.ServerPosition - posAfterAttack).degrees;
            moveCmdToShip.arrivalTolerance = 30;
            moveCmdToShip.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            moveCmdToShip.flags2 = CommandFlags2.MissionCompleted;
            moveCmdToShip.CompletionDelegate += SetReturnToCarrier;
            moveCmdToShip.alignmentTolerance = 15f;

            QueueCommand(moveCmdToShip);
        }
    }

    private void SendOutNavalTorpedoBomber(Vector3 targetPosition, Vector3 auxPosition, float direction, Vector3 heading)
    {
        // Only the auxiliary position is recorded as the naval target; no target unit is stored
        // for following.
        state.navalTargetPos = auxPosition; // Follow only ground ship

        UnitCommand moveCommand0 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
        // Same lane geometry as the heavy bomber: staging point, strafe-in point, then a lane past
        // the target. Every leg is queued so it follows the takeoff, and the staging leg uses a
        // Dubins path.
        moveCommand0.targetPoint = targetPosition - heading * (currentDriver.TurnRadius * 2f + prototype.strikeRangeIn + prototype.strikeApproachRange);
        moveCommand0.direction = direction;
        moveCommand0.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
        moveCommand0.alignmentTolerance = 15f;
        QueueCommand(moveCommand0);

        // Strafe in
        UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
        moveCommand.targetPoint = targetPosition - heading * prototype.strikeRangeIn;
        moveCommand.direction = direction;
        moveCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
        moveCommand.alignmentTolerance = 180f;
        AddAircraftListener(moveCommand);
        QueueCommand(moveCommand);

        // Strafe
        UnitCommand moveCommand2 = new UnitCommand(UnitCommandType.AttackLane);
        moveCommand2.targetPoint = targetPosition + heading * (prototype.strikeRangeOut + prototype.strikeExitRange);
        moveCommand2.direction = moveCommand0.direction;
        // The lane attack keeps a tighter 5-degree alignment tolerance, and its completion sends
        // the aircraft back to the carrier.
        moveCommand2.alignmentTolerance = 5f;
        moveCommand2.flags = CommandFlags.Internal;
        moveCommand2.CompletionDelegate += SetReturnToCarrier;
        AddAircraftActionListener(moveCommand2);
        QueueCommand(moveCommand2);

        state.navalAttackPos = moveCommand2.targetPoint;
    }

    internal void SendOutNavalFighter(ServerUnit targetUnit, Vec2 targetPosition, Vec2 offset, int squadIdx, float approachThreshold, UnitCommand takeoffCmd = null)
    {
        // With a target unit, the orbit centre is an escort position derived from the ship and
        // offset, and the target becomes the focus. Without one, the orbit uses the given point.
        if (targetUnit != null)
        {
            // Follow only ground ship
            navalTargetUnit = targetUnit;
            navalTargetOffset = (Vector3)offset;
            state.focusTarget = targetUnit.unitIdx;
            state.navalTargetPos = (Vector3)CalculateEscortPos(targetUnit, offset);
            targetPosition = (Vec2)state.navalTargetPos;
            state.useNavalTarget = true;
        }
        else
        {
            state.navalTargetPos = (Vector3)targetPosition;
        }

        state.patrolPosition = (Vector3)targetPosition;

        // Orbit at given height
        float radius = prototype.strikeApproachRange;

        // The entry direction runs from the aircraft to the orbit centre. A zero distance falls
        // back to the current yaw, as in SetAircraftPatrolArea.
        Vec2 entryDir = targetPosition - (Vec2)ServerPosition;
        float entryDirMag = entryDir.magnitude;
        if (entryDirMag > 0f)
        {
            entryDir.Normalize();
        }
        else
        {
            entryDir = Vec2.Rotate(Vec2.forward, ServerYaw.degrees);
        }

        UnitCommand patrolCommand = new UnitCommand(UnitCommandType.PatrolArea);
        patrolCommand.targetPoint = (Vector3)targetPosition;
        patrolCommand.range = radius;
        patrolCommand.intParam = 40;
        patrolCommand.flags = CommandFlags.Internal;
        // Ending the patrol flags the fighter as returning to the carrier.
        patrolCommand.CompletionDelegate += SetReturnToCarrier;

        // Fighters within the threshold start orbiting directly. Farther ones first fly to the
        // tangent entry point.
        bool closeEntryDir = (entryDirMag <= approachThreshold);

        if (!closeEntryDir)
        {
            // angle between center and desired tanget point
            float ratio = radius / entryDirMag;
            float angleFromCenter = Mathf.Acos(ratio) * Mathf.Rad2Deg;
            Vec2 patrolEntryDir = Vec2.Rotate(-entryDir, -angleFromCenter);


            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand.targetPoint = (Vector3)(targetPosition + patrolEntryDir * radius);
            moveCommand.direction = Angle.FromDir(Vec2.Perpendicular(patrolEntryDir)).degrees;
            moveCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            moveCommand.alignmentTolerance = 15f;

            // Call after reach point
            moveCommand.CompletionDelegate += StartFighterPatrol;
            AddAircraftListener(moveCommand);

            // With a takeoff in progress, the entry leg queues behind it; otherwise it replaces
            // the current command.
            if (takeoffCmd == null)
                ExecuteCommand(moveCommand, true);
            else
                QueueCommand(moveCommand);

            QueueCommand(patrolCommand);
        }
        else
        {
            // Call when takeoff
            if (takeoffCmd == null)
            {
                StartFighterPatrol();
                ExecuteCommand(patrolCommand, true);
            }
            else
            {
                takeoffCmd.CompletionDelegate += StartFighterPatrol;
                QueueCommand(patrolCommand);
            }
        }
    }

    /// <summary>
    /// Only raises the return flag; the actual return is handled elsewhere.
    /// </summary>
    private void SetReturnToCarrier(ServerUnit executor, UnitCommand command)
    {
        state.isReturningToCarrier = true;
    }

    private void StartFighterPatrol(ServerUnit executor, UnitCommand command)
    {
        StartFighterPatrol();
    }

    /// <summary>
    /// The busy guard keeps a second trigger from restarting the patrol timer that is already
    /// running.
    /// </summary>
    private void StartFighterPatrol()
    {
        if (state.isBusy)
            return;

        SetToBusy(1f, prototype.patrolDuration);
    }

    /// <summary>
    /// On landing, the carrier reports success. The matching aircraft stock goes up by one and its
    /// on-mission count down by one, and any other aircraft type throws. The aircraft unit is then
    /// removed, also when it has no carrier.
    /// </summary>
    private void OnLandOnCarrier(ServerUnit executor, UnitCommand command)
    {
        if (carrier != null)
        {
            carrier.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission, false));

            switch (aircraftType)
            {
                case AircraftType.EXTERNAL_AIR_SUPPORT_COUNT:
                    carrier.state.resources.navalFighter++;
                    carrier.state.navalFightersOnMission--;
                    break;
                case AircraftType.NavalBomber:
                    carrier.state.resources.navalBomber++;
                    carrier.state.navalBombersOnMission--;
                    break;
                case AircraftType.NavalTorpedoBomber:
                    carrier.state.resources.navalTorpedoBomber++;
                    carrier.state.navalTorpedoBombersOnMission--;
                    break;
                default:
                    throw new Exception("The supplied AuxType is not sufficient");
            }
        }

        DestroyUnit(false);
    }

    /// <summary>
    /// Forwards to the mission's aircraft listener with the unit's recorded patrol position;
    /// nothing happens when no listener is set.
    /// </summary>
    static void AirraftCommandDelegate(ServerUnit executor, UnitCommand command)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftlistener != null)
        {
            MonoBehaviourSingleton<Mission>.instance.aircraftlistener(executor, executor.state.patrolPosition);
        }
    }

    /// <summary>
    /// Forwards the unit and the triggering command to the mission's action listener, if one is
    /// registered.
    /// </summary>
    static void AircraftActionDelegate(ServerUnit executor, UnitCommand command)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftActionlistener != null)
        {
            MonoBehaviourSingleton<Mission>.instance.aircraftActionlistener(executor, command);
        }
    }
}
