/*
 * Server-side per-tick behaviour for a unit: flag and zeppelin capture, naval air missions, heavy
 * machine gun crews, hidden reserve caves, banzai charges, countdown timers, breakdown recovery,
 * self protection and the response of computer vehicles to damage, ammo and fuel shortages.
 * Capture counts eligible units in proximity within the capture range per team and player, moves
 * state.captureState toward the majority side, and reports starts and completions to skirmish AIs
 * and the mission helper. Countdown fields are decreased by GameLogic.serverFrameTime on each call
 * and trigger their action once when they reach zero. UpdateUnitAI is the entry point for computer
 * units: ground vehicles run elite behaviours and ManageIntegrityProblems, which may unload the
 * crew to continue on foot, and infantry run the heavy gunner AI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Kite;

public partial class ServerUnit
{
    #region Capture
    /// <summary>
    /// Runs one capture tick. captureState moves by captureSpeed per call: down toward 0 while
    /// another team holds the majority, up toward 1 while the holder or a neutral flag's capturer
    /// does. A fromCaptureState of -1 marks a flag treated as neutral.
    /// </summary>
    void UpdateCapture()
    {
        if (!IsCaptureableInCurrentGameMode())
            return;

        // Called before any counting, so prestige updates even when nobody is in range.
        UpdatePrestige();

        //only update on dynamic flags
        var unitGroupWeights = new Dictionary<UnitGroup, int>();
        // Indexed by team and player. A unit whose index falls outside an array is not counted
        // there, but still adds to unitGroupWeights.
        var teamCount = new int[2];
        var playerCount = new int[8];
        // capture radius
        float captureSqrRange = Utils.Sqr(DamageSystemPrototype.instance.captureRange);
        for (int i = 0, e = proximity.proximityUnits.Count; i < e; ++i)
        {
            ServerUnit proxUnit = proximity.proximityUnits[i];
            // Units with an owner are skipped. The next test keeps infantry whatever their vehicle
            // state, and otherwise only ground vehicles that are not abandoned.
            if (proxUnit.HasOwner())
                continue;
            if ((!proxUnit.IsGroundVehicle() || proxUnit.IsAbandoned()) &&
                (proxUnit.prototype.type != UnitType.Infantry)) continue;
            if (proxUnit.isDead || proxUnit.state.isSuffering || proxUnit.IsPassive()) continue;

            // Only the Kite.Vec2 conversions of both positions are compared, so the range test is
            // two-dimensional.
            Kite.Vec2 off = (Kite.Vec2)ServerPosition - (Kite.Vec2)proxUnit.ServerPosition;
            float sqrd = off.sqrMagnitude;
            if (sqrd < captureSqrRange)
            {
                if ((int)proxUnit.state.player < 8)
                {
                    ++playerCount[(int)proxUnit.state.player];
                }

                if ((int)proxUnit.team < teamCount.Length)
                {
                    ++teamCount[(int)proxUnit.team];
                }

                if (proxUnit.unitGroup != null)
                {
                    if (unitGroupWeights.ContainsKey(proxUnit.unitGroup))
                    {
                        unitGroupWeights[proxUnit.unitGroup]++;
                    }
                    else
                    {
                        unitGroupWeights.Add(proxUnit.unitGroup, 1);
                    }
                }
            }
        }

        // both sides tie or no one is around
        if (teamCount[0] == teamCount[1])
        {
            // Returning here leaves captureState untouched, so a contested or empty flag keeps its
            // progress.
            return;
        }

        // team greater than 1
        TeamId team = teamCount[0] > teamCount[1] ? TeamId.Team0 : TeamId.Team1;
        // bestPlayer is the existing player slot with the most capturers in range, chosen across
        // all eight slots regardless of team; ties keep the lower index, e.g. counts 0, 2, 2 pick
        // slot 1. It stays -1 if GetPlayer returns null for every slot.
        int bestPlayer = -1;
        for (int i = 0, e = playerCount.Length; i < e; ++i)
        {
            var p = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)i);
            if (p == null) continue;
            if (bestPlayer == -1 || playerCount[i] > playerCount[bestPlayer])
            {
                bestPlayer = i;
            }
        }

        // If capturing, report every time if empty or owner changed 

        bool captureRequired = (team != this.team || this.state.fromCaptureState == -1f);
        bool wasNeutralBefore = this.state.fromCaptureState.Equals(-1f);
        // Infantry supply
        if (IsInfantrySupplyDepot())
        {
            // Supply depots skip the gradual drain and fill: a different majority team takes them
            // at once with full captureState, without skirmish AI or mission helper callbacks.
            if (team != this.team)
            {
                this.state.captureState = 1.0f;
                this.state.player = (PlayerId)bestPlayer;
            }
        }
        else if (captureRequired && this.state.captureState >= 0.0f)
        {
            // Holds the holder's team as it was when this drain step began, for the defeat check
            // below.
            var prevTeam = this.team;
            // A full flag starting to drain is the start of a capture: multiplayer games record an
            // event for the holding team, and skirmish AIs are told with wasNeutral false.
            if (this.state.captureState == 1.0f)
            {
                // this is an event we need to track in multiplayer games
                if (Multiplayer.instance.IsMultiplayerGame)
                {
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, this.team));
                }
                NotifySkirmishAIsOnCaptureStarted(unitGroupWeights, bestPlayer, false);
            }

            // With captureSpeed 0.25 a full flag goes 1, 0.75, 0.5, 0.25, 0, -0.25; only the fifth
            // step passes below zero, where it is clamped and ownership moves to bestPlayer.
            this.state.captureState -= DamageSystemPrototype.instance.captureSpeed;
            if (this.state.captureState < 0.0f)
            {
                // fromCaptureState becomes 0, so the flag no longer counts as neutral;
                // CheckTeamDefeat runs only in multiplayer, OnCaptureFlag always.
                this.state.captureState = 0.0f;
                this.state.fromCaptureState = 0.0f;
                this.state.player = (PlayerId)bestPlayer;
                if (MonoBehaviourSingleton<MissionHelper>.instance.isMultiPlayerGame)
                {
                    MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(prevTeam);
                }
                MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureFlag(this);
            }
        }
        else if (this.state.captureState < 1.0f)
        {
            // A captureState of exactly -1 is the neutral starting value; the first fill step from
            // it reports a capture start with wasNeutral true. Filling from -1 takes twice as many
            // steps as from 0.
            if (state.captureState.Equals(-1f))
            {
                NotifySkirmishAIsOnCaptureStarted(unitGroupWeights, bestPlayer, true);
            }
            // flag state counts only when infantry is around
            this.state.captureState += DamageSystemPrototype.instance.captureSpeed;
            // On reaching 1 the value is clamped and completion reported; a neutral flag gets
            // fromCaptureState 1, after which captureRequired depends only on the team.
            if (this.state.captureState >= 1.0f)
            {
                this.state.captureState = 1.0f;
                MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureFlag(this);
                NotifySkirmishAIsOnCaptureFinished(unitGroupWeights, bestPlayer, wasNeutralBefore);
                if (wasNeutralBefore)
                {
                    state.fromCaptureState = 1.0f;
                }
            }
        }
    }

    /// <summary>
    /// Keeps steering data for an aircraft on a naval mission. A dead target ends the mission
    /// first; a missing carrier or target, or a return to the carrier, clears useNavalTarget.
    /// </summary>
    private void UpdateNavalUnit()
    {
        if (state.useNavalTarget == false)
            return;

        if (navalTargetUnit != null && navalTargetUnit.isDead)
            EndNavalMission(this.carrier, false);

        if (carrier == null || navalTargetUnit == null || state.isReturningToCarrier == true)
        {
            state.useNavalTarget = false;
            return;
        }

        Vector3 navalTargetDir = new Vector3();

        // Once the command carries MissionCompleted, the direction points from navalTargetPos
        // toward the carrier instead of the target.
        if (Utils.HasFlag(currentCommand.flags2, CommandFlags2.MissionCompleted))
        {
            navalTargetDir = carrier.ServerPosition - state.navalTargetPos;
        }
        else
        {
            navalTargetDir = navalTargetUnit.ServerPosition - state.navalTargetPos;
        }

        state.navalTargetDir = navalTargetDir.normalized;
        // navalTargetOffset is rotated about the up axis by the target's yaw and added to its
        // position, so the attack point keeps its place relative to the target's heading.
        state.navalAttackPos = navalTargetUnit.ServerPosition + Quaternion.AngleAxis(navalTargetUnit.ServerYaw.degrees, Vector3.up) * navalTargetOffset;

        // Only for aircraftType EXTERNAL_AIR_SUPPORT_COUNT: nothing more happens while the primary
        // gunner has a valid target; otherwise, once the predicted escort position is farther than
        // strikeApproachRange from navalTargetPos, a fighter is sent out and the mission ends with
        // true.
        if (aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
        {
            if (primaryGunner != null)
            {
                if (primaryGunner.CurrentCommand.HasValidTarget())
                    return;
            }

            float approachDistSqr = Utils.Sqr(prototype.strikeApproachRange);
            Vec2  escortPos = CalculateEscortPos(navalTargetUnit, (Vec2)navalTargetOffset);
            if (((escortPos) - (Vec2)state.navalTargetPos).sqrMagnitude > approachDistSqr)
            {
                SendOutNavalFighter(navalTargetUnit, (Vec2)state.navalAttackPos, (Vec2)navalTargetOffset, currentCommand.intParam2, prototype.sight, null);
                EndNavalMission(this.carrier, true);
            }
        }
    }

    /// <summary>
    /// Passes GetPredictedTargetPosition the inverse of the first driver's moveSpeed scaled by
    /// KPH_TO_MPS, then adds the offset rotated by the target's yaw. A moveSpeed of 0 makes that
    /// value infinite.
    /// </summary>
    Vec2 CalculateEscortPos(ServerUnit targetUnit, Vec2 offset)
    {
        float Speed = 1.0f / prototype.drivers[0].Properties.moveSpeed * DriverProperties.KPH_TO_MPS;
        return (Vec2)(Gunner.GetPredictedTargetPosition(targetUnit, this.ServerPosition, Speed, 1.0f) + (Vector3)Vec2.Rotate(offset, targetUnit.ServerYaw.degrees));
    }

    /// <summary>
    /// Each link from the primary gunner to its command's target unit is null-checked in order
    /// before the target counts.
    /// </summary>
    internal bool IsBanzaiCharge()
    {
        return primaryGunner != null && primaryGunner.weaponInfo.gunnerType == GunnerType.BanzaiCharge
               && primaryGunner.CurrentCommand != null && primaryGunner.CurrentCommand.Command != null &&
               primaryGunner.CurrentCommand.Command.targetUnit != null;
    }

    /// <summary>
    /// Runs for infantry carrying a deployable heavy gun with the heavyGun resource nonzero.
    /// isLinkedUnit is true when this unit's ownerUnit is the deployed gun.
    /// </summary>
    void UpdateHeavyGunnerAI()
    {
        //this is a secondary gunner unit
        if (!IsInfantry()) return;

        ServerDeployableUnitDeployer deployerWeapon = TryGetDeployerWeapon();

        //if we don't have heavy gun active skip
        if (deployerWeapon == null || (int)state.resources.heavyGun == 0) return;

        ServerUnit deployerUnit = deployerWeapon.deployerInfantryUnit;
        ServerUnit deployedUnit = deployerWeapon.deployedUnit;

        bool isLinkedUnit = ownerUnit != null && ownerUnit == deployedUnit;

        // if we didnt use heavy mg and we enemy close, re-deploy it
        if (!isLinkedUnit && deployerUnit.unitGroup != null && deployerUnit.unitGroup.isGroupInCombat &&
            !deployerWeapon.gunner.CurrentCommand.HasValidShootTarget() && deployerUnit.currentCommand.commandType != UnitCommandType.AttackMoveToPoint)
        {
            // An unlinked carrier whose group fights while the gun has no shoot target
            // attack-moves toward the group's hostile centre; the commandType check keeps it from
            // reissuing this every tick.
            var com = new UnitCommand(UnitCommandType.AttackMoveToPoint);
            com.targetPoint = deployerUnit.unitGroup.GetHostileCenterPosition();
            deployerUnit.ExecuteCommand(com);
        }

        // Two-step handover for group moves: the deployed gun is told to undeploy and the state
        // marked; on a later tick, once the gun is gone or idle, the group reissues its current
        // command to the carrier and the state resets.
        if (isLinkedUnit && ownerUnit.unitGroup != null && ownerUnit.unitGroup.IsCurrentCommandMoveType() && deployedUnit != null && !deployedUnit.state.isBusy)
        {
            deployedUnit.ExecuteCommand(new UnitCommand(UnitCommandType.UndeployHeavyGun));
            heavyGunnerAIState = HeavyGunnerAIState.PreparingForGroupMove;
        }
        else if (heavyGunnerAIState == HeavyGunnerAIState.PreparingForGroupMove && (deployedUnit == null || !deployedUnit.state.isBusy) && deployerUnit != null)
        {
            deployerUnit.unitGroup.ExecuteCurrentCommandOnNewUnit(deployerUnit);
            heavyGunnerAIState = HeavyGunnerAIState.None;
        }

        // Idle time accumulates only while every condition holds and resets on any tick that
        // breaks one, so it must be continuous. With serverFrameTime 0.25 and a threshold of 2,
        // eight consecutive idle ticks undeploy the gun.
        if (isLinkedUnit && ownerUnit.unitGroup != null && ownerUnit.unitGroup.isGroupInCombat &&
            !deployerWeapon.gunner.CurrentCommand.HasValidShootTarget() && !deployedUnit.state.isBusy)
        {
            heavyMGDeployedIdleTime += GameLogic.serverFrameTime;
            if (heavyMGDeployedIdleTime >= DamageSystemPrototype.instance.heavyMGDeployedIdleTimeTreshold)
            {
                heavyMGDeployedIdleTime = 0;
                deployedUnit.ExecuteCommand(new UnitCommand(UnitCommandType.UndeployHeavyGun));
            }
        }
        else
            heavyMGDeployedIdleTime = 0;
    }

    /// <summary>
    /// Does nothing without skirmish AIs; otherwise each AI gets the same chosen group and the
    /// Player looked up for bestPlayer.
    /// </summary>
    void NotifySkirmishAIsOnCaptureFinished(Dictionary<UnitGroup, int> unitGroupWeights, int bestPlayer, bool wasNeutralBefore)
    {
        if (MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count <= 0)
            return;

        UnitGroup bestCapturingUnitGroup = GetBestCapturingUnitGroup(unitGroupWeights);

        foreach (SkirmishAI skirmishAI in MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs)
        {
            skirmishAI.OnUnitCaptured(this, bestCapturingUnitGroup, MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)bestPlayer), wasNeutralBefore);
        }
    }

    void NotifySkirmishAIsOnCaptureStarted(Dictionary<UnitGroup, int> unitGroupWeights, int bestPlayer, bool wasNeutralBefore)
    {
        if (MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count <= 0)
            return;

        UnitGroup bestCapturingUnitGroup = GetBestCapturingUnitGroup(unitGroupWeights);

        foreach (SkirmishAI skirmishAI in MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs)
        {
            skirmishAI.OnUnitCaptureStarted(this, bestCapturingUnitGroup, MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)bestPlayer), wasNeutralBefore);
        }
    }

    /// <summary>
    /// Returns the group with the smallest count in range, not the largest; on equal counts the
    /// first one enumerated wins, and an empty dictionary gives null. With A:3, B:1, C:1 it returns
    /// B or C.
    /// </summary>
    UnitGroup GetBestCapturingUnitGroup(Dictionary<UnitGroup, int> unitGroupWeights)
    {
        UnitGroup bestCapturingUnitGroup = null;
        int weightOfLowestWeightUnitGroup = int.MaxValue;

        foreach (KeyValuePair<UnitGroup, int> item in unitGroupWeights)
        {
            if (item.Value < weightOfLowestWeightUnitGroup)
            {
                weightOfLowestWeightUnitGroup = item.Value;
                bestCapturingUnitGroup = item.Key;
            }
        }

        return bestCapturingUnitGroup;
    }

    /// <summary>
    /// Zeppelin capture is all-or-nothing: captureState resets to 0 when both teams or neither are
    /// in range, and jumps to 1 when exactly one team is present.
    /// </summary>
    void UpdateZeppelinCapture()
    {
        if (!IsCaptureableInCurrentGameMode())
            return;

        var teamCount = new int[2];
        var playerCount = new int[8];
        float captureSqrRange = Utils.Sqr(DamageSystemPrototype.instance.captureRange);
        for (int i = 0, e = proximity.proximityUnits.Count; i < e; ++i)
        {
            ServerUnit proxUnit = proximity.proximityUnits[i];
            if (proxUnit.HasOwner())
                continue;
            if ((!proxUnit.IsGroundVehicle() || proxUnit.IsAbandoned()) &&
                (proxUnit.prototype.type != UnitType.Infantry)) continue;
            if (proxUnit.isDead || proxUnit.state.isSuffering || proxUnit.IsPassive()) continue;

            Vec2 off = (Vec2)ServerPosition - (Vec2)proxUnit.ServerPosition;
            float sqrd = off.sqrMagnitude;
            if (sqrd < captureSqrRange)
            {
                if ((int)proxUnit.state.player < 8)
                {
                    ++playerCount[(int)proxUnit.state.player];
                }

                if ((int)proxUnit.team < teamCount.Length)
                {
                    // Set rather than incremented, so one unit contests as strongly as ten.
                    teamCount[(int)proxUnit.team] = 1;
                }
            }
        }

        // both sides tie or no one is around
        if (teamCount[0] == teamCount[1])
        {
            // the team that lost the flag needs to convert an event and spawn the reinforcements  
            if (this.state.captureState == 1.0f && Multiplayer.instance.IsMultiplayerGame)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, this.team));
            }

            // The reset, OnCaptureZepelin and the group event repeat on every tick the contest or
            // absence lasts; only the capture event is limited to the first, since captureState is
            // 0 afterwards.
            this.state.captureState = 0;
            MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureZepelin();
            if (this.state.unitGroup != null)
            {
                this.state.unitGroup.captureTimer = 0;
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureZeppelinGroupEvent(this.state.unitGroup, this.team, false));
            }
            return;
        }

        // team greater than 1
        TeamId team = teamCount[0] > teamCount[1] ? TeamId.Team0 : TeamId.Team1;
        int bestPlayer = -1;
        // Skips a zeppelin already full for the same team, so this path runs when the holder
        // changes or after a contest reset it.
        if (team != this.team || this.state.captureState < 1.0f)
        {       //fix SS-877, zeppelin cannot be captured twice by the same team
            for (int i = 0, e = playerCount.Length; i < e; ++i)
            {
                var p = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)i);
                if (p == null) continue;
                if (bestPlayer == -1 || playerCount[i] > playerCount[bestPlayer])
                {
                    bestPlayer = i;
                }
            }
            if (this.state.captureState == 1.0f && Multiplayer.instance.IsMultiplayerGame)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, this.team));
            }

            this.state.captureState = 1.0f;
            this.state.player = (PlayerId)bestPlayer;
            MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureZepelin();
            // Only the capturing team's classic skirmish AI is told, and fromCaptureState leaves
            // -1 only when that AI exists; without it the zeppelin keeps counting as neutral.
            ClassicSkirmishAI classicSkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.GetClassicSkirmishAI(team);
            if (classicSkirmishAI != null)
            {
                bool wasNeutralBefore = this.state.fromCaptureState == -1f;
                classicSkirmishAI.OnCaptureZeppelin(this, wasNeutralBefore);
                if (wasNeutralBefore)
                {
                    state.fromCaptureState = 1.0f;
                }
            }

            //if we capture the allowed objective -> spawn a group of reinforcement
            if (state.unitGroup != null && !state.unitGroup.reinforcementDispensed[(int)team])
            {
                // Every non-null unit in the zeppelin's group must be full and on the capturing
                // team; null entries are ignored. reinforcementDispensed is per team and is set
                // here only on the immediate path.
                bool allGroupsCaptured = true;
                for (int i = 0, e = state.unitGroup.units.Count; i < e; ++i)
                {
                    if (state.unitGroup.units[i] != null)
                    {
                        if (state.unitGroup.units[i].state.captureState < 1.0f || state.unitGroup.units[i].team != team)
                        {
                            allGroupsCaptured = false;
                            break;
                        }
                    }
                }

                if (allGroupsCaptured)
                {
                    // With no delay the reinforcement is requested now; otherwise captureTimer is
                    // set in server frames, the delay truncated to an int times serverFPS, so 5 at
                    // 10 FPS gives 50.
                    if (Multiplayer.instance.timeUntilCaptureZeppelin == 0)
                    {
                        state.unitGroup.reinforcementDispensed[(int)team] = true;
                        MonoBehaviourSingleton<GameLogic>.instance.RequestReinforcement(state.unitGroup, team);
                        UnityEngine.Debug.Log($"<SkirmishTest> Captured {name} by team: {team.ToString()}");
                    }
                    else
                    {
                        state.unitGroup.captureTimer = (int)(Multiplayer.instance.timeUntilCaptureZeppelin) * GameLogic.serverFPS;
                        state.unitGroup.capturingTeam = team;
                        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureZeppelinGroupEvent(this.state.unitGroup, team, true));
                    }
                }
            }
        }
    }
    #endregion

    #region ManageDamage
    /// <summary>
    /// When the countdown crosses zero, gun, engine and track damage clear together and the
    /// countdown is clamped to 0, which lets CanUseRepairKit allow another use.
    /// </summary>
    void UpdateRepairKitUsage()
    {
        if (state.repairKitUsingCountdown <= 0.0f)
            return;
        state.repairKitUsingCountdown -= GameLogic.serverFrameTime;
        if (state.repairKitUsingCountdown <= 0.0f)
        {
            state.gunDamaged = false;
            state.engineDamaged = false;
            state.trackDamaged = false;
            state.repairKitUsingCountdown = 0f;
        }
    }
    #endregion
    /// <summary>
    /// Counts down to 0 and stops there; nothing happens at zero in this method.
    /// </summary>
    void UpdatDisableGunnersTimer()
    {
        if (this.tempDisableGunnersTimer > 0.0f)
        {
            this.tempDisableGunnersTimer -= GameLogic.serverFrameTime;
            if (this.tempDisableGunnersTimer < 0.0f)
                this.tempDisableGunnersTimer = 0.0f;
        }
    }

    // update the hidden reserve cave, unit will auto unload after the enemy left
    void UpdateHiddenReserveCave()
    {
        // The timer drops by 1 per call, not by frame time, so after a reset to 20 the work below
        // runs on every 21st call.
        if (state.isDumb)
            return;

        if (!Utils.HasFlag(prototype.auxType, AuxiliaryType.HiddenReserveCave))
            return;

        if (this.crewManager.units.Count == 0)
        {
            return;
        }

        if (hiddenReserveTimer > 0.0f)
        {
            hiddenReserveTimer--;
            return;
        }

        hiddenReserveTimer = 20.0f;
        // Unload mode releases one crew member per cycle, first in the list; once the crew is
        // empty both flags clear and the cave watches again.
        if (hiddenReseveCaveUnloadAll)
        {
            this.crewManager.UnloadUnit(this.crewManager.units[0]);
            if (this.crewManager.units.Count == 0)
            {
                hiddenReseveCaveUnloadAll = false;
                hiddenReseveCaveEnemyDetected = false;
            }

            return;
        }

        // Defensive behaviour stops detection, so a defensive cave unloads only if unload mode was
        // already set.
        if (state.behaviour == UnitState.Behaviour.Defensive || hiddenReseveCaveUnloadAll)
            return;

        // Vehicles count as threats only when some soldier inside has AP ammo, grenades, AT
        // grenades, panzerfausts or satchel charges; infantry always count.
        bool soldierHasAmmo = false;
        foreach (ServerUnit soldier in this.crewManager.units)
        {
            if (soldier.state.resources.ammoAP > 0.0f || soldier.state.resources.grenade > 0 ||
                soldier.state.resources.grenadeAT > 0 || soldier.state.resources.panzerfaust > 0 ||
                soldier.state.resources.satchelCharge > 0)
            {
                soldierHasAmmo = true;
                break;
            }
        }

        var aroundUnits = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround((Vec2)ServerPosition, 10.0f);

        // With the two flags below this forms a latch: a cycle that sees an enemy within 10 units
        // sets the detected flag, and a later cycle that sees none switches to unload mode, so
        // soldiers come out only after an enemy has come and gone.
        bool hasEmeny = false;
        foreach (ServerUnit unit in aroundUnits)
        {
            if (unit.IsNeutral())
                continue;

            if (unit.prototype.type != UnitType.Infantry && (!unit.IsGroundVehicle() || !soldierHasAmmo))
                continue;

            if (unit.GetUnitAlignment(state.player) != Unit.UnitAlignment.Enemy)
                continue;

            hasEmeny = true;
            break;
        }

        // store the frame count data for the enemy detection
        if (!hiddenReseveCaveEnemyDetected && hasEmeny)
            hiddenReseveCaveEnemyDetected = true;

        // if the enemy is not around in the future frame, unload the soldier in the hidden cave
        if (hiddenReseveCaveEnemyDetected && !hasEmeny)
            hiddenReseveCaveUnloadAll = true;
    }
    /// <summary>
    /// True only strictly between 2.5 and 30 units from the driver's command target, measured in
    /// three dimensions.
    /// </summary>
    bool IsBanzaiChargeInChargeRange()
    {
        if (currentDriver.currentCommand == null || currentDriver.currentCommand.command.targetUnit == null)
        {
            return false;
        }
        float dist = (currentDriver.currentCommand.command.targetUnit.ServerPosition - this.ServerPosition).magnitude;
        return dist < 30f && dist > 2.5f;
    }

    /// <summary>
    /// Voice-over fires only on transitions: Acknowledge when a charge starts, Success when it
    /// stops for any reason, including the target leaving the range band.
    /// </summary>
    void UpdateBanzaiCharge()
    {
        bool currentBanzaiChargeStarted = IsBanzaiCharge() && IsBanzaiChargeInChargeRange();
        //check if banzai charge state changed, if so generate voice over events 
        if (isBanzaiChargeStarted != currentBanzaiChargeStarted)
        {
            if (currentBanzaiChargeStarted)
            {
                AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, false));
            }
            else
            {
                AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live, false));
            }
            isBanzaiChargeStarted = currentBanzaiChargeStarted;
        }
    }

    /// <summary>
    /// Zero or below is inactive; once a positive countdown expires, hp is set to 0 on that tick.
    /// </summary>
    void UpdateSelfDestrucion()
    {
        if (selfDestructionCountdown <= 0.0f)
            return;
        selfDestructionCountdown -= GameLogic.serverFrameTime;
        if (selfDestructionCountdown <= 0.0f)
            state.hp = 0.0f;
    }

    /// <summary>
    /// Unloads when the countdown runs out, or earlier on any tick the unit is in combat; setting
    /// -1 disarms it so this happens once.
    /// </summary>
    void UpdateUnloadUnitsCountdown()
    {
        if (state.UnloadUnitsCountdown <= 0.0f)
            return;
        state.UnloadUnitsCountdown -= GameLogic.serverFrameTime;

        bool shouldUnload = state.UnloadUnitsCountdown <= 0.0f || !state.isOutOfCombat;

        if (!shouldUnload)
            return;

        state.UnloadUnitsCountdown = -1.0f;

        UnitGroup unitGroupUsed = unitGroup;

        List<ServerUnit> unloadedUnits = new List<ServerUnit>();

        // UnloadPassengers fills unloadedUnits, which then receive the group's current command
        // before the callback runs.
        this.crewManager.UnloadPassengers(unloadedUnits);

        //This is to controll situation when apc unloads its passengers and group/apcTowing are not able to properly handle this situation when issue moveto command
        if (unitGroupUsed != null)
            unitGroupUsed.ExecuteCurrentCommandOnNewUnits(unloadedUnits);

        if (unloadCountdownFinishedCallback != null)
            unloadCountdownFinishedCallback(this);

        if (IsIdleAPC() && unitGroup != null && unitGroup.IsMainSkirmishGroup())
            unitGroup.APCTowing.HandleAPCGettingIdle(this);
    }

    /// <summary>
    /// Computer players only. A unit is broken down while its track is damaged, it is immersed, or
    /// it has no fuel; the command active at onset is saved once. Recovery waits while
    /// fuelLoaderUnit is set.
    /// </summary>
    void CheckBreakdown()
    {
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(state.player))
            return;

        if (state.trackDamaged || state.sinkState == UnitState.SinkState.Immerse || IsOutOfFuel(0.0f))
        {
            if (!isBrokenDown)
            {
                storedCommandBeforeBreakdown = currentCommand;

                isBrokenDown = true;
            }
        }
        else if (fuelLoaderUnit == null)
        {
            if (isBrokenDown)
                OnFixedBreakdown();
            isBrokenDown = false;
        }
    }

    /// <summary>
    /// A unit in a typed group takes the group's current command; otherwise the command saved by
    /// CheckBreakdown is re-executed if there is one.
    /// </summary>
    void OnFixedBreakdown()
    {
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(state.player))
            return;

        if (unitGroup != null && unitGroup.type != UnitGroup.UnitGroupType.None)
        {
            unitGroup.ExecuteCurrentCommandOnNewUnit(this);
        }
        else
        {
            if (storedCommandBeforeBreakdown != null)
                ExecuteCommand(storedCommandBeforeBreakdown);
        }
    }

    bool CanUseRepairKit()
    {
        return state.resources.repairkit && state.repairKitUsingCountdown <= 0.0f;
    }

    /// <summary>
    /// Also covers the AI's wait before issuing UseRepairkit, so ManageIntegrityProblems treats a
    /// pending kit use as in progress.
    /// </summary>
    bool IsUsingRepairKit()
    {
        return state.repairKitUsingCountdown > 0.0f || repairKitUsageDelay > 0.0f;
    }

    internal bool CanMove()
    {
        return currentDriver != null && currentDriver.CanMove() && crewManager.HasDriver() && !state.isFortified && !currentDriver.IsIndependentlyStationary();
    }

    internal bool CanTurn()
    {
        // Same as CanMove without IsIndependentlyStationary, so a unit may turn while unable to
        // move.
        return currentDriver != null && currentDriver.CanTurn() && crewManager.HasDriver() && !state.isFortified;
    }

    /// <summary>
    /// Called on a crew member and decides for its ownerUnit. False while the vehicle moves or
    /// turns at all; true when it is fully out of ammo with a supply need; otherwise true only if
    /// it cannot move or turn and its armed gunners have targets but none usable, or none has a
    /// target while a visible enemy is near this unit.
    /// </summary>
    internal bool ShouldUseSelfProtection()
    {

        if (ownerUnit == null)
            return false;

        if (!ownerUnit.CanCrewUseSelfProtection())
            return false;

        if (ownerUnit.state.currentDriverState.movementSpeed != 0.0f || ownerUnit.state.currentDriverState.turningSpeed != 0.0f)
            return false;

        // mission abort 
        bool isOutOfAmmoWithSupplyAvailable = ownerUnit.IsFullyOutOfAmmo() && ownerUnit.GetRequiredAmmoSupply() > 0;

        if (isOutOfAmmoWithSupplyAvailable)
        {
            return true;
        }

        if (ownerUnit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && ownerUnit.state.isBusy)
            return false;

        bool canMove = ownerUnit.CanMove();
        bool canTurn = ownerUnit.CanTurn();

        // if the white can turn, don't trigger self protection mode
        if (!canMove || !canTurn)
        {
            bool hasTarget = false;
            bool hasValidTarget = false;
            // Only gunners with ammo count. A target is usable if the vehicle can turn or the
            // turret covers it; an immobile vehicle also rejects targets inside the gunner's
            // minimum range, so a track-damaged tank targeting an enemy at 20 with minimum range
            // 50 returns true.
            for (int i = 0, e = ownerUnit.gunners.Length; i < e; ++i)
            {
                Gunner gunner = ownerUnit.gunners[i];

                if (gunner.serverWeapon.GetAmmoCount() == 0)
                    continue;

                if (gunner.CurrentCommand != null && gunner.CurrentCommand.TargetUnit != null && gunner.CurrentCommand.CommandType != UnitCommandType.Stop)
                {
                    hasTarget = true;

                    if (canTurn || gunner.CanTurretHandleTarget((Vec2)gunner.CurrentCommand.TargetPoint))
                    {
                        if (!canMove && (ownerUnit.ServerPosition - gunner.CurrentCommand.TargetUnit.ServerPosition).magnitude < gunner.GetMinRange())
                            continue;

                        hasValidTarget = true;
                    }
                }
            }

            if (hasTarget && !hasValidTarget)
            {
                return true;
            }
            else if (!hasTarget && HasEnemyAround())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only visible, non-neutral enemies in this unit's proximity list count; null entries are
    /// skipped.
    /// </summary>
    bool HasEnemyAround()
    {
        List<ServerUnit> units = proximity.proximityUnits;
        for (int i = 0, e = units.Count; i < e; ++i)
        {
            ServerUnit unit = units[i];
            if (unit == null) continue;
            if (unit.IsNeutral()) continue;
            if (unit.GetUnitAlignment(state.player) != Unit.UnitAlignment.Enemy) continue;
            if (!unit.IsVisible(state.player)) continue;
            return true;
        }

        return false;
    }

    void UpdateUnitAI()
    {
        if (state.isDumb)
            return;

        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(state.player))
            return;

        if (!IsAlive())
            return;

        if (IsAbandoned())
            return;

        if (IsGroundVehicle())
        {
            UpdateEliteBehaviours();
            ManageIntegrityProblems();
        }
        else if (IsInfantry())
        {
            UpdateHeavyGunnerAI();
        }
    }

    void UpdateEliteBehaviours()
    {
        // Enabled for elite units, and in multiplayer for any unit of a Hard computer player; when
        // disabled unitToFaceAgainst is cleared.
        bool isEnabled = state.elite;

        if (!isEnabled && Multiplayer.instance.IsMultiplayerGame)
        {
            Player player = GetPlayer();
            if (player != null && player.control == Player.ControlType.Computer && player.aiStrength == Player.AIStrength.Hard)
            {
                isEnabled = true;
            }
        }

        if (!isEnabled)
        {
            unitToFaceAgainst = null;
            return;
        }

        UpdateSmokeGrenadeUsage();
        UpdateUnitToFaceAgainst();
    }

    void UpdateUnitToFaceAgainst()
    {
        if (prototype.subtype != Subtype.LightTank && prototype.subtype != Subtype.MediumTank && prototype.subtype != Subtype.HeavyTank)
            return;

        // Tanks scan once every 10 frames, staggered by unitIdx: unitIdx 3 scans on frames 7, 17,
        // 27.
        bool shouldCheck = (MonoBehaviourSingleton<GameLogic>.instance.frameCount + this.unitIdx) % 10 == 0;
        if (!shouldCheck)
            return;

        // Picks the hostile unit whose gunner aiming at this tank has the highest GetPriorityDPS,
        // counting only gunners with ammo and an attacking weapon; the strict comparison means a
        // DPS of 0 never selects one.
        float mostDps = 0.0f;
        ServerUnit biggestDpsUnit = null;
        for (int u = 0, unitCount = proximity.proximityUnits.Count; u < unitCount; ++u)
        {
            ServerUnit cUnit = proximity.proximityUnits[u];
            if (!CheckHostileConditions(cUnit, this))
                continue;

            for (int i = 0, e = cUnit.GetGunnerCount(); i < e; ++i)
            {
                Gunner gunner = cUnit.GetGunner(i);
                if (gunner.CurrentCommand == null || gunner.CurrentCommand.TargetUnit != this)
                    continue;
                if (gunner.serverWeapon.GetAmmoCount() == 0)
                    continue;
                WeaponPrototype weapon = gunner.weaponInfo;
                if (!weapon.IsAttackingType())
                    continue;

                float gunnerDps = gunner.GetPriorityDPS(this);

                if (gunnerDps > mostDps)
                {
                    mostDps = gunnerDps;
                    biggestDpsUnit = cUnit;
                }
            }
        }

        // Overwritten on each scan, becoming null when nobody aims at this tank; a turn in place
        // is requested only when the driver has no command or is stopped.
        unitToFaceAgainst = biggestDpsUnit;
        if (unitToFaceAgainst != null && this.currentDriver != null)
        {
            if (this.currentDriver.currentCommand == null || (this.currentDriver.currentCommand.command != null && this.currentDriver.currentCommand.command.commandType == UnitCommandType.Stop))
            {
                this.currentDriver.RequestMove(new UnitCommand(UnitCommandType.TurnToDirInPlace), this);
            }
        }
    }

    /// <summary>
    /// While the cooldown runs nothing else is checked. In combat a grenade is used when hp drops
    /// below the threshold times 0.01, so a threshold of 30 triggers below 0.3, and the cooldown
    /// restarts then.
    /// </summary>
    void UpdateSmokeGrenadeUsage()
    {
        if (smokeGrenadeUsageCooldown > 0f)
        {
            smokeGrenadeUsageCooldown -= GameLogic.serverFrameTime;
            return;
        }

        if (state.resources.smokeGrenade == 0)
            return;

        if (!state.isOutOfCombat && state.hp < 0.01f * SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageHPThreshold)
        {
            smokeGrenadeUsageCooldown = SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageCooldown;

            ExecuteCommand(new UnitCommand(UnitCommandType.UseSmokeGrenade));
        }
    }

    /// <summary>
    /// Chooses how a damaged or unsupplied computer vehicle reacts: wait to stop, use a repair kit
    /// after a delay, wait for a supply unit, or unload its crew to carry on its movement. Each
    /// early return keeps the crew inside.
    /// </summary>
    void ManageIntegrityProblems()
    {
        // - overall list -
        // mission abort
        // track fix trackjack
        // out of ammo
        // use repairkit
        // self protection mode
        // out of range
        // blockade by a unit

        bool shouldCallSupply = false;


        bool outOfIntegrity = state.engineDamaged || state.trackDamaged || state.gunDamaged;

        // mission abort
        bool isOutOfAmmoWithSupplyAvailable = IsFullyOutOfAmmo() && GetRequiredAmmoSupply() > 0;
        bool isOutOfFuelWithSupplyAvailable = IsOutOfFuel(0.0f) && GetRequiredFuelSupply() > 0.0f;

        // track fix trackjack & mission abort
        if (state.trackDamaged || isOutOfFuelWithSupplyAvailable)
        {
            // A vehicle with broken tracks or no fuel that is still moving does nothing this tick,
            // including the repair kit step.
            if (currentDriver != null && currentDriver.syncState.velocity.magnitude > 0.0f)
                return;
        }

        if (outOfIntegrity)
        {
            // out of ammo & use repairkit
            if (CanUseRepairKit())
            {
                // Two stages: the first tick arms repairKitUsageDelay, later ticks count it down
                // and issue UseRepairkit when it expires. shouldCallSupply stays true throughout,
                // ending the method below.
                shouldCallSupply = true;
                if (repairKitUsageDelay <= 0.0f)
                    repairKitUsageDelay = SkillSystemPrototype.instance.skillParams.repairKitAIUseDelay;
                else
                {
                    repairKitUsageDelay -= GameLogic.serverFrameTime;
                    if (repairKitUsageDelay <= 0.0f)
                    {
                        ExecuteCommand(new UnitCommand(UnitCommandType.UseRepairkit));
                        repairKitUsageDelay = 0.0f;
                    }
                }
            }
        }

        if (state.blockedAutoUnload)
            return;

        // self protection mode & out of range        
        if (shouldCallSupply)
            return;

        if (!state.isOutOfCombat && !state.gunDamaged && !isOutOfAmmoWithSupplyAvailable)
            return;

        // Engine damage alone never gets past this check.
        if (!state.trackDamaged && !state.gunDamaged && !isOutOfFuelWithSupplyAvailable && !isOutOfAmmoWithSupplyAvailable)
            return;

        // Any gunner with a valid command and ammo keeps the crew inside; the default primary
        // gunner is ignored when the gun is damaged.
        for (int i = 0, e = this.gunners.Length; i < e; ++i)
        {
            if (i == defaultPrimaryGunnerIndex && state.gunDamaged)
                continue;

            if (this.gunners[i].CurrentCommand != null && this.gunners[i].CurrentCommand.IsValid() && this.gunners[i].serverWeapon.GetAmmoCount() > 0)
                return;
        }

        // blockade by a unit
        for (int i = 0, e = proximity.proximityUnits.Count; i < e; ++i)
        {
            // A living supply or repair unit nearby that can serve the current needs, or an
            // incoming skirmish support unit, means the vehicle waits for help.
            ServerUnit proxUnit = proximity.proximityUnits[i];

            if (!proxUnit.IsAlive() || proxUnit.IsAbandoned()) continue;

            if (proxUnit.prototype.subtype.Equals(Subtype.Supply) || proxUnit.prototype.subtype.Equals(Subtype.Repair))
            {
                if (proxUnit.CanSupplyTarget(this, outOfIntegrity, isOutOfAmmoWithSupplyAvailable, isOutOfFuelWithSupplyAvailable))
                {
                    shouldCallSupply = true;
                    break;
                }
            }
        }

        if (!shouldCallSupply && state.incomingSkirmishSupportUnit != null)
        {
            shouldCallSupply = true;
        }

        if (shouldCallSupply || IsUsingRepairKit())
            return;

        // && binds tighter than ||, so either the command saved at breakdown or the current one
        // being a movement is enough. Only broken tracks or missing fuel lead to unloading; gun
        // damage or lack of ammo never do.
        bool canContinue = false;
        if (state.trackDamaged || isOutOfFuelWithSupplyAvailable)
        {
            if (isBrokenDown && storedCommandBeforeBreakdown != null && storedCommandBeforeBreakdown.IsMovementType() ||
                currentCommand != null && currentCommand.IsMovementType())
                canContinue = true;
        }


        if (!canContinue)
            return;

        UnloadAndContinueCommand();
    }

    /// <summary>
    /// Elite crews leave lying down and start the self-destruct countdown, others standing. A typed
    /// group reissues its command; otherwise each unit takes the non-Stop pre-breakdown command
    /// when broken down, else a non-Stop current command.
    /// </summary>
    private void UnloadAndContinueCommand()
    {
        // if the unit is a unit group, take the next command 

        if (unitGroup != null && unitGroup.type != UnitGroup.UnitGroupType.None)
        {
            UnitGroup unitGroupUsed = unitGroup;
            List<ServerUnit> unloadedUnits = new List<ServerUnit>();
            if (state.elite)
            {
                crewManager.UnloadAllUnit(unloadedUnits, UnitState.Stance.Lying);

                this.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
            }
            else
            {
                crewManager.UnloadAllUnit(unloadedUnits, UnitState.Stance.Standing);
            }

            unitGroupUsed.ExecuteCurrentCommandOnNewUnits(unloadedUnits);
        }
        else
        {
            List<ServerUnit> unloadedUnits = new List<ServerUnit>();
            if (state.elite)
            {
                crewManager.UnloadAllUnit(unloadedUnits, UnitState.Stance.Lying);

                this.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
            }
            else
            {
                crewManager.UnloadAllUnit(unloadedUnits, UnitState.Stance.Standing);
            }

            foreach (ServerUnit unit in unloadedUnits)
            {

                if (isBrokenDown && storedCommandBeforeBreakdown != null && storedCommandBeforeBreakdown.commandType != UnitCommandType.Stop)
                {
                    unit.ExecuteCommand(storedCommandBeforeBreakdown);
                }
                else if (currentCommand != null && currentCommand.commandType != UnitCommandType.Stop)
                {
                    unit.ExecuteCommand(currentCommand);
                }
            }
        }
    }

    /// <summary>
    /// True as soon as a gunner of the matching manager type has the target in targeting range for
    /// a need that is set; with all needs false it is false.
    /// </summary>
    bool CanSupplyTarget(ServerUnit targetUnit, bool needsRepair, bool needsAmmo, bool needsFuel)
    {
        for (int i = 0, e = gunners.Length; i < e; ++i)
        {
            GunnerType gunnerType = gunners[i].weaponInfo.gunnerType;
            if (needsAmmo && gunnerType == GunnerType.AmmoSupplyManager && gunners[i].IsInTargetingRange(targetUnit)) return true;
            if (needsFuel && gunnerType == GunnerType.FuelSupplyManager && gunners[i].IsInTargetingRange(targetUnit)) return true;
            if (needsRepair && gunners[i].weaponInfo.gunnerType == GunnerType.RepairManager && gunners[i].IsInTargetingRange(targetUnit)) return true;
        }

        return false;
    }
}
