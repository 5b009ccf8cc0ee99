/*
 * Server-side ServerUnit logic deciding what other players can see, hear and identify of a unit,
 * plus ice trampling, waiting for a movement group, unload and patrol orders, and the factory
 * purchase pipeline. For purchases, PrepareItemToBuy takes prestige up front into a per-player
 * prepared order, ConfirmBuying hands that order to TryToBuyOrder, which either buys at once or
 * queues it in buyingOrders for UpdateFactory to drain after the cooldown. BuyOrder creates the
 * units and crews, DeliverOrder calls a train or landing craft and records it in unitDeliveries,
 * and OnBoughtUnitArrived moves the arrivals into their target groups. InitFactory must fill
 * preparedOrderByPlayer before any order is prepared, and the Update methods count timers down by
 * GameLogic.serverFrameTime each server frame.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using Kite;
using DeferrableCalls;

public partial class ServerUnit
{
    /// <summary>
    /// Hooks the shared aircraft completion delegate onto the command only when the mission has an
    /// aircraft listener; the plain assignment replaces any delegate already set on the command.
    /// </summary>
    void AddAircraftListener(UnitCommand ucmd)
    {
        if (Mission.instance.aircraftlistener != null)
        {
            ucmd.CompletionDelegate = aircraftCommandDelegate;
        }
    }

    /// <summary>
    /// Same pattern as AddAircraftListener but for the aircraft action listener; it also overwrites
    /// any existing completion delegate.
    /// </summary>
    void AddAircraftActionListener(UnitCommand ucmd)
    {
        if (Mission.instance.aircraftActionlistener != null)
        {
            ucmd.CompletionDelegate = aircraftActionDelegate;
        }
    }

    /// <summary>
    /// Builds and executes a command that follows the given spline, with blocking and flags derived
    /// from the move mode; a null path makes the call do nothing.
    /// </summary>
    internal void SetPatrolPath(UnitCommandType cmd, SplineData path, MoveMode moveMode, MovementGroup group = null, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        if (path == null)
            return;

        var ucmd = new UnitCommand(cmd);
        ucmd.spline = path;
        // The move mode maps to a block override that replaces the command's own, while its flags
        // are OR-ed in so bits already set by the UnitCommand constructor stay set.
        ucmd.blockOverride = UnitGroup.GetBlockOverride(moveMode);
        ucmd.flags |= UnitGroup.GetCommandFlags(moveMode);
        ucmd.group = group;
        if (completionDelegate != null)
        {
            // Added with += so it chains after any delegate the command already carries instead of
            // replacing it.
            ucmd.CompletionDelegate += completionDelegate;
        }
        ExecuteCommand(ucmd);
    }

    // Check if we can deploy a foxholes on target position.
    bool CanDig(Vec2 target)
    {
        // A foxhole fits only if all four checks pass: the target is Field terrain, the block map
        // has none of the listed flags within the foxhole radius, no deployable blocker stands
        // there, and no infantry unit is within that radius.
        var foxholeRadius = DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize;
        var isField = TerrainManager.Instance.GetTerrainType(target) == SurfaceTypes.TerrainType.Field;
        var blockFree = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(target, foxholeRadius,
            BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle |
            BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Ice);
        var unitBlockerFree = GameLogic.instance.deployableUnitBlockHandler.IsBlockFree(this, target, foxholeRadius);
        var noUnitsAround = 0 == GameLogic.instance.unitGrid.GetAllUnitsAroundFiltered(target, foxholeRadius, UnitType.Infantry, Subtype.None, AuxiliaryType.None).Count;
        return unitBlockerFree && blockFree && noUnitsAround && isField;
    }

    /// <summary>
    /// Buildings unload their whole crew standing at the target; watercraft first sail to a shore
    /// point and deploy cargo on arrival; any other unit type does nothing here.
    /// </summary>
    void ExecuteUnloadToPoint(Vector3 target)
    {
        if (IsBuilding())
        {
            crewManager.UnloadAllUnit(target, null, UnitState.Stance.Standing);
        }
        else if (IsWatercraft())
        {
            // A watercraft only reacts when the target is not deep water, so ordering an unload
            // onto open sea is silently ignored.
            if (!TerrainManager.Instance.IsDeepWater(target, true))
            {
                SplineData shorelinespline = Ocean.Instance.shoreSplineData;
                Vec2 shorelineUnloadPoint;
                Vec2 shorelineUnloadDir;
                if (shorelinespline != null)
                {
                    // With a shore spline, the unload point is the spline point nearest the
                    // target, then adjusted by FindNearestValidPoint with a 2.0 search value and
                    // the listed block flags.
                    Vec2 closestShoreLinePoint = shorelinespline.GetClosestPoint2D(target);
                    Path path = new Path();
                    closestShoreLinePoint = path.FindNearestValidPoint(closestShoreLinePoint, 2.0f,
                        BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle |
                        BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Land, null);
                    // The closest node index is clamped to the last vertebra so GetVertebra never
                    // reads past the end of the spline; that vertebra's rib gives the landing
                    // heading.
                    int shoreFront = Mathf.Min(shorelinespline.GetClosestNode(closestShoreLinePoint),
                        shorelinespline.GetVertebraCount() - 1);
                    Vertebra v = shorelinespline.GetVertebra(shoreFront);
                    shorelineUnloadPoint = closestShoreLinePoint;
                    shorelineUnloadDir = v.rib;
                }
                else
                {
                    Path path = new Path();
                    shorelineUnloadPoint = path.FindNearestValidPoint(target, 2.0f,
                        BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle |
                        BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Land, null);
                    // Without a shore spline the heading points from the valid shore point toward
                    // the target.
                    shorelineUnloadDir = (Vec2)target - shorelineUnloadPoint;
                    // A squared length under 5 means the two points are less than about 2.24 units
                    // apart, too short to give a reliable heading.
                    if (shorelineUnloadDir.sqrMagnitude < 5.0f)
                    {
                        //too close from shore, just use dir to go further
                        shorelineUnloadDir = shorelineUnloadPoint - (Vec2)ServerPosition;
                    }
                }

                // The boat moves to the shore point facing the computed heading; the range of half
                // the unit size lets it count as arrived once its hull is that close.
                UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir, shorelineUnloadPoint,
                    Angle.FromDir(shorelineUnloadDir), 5.0f);
                cmd.range = prototype.unitSize * 0.5f;
                // Cargo deploys on arrival only if the unit still has a cargo manager that can
                // unload, so a boat emptied on the way does not issue DeployCargo.
                cmd.CompletionDelegate = (unit, command) =>
                {
                    if (unit.cargoManager != null && unit.cargoManager.CanUnload())
                    {
                        unit.ExecuteCommand(new UnitCommand(UnitCommandType.DeployCargo));
                    }
                };

                ExecuteCommand(cmd);
            }
        }
    }

    internal bool IsStopped()
    {
        bool stop = state.currentDriverState.isMoving == false;
        return stop;
    }

    /// <summary>
    /// Checks run from cheapest and most absolute to most specific, so the order matters:
    /// structures and huge units are always visible, own and allied units always visible, smoke
    /// hides the unit from everyone else, and only then do fog and proximity decide.
    /// </summary>
    internal bool IsVisible(PlayerId otherPlayer)
    {
        if (IsStructure() || IsHugeUnit())
        {
            return true;
        }

        Unit.UnitAlignment ua = GetUnitAlignment(otherPlayer);
        if (ua == Unit.UnitAlignment.Own || ua == Unit.UnitAlignment.Allied)
        {
            return true;
        }

        // Smoke is checked after alignment, so a smoked unit stays visible to its owner and allies
        // but hidden from all others.
        if (state.smokeAffectionTimer > 0.0f)
        {
            return false;
        }

        // Airborne aircraft and mines skip the point visibility test and rely only on proximity
        // detection.
        if (IsAirborneAircraft() || isMine2Unit)
        {
            return proximity.CanBeSeenByPlayer(otherPlayer);
        }

        // A module attached to an owner inherits the owner's visibility, recursively through
        // IsVisible on the owner.
        if (IsModule() && HasOwner())
        {
            return ownerUnit.IsVisible(otherPlayer);
        }

        // A locked child is judged at its owner's position, so e.g. a crewman inside a vehicle is
        // visible exactly where the vehicle is.
        Vector3 seenPosition = IsLockedChild() ? ownerUnit.ServerPosition : ServerPosition;
        bool bPositionVisible = VisibilitySystem.Instance.IsPointVisibleByPlayer(seenPosition, otherPlayer);
        if (bPositionVisible == false)
        {
            return false;
        }

        // Even when the position is in the player's sight, the unit must still pass proximity
        // detection, which is where stealth ranges take effect.
        return proximity.CanBeSeenByPlayer(otherPlayer);
    }

    internal bool IsHeard(PlayerId otherPlayer)
    {
        return proximity.CanBeHeardByPlayer(otherPlayer);
    }

    // ignores silence and max hearing range limitations
    internal bool CanBeHeardForFeedback(PlayerId otherPlayer)
    {
        return proximity.CanBeHeardForFeedbackByPlayer(otherPlayer);
    }

    /// <summary>
    /// Neutral checks come before ownership, so a hidden reserve cave, a neutral target or an
    /// unloaded carrier reads as Neutral even to its own player.
    /// </summary>
    internal Unit.UnitAlignment GetUnitAlignment(PlayerId otherPlayer)
    {
        if (prototype.auxType == AuxiliaryType.HiddenReserveCave || state.isNeutralTarget)
        {
            return Unit.UnitAlignment.Neutral;
        }

        if (IsCarrier() && state.isCargoUnloaded)
        {
            return Unit.UnitAlignment.Neutral;
        }

        // buildings are owned but can be seen/shot by neutral players when not captured yet or abandoned
        if (IsBridgeOrObstacle() || IsAbandoned() || IsDestroyableObject() || (IsCaptureable() && state.captureState <= 0.0f))
        {
            if (!Utils.HasFlag(prototype.auxType, AuxiliaryType.PlayerOwned))
            {
                return Unit.UnitAlignment.Neutral;
            }
        }

        // Own is tested before Allied, so a player is never reported as allied with themself.
        if (state.player == otherPlayer)
        {
            return Unit.UnitAlignment.Own;
        }

        if (GameLogic.instance.IsAlly(state.player, otherPlayer))
        {
            return Unit.UnitAlignment.Allied;
        }

        // A non-shooting enemy building looks Neutral unless its model is visible to the player
        // and proximity has identified it; once it shoots it is always Enemy.
        if (IsBuilding() && !state.isShooting)
        {
            BuildingServerModel building = (BuildingServerModel)serverModel;
            if (!building.isVisibleByPlayer(otherPlayer) || !proximity.IsIdentifiedByPlayer(otherPlayer))
            {
                return Unit.UnitAlignment.Neutral;
            }
        }

        return Unit.UnitAlignment.Enemy;
    }

    /// <summary>
    /// Returns the distance within which enemies can spot this unit, scaled by weather; a negative
    /// value means no stealth limit applies, which IsInStealth treats as not stealthy, and 0 means
    /// it cannot be spotted by range at all.
    /// </summary>
    internal float GetDetectionRange()
    {
        // Read before the early returns, but only applied to the mine range and the terrain and
        // nature values further down.
        float weatherSightRangeMultiplier = WeatherControl.Instance.currentWeatherSetup.sightRangeMultiplier;
        if (IsStructure())
        {
            return -1.0f;
        }

        if (GetUnitType() == UnitType.Mine)
        {
            return 25.0f * weatherSightRangeMultiplier;
        }

        // Inside a building, a unit away from the windows cannot be spotted (0) while one at a
        // window has no stealth (-1).
        if (IsInBuilding())
        {
            if (IsAtBuildingWindow() == false)
            {
                return 0.0f;
            }
            else
            {
                return -1.0f;
            }
        }
        else if (IsInAircraft())
        {
            return 0.0f;
        }

        // On naval levels airborne aircraft have no stealth range.
        if (IsAirborneAircraft() && TerrainManager.Instance.isNavalLevel)
        {
            return -1.0f;
        }

        // Any unit with an owner, other than those handled above, reuses the owner's range.
        if (HasOwner())
        {
            return ownerUnit.GetDetectionRange();
        }

        // stealth
        DetectionType detectionType = prototype.detectionType;
        // A vehicle whose driver breaks stealth loses it outright unless camouflaged, in which
        // case it switches to the weaker CamouflagedVehicleVisible detection type.
        if (detectionType == DetectionType.Vehicle)
        {
            bool breaking = currentDriver != null && currentDriver.BreaksVehicleStealth();
            if (state.camouflage)
            {
                detectionType = breaking ? DetectionType.CamouflagedVehicleVisible : DetectionType.CamouflagedVehicle;
            }
            else if (breaking == true)
            {
                return -1.0f;
            }
        }
        // Requires camouflage, and then either being infantry or having the ExtendedCamouflage
        // skill while standing still and out of combat; the && inside the inner parentheses binds
        // tighter than the ||.
        bool stealth = state.camouflage &&
            ((prototype.type == UnitType.Infantry ||
            (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.ExtendedCamouflage, prototype.subtype)
            && !state.currentDriverState.isMoving
            && state.isOutOfCombat)));

        // Terrain supplies the base range for the detection type and stealth state at the unit's
        // position.
        float terrainStealth = TerrainManager.Instance.GetDetectionRange(ServerPosition, detectionType, stealth);

        float natureStealth = -1.0f;
        // Nature stealth only applies out of combat and while no enemy has detected the unit; -1
        // means it adds no cap.
        if (state.isOutOfCombat && !proximity.IsDetectedByEnemy())
        {
            float maxSnow;
            if (IsInfantry() && state.stance == UnitState.Stance.Lying)
            {
                maxSnow = ServerModel.GetMaxSnow(this);
                // Lying infantry gets 22 while its snow layer is below the maximum and 18 once
                // fully snow-covered, so full cover makes it harder to spot.
                natureStealth = state.snowLayerStrength < (maxSnow - float.Epsilon) ?
                    22.0f :
                    18.0f;
            }
            else if (IsGroundVehicle())
            {
                maxSnow = ServerModel.GetMaxSnow(this);
                // Ground vehicles get a 35 cap only when fully covered in snow; partly covered
                // ones get none.
                natureStealth = state.snowLayerStrength < (maxSnow - float.Epsilon) ?
                    -1.0f :
                    35.0f;
            }

            // The underground flag overrides any snow value with the short range of 10.
            bool underground = Utils.HasFlag(prototype.auxType, AuxiliaryType.HiddenReserveCave);
            if (underground)
            {
                natureStealth = 10.0f;
            }
        }

        // Both values are scaled before combining; with a positive multiplier a -1 stays negative,
        // so the no-cap marker survives the scaling.
        terrainStealth *= weatherSightRangeMultiplier;
        natureStealth *= weatherSightRangeMultiplier;

        // The tighter of the two caps wins. Example: terrain 30 and nature 22 in weather 0.5 give
        // 15 and 11, so the result is 11; with nature at -1 the result is simply 15.
        if (natureStealth < 0.0f)
        {
            return terrainStealth;
        }
        if (terrainStealth < 0.0f)
        {
            return natureStealth;
        }

        return Mathf.Min(terrainStealth, natureStealth);
    }

    // check if unit can hear it self for feedback
    internal bool CanHearForFeedback()
    {
        // Suffering units and units with an owner never get self feedback; infantry always does,
        // buildings only while crewed, and vehicles only when they tow and have crew.
        if (state.isSuffering)
        {
            return false;
        }

        if (HasOwner())
        {
            return false;
        }

        if (prototype.type == UnitType.Infantry)
        {
            return true;
        }

        if (IsBuilding())
        {
            return crewManager.units.Count > 0;
        }

        // crewed vehicle with towing
        if (prototype.type == UnitType.Vehicle && prototype.towingMode != TowingMode.None && crewManager.units.Count > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only infantry listeners qualify, not while suffering, and a mounted listener only when its
    /// owner tows something; the speaking unit itself is not checked.
    /// </summary>
    internal bool CanBeHeardForFeedbackByUnit(ServerUnit listenerUnit)
    {
        if (listenerUnit.prototype.type != UnitType.Infantry)
        {
            return false;
        }

        if (listenerUnit.state.isSuffering)
        {
            return false;
        }

        if (listenerUnit.HasOwner() && listenerUnit.ownerUnit.prototype.towingMode == TowingMode.None)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Aircraft in flight and zeppelins are never treated as stealthy; for others any non-negative
    /// range from GetDetectionRange counts as stealth.
    /// </summary>
    internal bool IsInStealth(float detectionRange)
    {
        if (IsAirborneAircraft() || IsZeppelin())
        {
            return false;
        }

        return detectionRange >= 0.0f;
    }

    /// <summary>
    /// Units inside a building take the building's behaviour setting, not their own.
    /// </summary>
    internal bool IsDefensive()
    {
        if (IsInBuilding())
        {
            return ownerUnit.state.behaviour == UnitState.Behaviour.Defensive;
        }

        return state.behaviour == UnitState.Behaviour.Defensive;
    }

    /// <summary>
    /// Defensive buildings get a fixed identification range from the shared table; everything else
    /// has no limit.
    /// </summary>
    internal float GetIdentificationRange()
    {
        if (IsBuilding() && state.behaviour == UnitState.Behaviour.Defensive)
        {
            return GameParams.UnitParams.detectionRangesArray[2][2];
        }

        return float.PositiveInfinity;
    }

    /// <summary>
    /// Only armor breaks ice, and the listed light and towed subtypes are excluded even though they
    /// are armor.
    /// </summary>
    internal bool BreaksIce()
    {
        return prototype.type == UnitType.Armor &&
            prototype.subtype != Subtype.LightTank &&
            prototype.subtype != Subtype.AA && prototype.subtype != Subtype.TowedAntiTank &&
            prototype.subtype != Subtype.TowedArtillery &&
            prototype.subtype != Subtype.ReconCar;
    }

    /// <summary>
    /// Terrain effects only run after the unit has moved more than 0.5 units since the last effect
    /// (0.25 is the squared distance), which avoids trampling every frame while stationary.
    /// </summary>
    void ServerUpdateTrample()
    {
        // Trample.
        if (((Vec2)ServerPosition - lastTerrainEffectPos).sqrMagnitude > 0.25f)
        {
            if (TerrainManager.Instance)
            {
                // Trample grass/verticalstuff.
                TerrainManager.Instance.ServerTrample(new InteractionInfo(ServerPosition, prototype.trampleRadius, interactionClass));
            }

            // The reference point is updated only after a real move, so slow drift accumulates
            // until it crosses the threshold.
            lastTerrainEffectPos = ServerPosition;

            // Once the ice timer has expired, every further move breaks ice again at the new
            // position.
            if (state.timeToIceBreak <= 0)
            {
                // Trample ice.
                TerrainManager.Instance.ServerTrample(new InteractionInfo(ServerPosition, 0.5f * prototype.unitSize * waitCheckIdleTimeout, PropInteractionClass.IceBreaker), forceNoSound: brokenIce);
                // After the first break, later ice trampling passes forceNoSound, so the break
                // sound plays once per unit.
                brokenIce = true;
            }
        }

        // The timer logic runs every frame regardless of movement, so a heavy unit parked on ice
        // still breaks it after the countdown.
        if (TerrainManager.Instance && BreaksIce())
        {
            SurfaceTypes.TerrainType terrainType = TerrainManager.Instance.GetTerrainType(ServerPosition);
            if (terrainType == SurfaceTypes.TerrainType.Ice || terrainType == SurfaceTypes.TerrainType.Riverbed)
            {
                // On ice or riverbed the timer counts down and breaks ice the frame it reaches
                // zero; at about 5 seconds a tank sitting still breaks through once.
                if (state.timeToIceBreak > 0)
                {
                    state.timeToIceBreak -= GameLogic.serverFrameTime;
                    if (state.timeToIceBreak <= 0)
                    {
                        TerrainManager.Instance.ServerTrample(new InteractionInfo(ServerPosition, 0.5f * prototype.unitSize * waitCheckIdleTimeout,
                            PropInteractionClass.IceBreaker), forceNoSound: brokenIce);
                        brokenIce = true;
                    }
                }
            }
            else
            {
                // Leaving ice resets the timer to 5 seconds, so each new crossing gets a fresh
                // grace period.
                state.timeToIceBreak = 5.0f;
            }
        }
    }

    /// <summary>
    /// The ExtraMagazine skill raises the magazine by a percentage, truncated toward zero. Example:
    /// 25 rounds with extraMagazine 10 give 25 × 1.1 = 27.5, returned as 27.
    /// </summary>
    public int AmmoBullet
    {
        get
        {
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.ExtraMagazine, prototype.subtype))
            {
                return (int)(prototype.ammoBullet * (1f + 0.01f * SkillSystemPrototype.instance.skillParams.extraMagazine));
            }
            return prototype.ammoBullet;
        }
    }

    #region self preservation behavior

    /// <summary>
    /// Re-evaluates on a timer whether this unit should hold position for its movement group; units
    /// outside any group are never checked.
    /// </summary>
    void UpdateSelfPreservation()
    {
        if (movementGroup == null)
            return;

        // The countdown only decreases while positive, so a zero set by ResetWaitingForGroup
        // triggers a check on the next update.
        if (nextWaitCheck > 0)
            nextWaitCheck -= GameLogic.serverFrameTime;

        if (nextWaitCheck <= 0)
        {
            // A fighting unit stops waiting immediately and skips rescheduling, so it is checked
            // again on the very next update.
            if (IsFighting())
            {
                _waitForGroup = false;
                return;
            }

            // Fighters always pass true to the group check; other units pass true only while not
            // already waiting, which changes the group's answer once a unit has stopped.
            if (IsFighter())
            {
                _waitForGroup = movementGroup.IsInFrontOfGroupFighters(this, true);
            } else
            {
                _waitForGroup = movementGroup.IsInFrontOfGroupFighters(this, isWaitingForGroup == false);
            }
            // isWaitingForGroup also includes the convoy flag, so a convoy wait alone switches the
            // unit to the 3 second interval.
            nextWaitCheck = (isWaitingForGroup == false) ? waitCheckIdleTimeout : 3.0f; // ask again in a few seconds if stopped, otherwise a bit sooner
        }
    }

    internal bool waitForConvoy
    {
        set
        {
            _waitForConvoy = value;
        }
    }

    /// <summary>
    /// True while either the group check or the convoy flag holds; the convoy flag is only changed
    /// through the write-only waitForConvoy setter.
    /// </summary>
    internal bool isWaitingForGroup
    {
        get
        {
            return _waitForGroup || _waitForConvoy;
        }
    }

    /// <summary>
    /// Clearing the timer forces UpdateSelfPreservation to re-evaluate on its next call instead of
    /// waiting out the interval.
    /// </summary>
    internal void ResetWaitingForGroup()
    {
        _waitForGroup = false;
        nextWaitCheck = 0.0f;
    }

    internal bool IsWaitingForSupport
    {
        get
        {
            bool isWaitingToBeHelped = state.incomingSkirmishSupportUnit != null;
            // Waiting only counts while the incoming support unit is operational, still targets
            // this unit and has support in progress; a stale reference alone returns false.
            return isWaitingToBeHelped ? (state.incomingSkirmishSupportUnit.IsOperational && state.incomingSkirmishSupportUnit.Target == this && state.incomingSkirmishSupportUnit.IsSupportInProgress) : false;
        }
    }

    internal bool IsWaitingForTowingUnit
    {
        get
        {
            // A towing unit that died or can no longer move is ignored, so the unit stops waiting
            // for it.
            if (state.incomingTowingUnit != null)
            {
                return !state.incomingTowingUnit.IsDeadOrDestroyed && state.incomingTowingUnit.CanMove();
            }

            return false;
        }
    }
    #endregion

    #region factory behavor
    /// <summary>
    /// A player can buy only while their personal factory cooldown is zero.
    /// </summary>
    internal bool IsBuyingPossible(PlayerId playerId)
    {
        if (state.factoryCooldownCurrentTimeByPlayer[(int)playerId] > 0)
            return false;

        return true;
    }

    /// <summary>
    /// Looks up the item by index in the cached factory list of the player's general; the index is
    /// not range-checked here.
    /// </summary>
    void PrepareItemToBuy(PlayerId playerId, int index)
    {
        var player = GameLogic.instance.GetPlayer(playerId);
        var items = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
        PrepareItemToBuy(player, items[index]);
    }

    /// <summary>
    /// Adds one item to the player's prepared order and takes its price from prestige at once;
    /// RemoveItemFromBuying and CancelBuying give it back.
    /// </summary>
    internal bool PrepareItemToBuy(Player player, MultiplayerPrototype.FactoryItem factoryItem)
    {
        var orderList = state.preparedOrderByPlayer[(int)player.ident].items;
        if (factoryItem.price > player.PrestigeAvailable)
        {
            return false;
        }
        // Train factories accept up to maxUnitsByTrain prepared items, landing craft factories a
        // single one.
        if (prototype.factoryType == FactoryType.CTFArmor && orderList.Count >= MultiplayerPrototype.instance.maxUnitsByTrain)
        {
            return false;
        }
        if (prototype.factoryType == FactoryType.CTFArmorBoat && orderList.Count > 0)
        {
            return false;
        }

        if (factoryItem.prototype == null)
            return false;

        // The unit limit check counts everything already prepared plus the new item's crew and
        // extra crew prototypes, e.g. 4 prepared plus a vehicle with crewNumber 2 and 1 extra crew
        // checks against 7.
        int alreadyPreparedCount = GameLogic.GetPreparedItemsUnitCount(state, player.ident);
        if (!GameLogic.instance.ServerCheckAgainstUnitLimit(player.ident, alreadyPreparedCount + factoryItem.prototype.crewNumber + factoryItem.crewPrototypes.Length))
        {
            return false;
        }

        // Computer players in multiplayer are checked against PrestigeAvailable, all others
        // against raw prestige.
        if (Multiplayer.instance.IsMultiplayerGame && player.control == Player.ControlType.Computer)
        {
            if (player.PrestigeAvailable < factoryItem.price)
            {
                return false;
            }
        }
        else
        {
            if (player.prestige < factoryItem.price)
            {
                return false;
            }
        }

        // Prestige is paid on preparation, not on delivery, so every path that drops the order
        // must refund it.
        player.prestige -= factoryItem.price;
        orderList.Add(factoryItem);

        return true;
    }

    void RemoveItemFromBuying(PlayerId playerId, int index)
    {
        if (state.preparedOrderByPlayer[(int)playerId] == null)
            return;

        var player = GameLogic.instance.GetPlayer(playerId);
        var orderList = state.preparedOrderByPlayer[(int)playerId].items;
        // Out-of-range indices are ignored; a valid removal refunds that item's price.
        if (index < orderList.Count)
        {
            player.prestige += orderList[index].price;
            state.preparedOrderByPlayer[(int)playerId].items.RemoveAt(index);
        }
    }

    /// <summary>
    /// Marks the prepared order as submitted, remembers which group receives the units, and refunds
    /// everything through CancelBuying if TryToBuyOrder rejects it.
    /// </summary>
    internal void ConfirmBuying(PlayerId playerId, UnitGroup groupToAddAfterUnload = null)
    {
        if (state.preparedOrderByPlayer[(int)playerId] == null)
            return;

        state.preparedOrderByPlayer[(int)playerId].isProcessed = true;
        state.preparedOrderByPlayer[(int)playerId].groupToAddAfterUnload = groupToAddAfterUnload;

        // The prepared order object itself is passed on, so the queue and the prepared slot share
        // one instance and later clearing affects both.
        bool success = TryToBuyOrder(state.preparedOrderByPlayer[(int)playerId]);
        if (!success)
        {
            CancelBuying(playerId);
        }
    }

    /// <summary>
    /// Refunds every prepared item, empties the list and marks the order unsubmitted again.
    /// </summary>
    void CancelBuying(PlayerId playerId)
    {
        if (state.preparedOrderByPlayer[(int)playerId] == null)
            return;

        var player = GameLogic.instance.GetPlayer(playerId);

        foreach (MultiplayerPrototype.FactoryItem order in state.preparedOrderByPlayer[(int)playerId].items)
        {
            player.prestige += order.price;
        }

        state.preparedOrderByPlayer[(int)playerId].items.Clear();
        state.preparedOrderByPlayer[(int)playerId].isProcessed = false;
    }

    /// <summary>
    /// Returns false only when the factory is not fully captured or the buyer is not allied to its
    /// owner; a queued order also returns true.
    /// </summary>
    internal bool TryToBuyOrder(BuyingOrder buyingOrder)
    {
        if (state.captureState < 1.0f)
            return false; //IW002-30

        if (!GameLogic.instance.IsAlly(state.player, buyingOrder.playerId))
            return false; //IW002-29

        // we will have cooldown if there are other orders before us
        float cooldownTimeBetweenTrainOrBoat = MultiplayerPrototype.instance.trainCooldownTime;
        // If the factory or this player is still cooling down, or buyingPlayers is non-empty, the
        // order is queued for UpdateFactory instead of bought now.
        if (factoryCooldownCurrentTime > 0 || state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] > 0 || buyingPlayers.Count > 0)
        {
            // The player's wait grows by one cooldown per queued order plus the factory's
            // remaining time. Example: 2 queued orders, a 30 second cooldown and 10 seconds left
            // give +70 seconds.
            state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] += buyingOrders.Count * cooldownTimeBetweenTrainOrBoat + factoryCooldownCurrentTime;
            state.factoryCooldownFullTimeByPlayer[(int)buyingOrder.playerId] = state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId];
            buyingOrders.Add(buyingOrder);
            return true;
        }
        else
        {
            // An immediate purchase starts the player's personal cooldown at the full train
            // cooldown, also for boat factories.
            state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] = cooldownTimeBetweenTrainOrBoat;
            state.factoryCooldownFullTimeByPlayer[(int)buyingOrder.playerId] = cooldownTimeBetweenTrainOrBoat;
        }

        // A null delivery means no unit could be created, so nothing is shipped, yet the order
        // still counts as accepted.
        DeliveredUnitInfo delivery = BuyOrder(buyingOrder);
        if (delivery != null)
        {
            var deliveryInfo = new DeliveryInfo
            {
                playerId = buyingOrder.playerId
            };
            deliveryInfo.deliveries.Add(delivery);
            DeliverOrder(deliveryInfo);
        }

        return true;
    }

    /// <summary>
    /// An order fits a batch only if the player exists, every item passes the unit limit on its
    /// own, it has no more items than the remaining slots, and its team matches the batch team;
    /// TeamId.COUNT means no team chosen yet.
    /// </summary>
    bool CheckBuyOrder(BuyingOrder buyingOrder, TeamId orderTeam, TeamId deliveryTeam, int remainingSlots)
    {
        var player = GameLogic.instance.GetPlayer(buyingOrder.playerId);
        if (player == null)
        {
            return false;
        }

        foreach (MultiplayerPrototype.FactoryItem factoryItem in buyingOrder.items)
        {
            UnitPrototype itemToBuyUnitPrototype = factoryItem.prototype;
            if (!GameLogic.instance.ServerCheckAgainstUnitLimit(buyingOrder.playerId, itemToBuyUnitPrototype.crewNumber + factoryItem.crewPrototypes.Length))
            {
                return false;
            }
        }

        return (buyingOrder.items.Count <= remainingSlots && (deliveryTeam == TeamId.COUNT || orderTeam == deliveryTeam));
    }

    // Aggregates as many player's itemsToBuy as possible into one or more units.
    DeliveredUnitInfo BuyOrder(BuyingOrder buyingOrder)
    {
        // Units spawn at the factory and are later moved by the transport; stops at the first item
        // that would exceed the Personnel limit, so only a leading run of items is created.
        Vector3 orderPosition = this.ServerPosition;
        List<ServerUnit> orderedUnits = new List<ServerUnit>();

        // --- Adding affordable units to orderUnitList ---
        var player = GameLogic.instance.GetPlayer(buyingOrder.playerId);
        if (player != null)
        {
            foreach (MultiplayerPrototype.FactoryItem factoryItem in buyingOrder.items)
            {
                UnitPrototype itemToBuyUnitPrototype = factoryItem.prototype;

                // break if not enough Personnel left to afford next item in orderUnits
                if (!GameLogic.instance.ServerCheckAgainstUnitLimit(buyingOrder.playerId, itemToBuyUnitPrototype.crewNumber + factoryItem.crewPrototypes.Length))
                    break;
                
                // Each item becomes one vehicle or squad unit; its crew goes into its crew manager
                // rather than into orderedUnits, so one item equals one delivered unit.
                var orderUnit = GameLogic.instance.CreateUnit(itemToBuyUnitPrototype, orderPosition, this.ServerRotation, buyingOrder.playerId);
                // Personnel is registered for the crew number plus extra crew, matching the amount
                // checked just before.
                player.RegisterUnits(UnitLimitType.Personnel, itemToBuyUnitPrototype.crewNumber + factoryItem.crewPrototypes.Length);

                // Extra crew spawn at the parent's position, are loaded into it with an OnLoadUnit
                // event and are announced to the skill system.
                for (int i = 0; i < factoryItem.crewPrototypes.Length; i++)
                {
                    var unit = GameLogic.instance.CreateUnit(factoryItem.crewPrototypes[i], orderUnit.ServerPosition, orderUnit.ServerRotation, buyingOrder.playerId);
                    orderUnit.crewManager.AddUnit(unit);
                    orderUnit.AddEvent(new OnLoadUnit(unit));
                    SkillSystem.instance.UnitCreated(unit);
                }

                orderedUnits.Add(orderUnit);
            }
        }

        if (orderedUnits.Count > 0)
        {
            var deliveredUnitInfo = new DeliveredUnitInfo(orderedUnits);
            deliveredUnitInfo.groupToAddAfterUnload = buyingOrder.groupToAddAfterUnload;
            deliveredUnitInfo.OrderTime = GameLogic.serverTime;
            // Price is the sum of all items in the order, taken before the items list is cleared
            // below.
            deliveredUnitInfo.Price = buyingOrder.items.Sum(i => i.price);

            // The order is emptied and marked unsubmitted in both outcomes, so the prepared slot
            // is ready for the player's next purchase.
            buyingOrder.items.Clear();
            buyingOrder.isProcessed = false;
            return deliveredUnitInfo;
        }

        buyingOrder.items.Clear();
        buyingOrder.isProcessed = false;
        return null;
    }

    /// <summary>
    /// Ships a batch of created units with a train or landing craft along the factory's named
    /// routes and starts the factory cooldown.
    /// </summary>
    void DeliverOrder(DeliveryInfo delivery)
    {
        float factoryCooldown = 0.0f;
        Vector3 orderEndPosition = this.ServerPosition;
        // Each call advances the route postfix, so consecutive deliveries rotate through numbered
        // route sets when the level provides them.
        string idxString = GetNextSplineNamePostfix();
        string splineName = this.name + routeInString + idxString;
        SplineData route = GameLogic.instance.GetPath(splineName);
        // The start of the inbound route is read when it exists and has points; otherwise the
        // factory position is kept.
        if (route != null && route.spine.Count > 0)
        {
            orderEndPosition = route.spine[0].point;
        }

        List<ServerUnit> allOrderUnits = new List<ServerUnit>();
        foreach (var deliveredUnitInfo in delivery.deliveries)
        {
            allOrderUnits.AddRange(deliveredUnitInfo.units);
        }

        #region formatting unit spawn information

        ServerUnit transportUnit = null; // unit that carries our order: train, landing craft or null
        // Train factories use the in and out routes and share delivery with the team; boat
        // factories also need a turn route; calls on other factory types create no transport.
        if (prototype.factoryType == FactoryType.CTFArmor)
        {
            transportUnit = Mission.instance.CallTrain(MultiplayerPrototype.instance.trainSetup, splineName, name + routeOutString + idxString, delivery.playerId, allOrderUnits, Player.DeliveryFlags.DestroyOnDone | Player.DeliveryFlags.TeamShare, null, OnBoughtUnitArrived);
            // Factory cooldown is only applied in multiplayer; otherwise it stays 0 so queued
            // orders can be served on the next update.
            if (Multiplayer.instance.IsMultiplayerGame)
            {
                factoryCooldown = MultiplayerPrototype.instance.trainCooldownTime;
            }

        }
        else if (prototype.factoryType == FactoryType.CTFArmorBoat)
        {
            transportUnit = Mission.instance.CallLandingCraft(MultiplayerPrototype.instance.heavyLandingCraft, splineName, name + routeTurnString + idxString, name + routeOutString + idxString, delivery.playerId, allOrderUnits, Player.DeliveryFlags.DestroyOnDone, null, OnBoughtUnitArrived);
            if (Multiplayer.instance.IsMultiplayerGame)
            {
                factoryCooldown = MultiplayerPrototype.instance.boatCooldownTime;
            }
        }

        factoryCooldownCurrentTime = factoryCooldown;
        factoryCooldownFullTime = factoryCooldown;

        // The transport is the key OnBoughtUnitArrived uses to find this delivery; without a
        // transport the units get no group assignment from here.
        if (transportUnit != null)
        {
            unitDeliveries.Add(transportUnit, delivery);
        }

        #endregion
    }

    /// <summary>
    /// Callback from the train or landing craft once it has unloaded; unknown transports are
    /// ignored, so a second call for the same transport does nothing.
    /// </summary>
    internal void OnBoughtUnitArrived(ServerUnit transportUnit, UnitCommand unitCommand)
    {
        if (!unitDeliveries.ContainsKey(transportUnit))
            return;

        var delivery = this.unitDeliveries[transportUnit];

        // merge bought unit into groups.
        foreach (var deliveredUnitInfo in delivery.deliveries)
        {
            if (deliveredUnitInfo.groupToAddAfterUnload == null)
                continue;

            // Units are added between BeginAddUnits and EndAddUnits so the group handles the whole
            // batch at once.
            deliveredUnitInfo.groupToAddAfterUnload.BeginAddUnits();
            for (int i = 0; i < deliveredUnitInfo.units.Count; i++)
            {
                // When a defender group has no members and none joining, it is told to defend its
                // point before the first unit is added.
                if (deliveredUnitInfo.groupToAddAfterUnload.units.Count == 0 && deliveredUnitInfo.groupToAddAfterUnload.joiningUnits.Count == 0)
                {
                    //execute some command for first unit moved in defender group
                    if (deliveredUnitInfo.groupToAddAfterUnload.type == UnitGroup.UnitGroupType.Defender)
                    {
                        deliveredUnitInfo.groupToAddAfterUnload.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint));
                    }
                }
                deliveredUnitInfo.groupToAddAfterUnload.AddUnit(deliveredUnitInfo.units[i]);
            }
            deliveredUnitInfo.groupToAddAfterUnload.EndAddUnits();
        }

        // Removing the entry releases the delivery record for this transport.
        this.unitDeliveries.Remove(transportUnit);
    }

    /// <summary>
    /// Returns "_N" for the next index only if the in route, the out route and, for boat factories,
    /// the turn route all exist with that suffix; otherwise falls back to "_0". Example: with _0
    /// and _1 routes, calls return _1, then _0, then _1.
    /// </summary>
    string GetNextSplineNamePostfix()
    {
        factorySplineIdx++; //increase number by default
        string newNameIdx = "_" + factorySplineIdx;
        if (GameLogic.instance.splines.ContainsKey(name + routeInString + newNameIdx))
        {
            if (prototype.factoryType != FactoryType.CTFArmorBoat || GameLogic.instance.splines.ContainsKey(name + routeTurnString + newNameIdx))
            {
                if (GameLogic.instance.splines.ContainsKey(name + routeOutString + newNameIdx))
                {
                    return newNameIdx; //yep, return if every route has it own postfix
                }
            }
        }

        //no, reset counter to default value
        factorySplineIdx = 0;
        // The fallback "_0" is returned without checking that those routes exist.
        newNameIdx = "_" + factorySplineIdx;
        return newNameIdx;
    }

    /// <summary>
    /// Gives each of the 8 player slots an empty prepared order; PrepareItemToBuy and the other
    /// factory methods index these slots directly.
    /// </summary>
    void InitFactory()
    {
        for (PlayerId p = PlayerId.Player1; (int)p < 8; ++p)
        {
            var items = new List<MultiplayerPrototype.FactoryItem>();
            state.preparedOrderByPlayer[(int)p] = new BuyingOrder(p, items);
        }
    }

    /// <summary>
    /// Per-frame factory work: count the shared cooldown down to exactly 0, then batch queued
    /// orders into one delivery, then count down each player's personal cooldown.
    /// </summary>
    void UpdateFactory()
    {
        if (prototype.factoryType == FactoryType.None)
            return;

        if (factoryCooldownCurrentTime > 0)
        {
            factoryCooldownCurrentTime -= GameLogic.serverFrameTime;
            if (factoryCooldownCurrentTime <= 0)
            {
                factoryCooldownCurrentTime = 0;
            }
        }

        // Batches only start once the cooldown is exactly 0, which the clamp above guarantees
        // after expiry.
        if (factoryCooldownCurrentTime == 0 && buyingOrders.Count > 0)
        {
            // A train holds up to maxUnitsByTrain units, a boat only one.
            int remainingCapacity = (prototype.factoryType == FactoryType.CTFArmor) ? MultiplayerPrototype.instance.maxUnitsByTrain : 1;
            int i = 0;
            TeamId deliveryTeam = TeamId.COUNT;
            DeliveryInfo deliveryInfo = new DeliveryInfo();
            // The first accepted order fixes the batch team; later orders that fail the team or
            // capacity check are skipped and stay queued. Example: capacity 5, a 3-item order is
            // taken leaving 2, and a following 3-item order waits.
            while (remainingCapacity > 0 && i < buyingOrders.Count)
            {
                BuyingOrder buyingOrder = buyingOrders[i];
                TeamId orderTeam = GameLogic.instance.GetPlayerTeam(buyingOrder.playerId);
                if (CheckBuyOrder(buyingOrder, orderTeam, deliveryTeam, remainingCapacity) == false)
                {
                    ++i;
                    continue;
                }

                // Accepted orders leave the queue even when BuyOrder created nothing, so i is not
                // advanced after RemoveAt.
                DeliveredUnitInfo delivery = BuyOrder(buyingOrder);
                if (delivery != null && delivery.units.Count > 0)
                {
                    // The delivery carries the player of the last accepted order, even when it
                    // holds units of several team members.
                    deliveryInfo.playerId = buyingOrder.playerId;
                    deliveryInfo.deliveries.Add(delivery);
                    remainingCapacity -= delivery.units.Count;
                    deliveryTeam = orderTeam;
                }

                buyingOrders.RemoveAt(i);
            }

            // One transport carries the whole batch, and DeliverOrder restarts the factory
            // cooldown for the next round.
            if (deliveryInfo.deliveries.Count > 0)
            {
                DeliverOrder(deliveryInfo);
            }
        }

        // Only one train can be ordered by player at a time.
        // It is used to block exploit. Without it player is able to
        // "generate" prestige. Workflow:
        // 1. Player orders train unit

        // !2. Encloses train, prestige goes back

        // 3. CTF arrival time isn't changed -> orders the same train again.

        for (int i = 0; i < 8; ++i)
        {
            // Personal cooldowns are clamped to 0, which IsBuyingPossible requires before a new
            // purchase.
            if (state.factoryCooldownCurrentTimeByPlayer[i] > 0)
            {
                state.factoryCooldownCurrentTimeByPlayer[i] -= GameLogic.serverFrameTime;
                if (state.factoryCooldownCurrentTimeByPlayer[i] <= 0)
                {
                    state.factoryCooldownCurrentTimeByPlayer[i] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Pays prestige to the owning team at a fixed interval while this point is fully captured.
    /// </summary>
    void UpdatePrestige()
    {
        if (!MultiplayerPrototype.instance)
            return;

        // Only an exact capture state of 1.0 pays; any partial capture pauses the timer.
        if (state.captureState != 1.0f)
            return;

        // The payout happens on the frame after the timer drops to 0 or below, and the timer is
        // then refilled to the full interval.
        if (prestigeTimer > 0)
        {
            prestigeTimer -= GameLogic.serverFrameTime;
        }
        else
        {
            prestigeTimer = MultiplayerPrototype.instance.captureTheFlag.prestigeTime;

            // Every non-neutral player on this unit's team receives the full amount; no share is
            // split between them.
            foreach (var player in GameLogic.instance.players.Where(p => p.control != Player.ControlType.Neutral && p.team == this.team))
            {
                player.AddPrestige(prototype.prestigeAmount);
            }
        }
    }
    #endregion
}
