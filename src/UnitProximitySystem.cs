/*
 * Works out, per server unit, which teams can see, hear, detect or identify it, and which nearby
 * units its gunners care about. It also tells whether a projectile passes close to the local
 * player's units. UnitProximity.ServerUpdate scans the grid cells around the unit, refills its
 * three unit lists and rebuilds the team bitflags on unit.state, raising OnUnitDetected for teams
 * that newly detect it. It then checks enemy aircraft detectors. Separate queues keep shootable
 * and unshootable units with a countdown that the grid system ages each update.
 * ProjectileProximity gathers listening local-player units around a projectile and marks the
 * projectile detected once any of them is within 100 units.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

internal partial class UnitProximitySystem
{
    /// <summary>
    /// Holds the lists this unit's last update produced, while the team visibility flags are stored
    /// on unit.state.
    /// </summary>
    internal class UnitProximity
    {
        private ServerUnit unit;

        /// <summary>
        /// Set back to 6 by the grid system on every update.
        /// </summary>
        internal int numOfCalculationsLeftInFrame;
        

        

        internal class ShootableUnit
        {
            internal ServerUnit unit;
            internal int lifetime;

            private ShootableUnit()
            {
            }

            internal ShootableUnit(ServerUnit unit)
            {
                this.unit = unit;
                // The grid system ages this once per update and the check reads the value before
                // the decrement, so an entry is dropped on the 21st update after it was added.
                lifetime = 20;
            }
        }

        internal List<ServerUnit> proximityUnits = new List<ServerUnit>();
        internal List<ServerUnit> gunnerProximityEnemies = new List<ServerUnit>();
        internal List<ServerUnit> gunnerProximityFriends = new List<ServerUnit>();

        private UnitProximity()
        {
        }

        /// <summary>
        /// All five team flags start empty, so the unit counts as unseen until its first proximity
        /// update.
        /// </summary>
        internal UnitProximity(ServerUnit unit)
        {
            this.unit = unit;
            unit.state.canBeSeenByTeams = TeamIdFlag.None;
            unit.state.heardByTeams = TeamIdFlag.None;
            unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
            unit.state.detectedByTeams = TeamIdFlag.None;
            unit.state.identifiedByTeams = TeamIdFlag.None;
        }
        
        private void SetTeamIdFlag(ref TeamIdFlag flag, TeamId team)
        {
            flag |= TeamIdToFlag(team);
        }
        

        /// <summary>
        /// Linear scan by reference over the queue.
        /// </summary>
        internal bool IsShootableUnit(ServerUnit unit)
        {
            foreach (ShootableUnit shootableUnit in shootableUnits)
            {
                if (shootableUnit.unit == unit)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool IsUnShootableUnit(ServerUnit unit)
        {
            foreach (ShootableUnit shootableUnit in unShootableUnits)
            {
                if (shootableUnit.unit == unit)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// No duplicate check, so one unit can sit in the queue several times, each entry with its
        /// own lifetime.
        /// </summary>
        internal void AddShootableUnit(ServerUnit unit)
        {
            shootableUnits.Enqueue(new ShootableUnit(unit));
        }

        internal void AddUnShootableUnit(ServerUnit unit)
        {
            unShootableUnits.Enqueue(new ShootableUnit(unit));
        }

        internal Queue<ShootableUnit> shootableUnits = new Queue<ShootableUnit>();
        internal Queue<ShootableUnit> unShootableUnits = new Queue<ShootableUnit>();

        internal void UpdateShootableUnitsLifetime()
        {
            UpdateShootableUnitsLifetime(shootableUnits);
            UpdateShootableUnitsLifetime(unShootableUnits);
        }
        
        /// <summary>
        /// All entries start at 20 and age together, so the expired ones are always at the front of
        /// the FIFO queue. Counting them first and then dequeuing that many avoids changing the
        /// queue while foreach enumerates it.
        /// </summary>
        private void UpdateShootableUnitsLifetime(Queue<ShootableUnit> shootableUnitQueue)
        {
            int numOfUNshootableUnitsToDequeue = 0;
            foreach (UnitProximitySystem.UnitProximity.ShootableUnit shootableUnit in shootableUnitQueue)
            {
                if (shootableUnit.lifetime-- <= 0)
                {
                    ++numOfUNshootableUnitsToDequeue;
                }
            }
            // this dequeue algorithm is much safer than a manual dequeue in the foreach above
            for (int i = 0; i < numOfUNshootableUnitsToDequeue; i++)
            {
                shootableUnitQueue.Dequeue();
            }
        }

        internal void ServerUpdate(UnitProximitySystem ps)
        {
            // The lists are rebuilt from scratch, and because this runs only on the unit's phase
            // they stay unchanged for the nine updates in between.
            proximityUnits.Clear();
            gunnerProximityEnemies.Clear();
            gunnerProximityFriends.Clear();
            var detectionRange = unit.GetDetectionRange();
            unit.state.isInStealth = unit.IsInStealth(detectionRange);
            TeamId team = unit.team;
            // Keeps last run's detections so OnUnitDetected is raised only for teams that were not
            // already detecting the unit.
            TeamIdFlag oldDetectList = unit.state.detectedByTeams; //backup
            // For an isMine2Unit the previous canBeSeenByTeams is kept, and the checks below only
            // add bits to it.
            if(!unit.isMine2Unit) unit.state.canBeSeenByTeams = TeamIdToFlag(team); //always visible for own team
            unit.state.heardByTeams = TeamIdFlag.None;
            unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
            unit.state.detectedByTeams = TeamIdFlag.None;
            unit.state.identifiedByTeams = TeamIdFlag.None;
            int teamIndex = (int)team;

            bool isShooting = unit.damageSystem.IsShooting();
            float hearingRangeSqr = Utils.Sqr(100f);
            float identificationRange = unit.GetIdentificationRange();
            Vec2 unitPosition = (Vec2)unit.ServerPosition;
            const float kProximityGridSearchRange = 100f;
            const float kNavalProximityGridSearchRange = 350f;
            float gunnerProximityOperationRange = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? kNavalProximityGridSearchRange : kProximityGridSearchRange;
            float gunnerProximityOperationRangeSqr = gunnerProximityOperationRange * gunnerProximityOperationRange;
            // Cell range to scan: floor on the low side and ceil on the exclusive high side,
            // clamped to the grid. E.g. x = 0, half width 512, range 100 gives 412 / 64 → 6 and
            // 612 / 64 → ceil 10, so columns 6 to 9.
            int xL = Mathf.Max(Mathf.FloorToInt((unitPosition.x + ps.halfMapWidth - gunnerProximityOperationRange) * ps.proximityGridCellWidthInv), 0);
            int xR = Mathf.Min(Mathf.CeilToInt((unitPosition.x + ps.halfMapWidth + gunnerProximityOperationRange) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
            int yT = Mathf.Max(Mathf.FloorToInt((unitPosition.z + ps.halfMapWidth - gunnerProximityOperationRange) * ps.proximityGridCellWidthInv), 0);
            int yB = Mathf.Min(Mathf.CeilToInt((unitPosition.z + ps.halfMapWidth + gunnerProximityOperationRange) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
            List<UnitProximitySystem.UnitGridRecord>[] pg = MonoBehaviourSingleton<GameLogic>.instance.proximitySystem.proximityGrid;

            float detectionRangeSqr = detectionRange*detectionRange;
            float identificationRangeSqr = identificationRange*identificationRange;
            float maxFriendlyGunnerRangeSqr = unit.GetMaxFriendlyGunnerRangeSqr();
            float maxHostileGunnerRangeSqr = unit.GetMaxHostileGunnerRangeSqr();
            for (int y = yT; y < yB; ++y)
            {
                for (int x = xL; x < xR; ++x)
                {
                    foreach (UnitProximitySystem.UnitGridRecord uIt in pg[x + y * ps.proximityGridWidth])
                    {
                        ServerUnit cUnit = uIt.unit;
                        UnitProximitySystem.UnitGridRecord record = uIt;
                        // Patrol records are measured from the aircraft's patrol position, so a
                        // patrolling aircraft can observe from there.
                        Vec2 positionToSearchFrom = (Vec2)(record.type == UnitProximitySystem.RecordType.PatrolPoint ? cUnit.state.patrolPosition : cUnit.ServerPosition);
                        if (cUnit == unit)
                        {
                            continue;
                        }
                        Vec2 diff = positionToSearchFrom - unitPosition;
                        float distanceSqr = diff.sqrMagnitude;
                        // Squared distances are compared throughout to avoid square roots. This
                        // radius, 100 or 350 on naval levels, caps every check below.
                        if (distanceSqr >= gunnerProximityOperationRangeSqr)
                        {
                            continue;
                        }
                        bool isAbandoned = cUnit.IsAbandoned();
                        bool isUnitUntargetable = isAbandoned || cUnit.IsDestroyableObject() || !cUnit.IsTargetable();
                        // Patrol records never enter the unit lists, but they still run the sight
                        // and hearing checks further down.
                        if (record.type != RecordType.PatrolPoint) proximityUnits.Add(cUnit);
                        var enemyId = cUnit.team;
                        if (isUnitUntargetable == false && record.type != RecordType.PatrolPoint)
                        {
                            if (team == enemyId)
                            {
                                if (distanceSqr < maxFriendlyGunnerRangeSqr) // is any of this unit's friendly gunner is interested in this unit?
                                {
                                    gunnerProximityFriends.Add(cUnit);
                                }
                            }
                            else
                            {
                                // .. or in any of this unit's hostile ones?
                                if (distanceSqr < maxHostileGunnerRangeSqr)
                                {
                                    gunnerProximityEnemies.Add(cUnit);
                                }
                            }
                        }

                        // An observer without sight range can neither see nor hear this unit.
                        float kMaxSight = cUnit.GetSightRange(false);
                        if (kMaxSight <= 0f)
                        {
                            continue;
                        }

                        // With the alternative projectile system on, a mine is skipped by any
                        // observer not controlled locally, unless the game is multiplayer and that
                        // observer's AI strength is Hard.
                        if (unit.GetUnitType() == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled())
                        {
                            Player enemyPlayer = cUnit.GetPlayer();
                            if (enemyPlayer.control != Player.ControlType.Local)
                                if (!Multiplayer.instance.IsMultiplayerGame || enemyPlayer.aiStrength != Player.AIStrength.Hard)
                                    continue;
                        }

                        // A mine can be noticed only by rifle-subtype observers.
                        if (unit.GetUnitType() == UnitType.Mine && cUnit.prototype.subtype != Subtype.Rifle)
                        {
                            continue;
                        }

                        if (unit.prototype.auxType == AuxiliaryType.HiddenReserveCave)
                        {
                            if (cUnit.prototype.type != UnitType.Infantry)
                            {
                                continue;
                            }
                        }

                        // A negative detection range means the unit is always in range. An
                        // observer with active binoculars can reach out to its own sight range.
                        bool isInDetectionRange = detectionRange < 0.0f
                                                  || distanceSqr < detectionRangeSqr
                                                  || (cUnit.HasActiveBinoculars() && distanceSqr < kMaxSight * kMaxSight); // server side binocular activity check!
                        if (isInDetectionRange)
                        {
                            int enemyIndex = (int)enemyId;

                            // The can-be-seen bit is set for any team in range, own team included,
                            // with no line-of-sight test.
                            SetTeamIdFlag(ref unit.state.canBeSeenByTeams, enemyId);

                            // Only enemy teams not yet marked in this run get the costlier
                            // visibility query, which also needs the observer's prototype sight
                            // range.
                            if (team != enemyId && !CheckTeamIdFlag(unit.state.detectedByTeams, enemyId))
                            {
                                // can they visually see this unit?
                                float kEnemyMaxSightSqr = Utils.Sqr(cUnit.prototype.sight);
                                if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2)unit.ServerPosition, cUnit.state.player) &&
                                    distanceSqr < kEnemyMaxSightSqr)
                                {
                                    SetTeamIdFlag(ref unit.state.detectedByTeams, enemyId);
                                    // The matrix entry and event are skipped when either unit is
                                    // abandoned or this unit is a neutral target, but the detected
                                    // bit is still set.
                                    if (unit.IsAbandoned() == false && (isAbandoned == false && !unit.state.isNeutralTarget))
                                    {
                                        ps.teamDetectionMatrix[enemyIndex, teamIndex] = true;
                                        if (CheckTeamIdFlag(oldDetectList, enemyId) == false) cUnit.AddEvent(new OnUnitDetected(unit));
                                    }
                                }
                            }
                            // can identify this object?
                            if (distanceSqr < identificationRangeSqr)
                            {
                                SetTeamIdFlag(ref unit.state.identifiedByTeams, enemyId);
                            }
                        }

                        // A shooting unit is heard within 100 units by any team, its own included.
                        if (isShooting && distanceSqr < hearingRangeSqr)
                        {
                            SetTeamIdFlag(ref unit.state.heardByTeams, enemyId);
                        }
                        // Feedback hearing depends on the listener's ability and not on whether
                        // this unit is shooting.
                        if (distanceSqr < hearingRangeSqr && cUnit.CanHearForFeedback())
                        {
                            SetTeamIdFlag(ref unit.state.canBeHeardForFeedbackByTeams, enemyId);
                        }
                    }
                }
            }

            // if we are on AWACS area, we can see all the aircrafts
            float airborneDetectionRadius = unit.prototype.airborneDetectionRadius;
            if (airborneDetectionRadius > 0.0f)
            {
                // From here the variable holds the squared radius, compared with squared
                // distances.
                airborneDetectionRadius *= airborneDetectionRadius;
                foreach (ServerUnit hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
                {
                    if (!Utils.HasFlag<AuxiliaryType>(hugeUnit.prototype.auxType, AuxiliaryType.AircraftDetector))
                    {
                        continue;
                    }

                    TeamId hugeUnitTeamId = hugeUnit.team;
                    if (hugeUnitTeamId == team)
                    {
                        continue;
                    }

                    // Teams that can already see the unit are skipped. Any other enemy detector
                    // within range raises OnUnitDetected on every run of this unit.
                    if (CheckTeamIdFlag(unit.state.canBeSeenByTeams, hugeUnitTeamId))
                    {
                        continue;
                    }

                    float detectorPositionSqrMag = ((Vec2)hugeUnit.ServerPosition - unitPosition).sqrMagnitude;
                    if (detectorPositionSqrMag < airborneDetectionRadius)
                    {
                        SetTeamIdFlag(ref unit.state.canBeSeenByTeams, hugeUnitTeamId);
                        hugeUnit.AddEvent(new OnUnitDetected(unit));
                    }
                }
            }
        }

        /// <summary>
        /// These queries read flags from this unit's last phase run, which may be up to ten updates
        /// old.
        /// </summary>
        internal bool CanBeSeenByPlayer(PlayerId player)
        {
            return CheckTeamIdFlag(unit.state.canBeSeenByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
        }

        internal bool CanBeHeardByPlayer(PlayerId player)
        {
            return CheckTeamIdFlag(unit.state.heardByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
        }

        internal bool CanBeHeardForFeedbackByPlayer(PlayerId player)
        {
            return CheckTeamIdFlag(unit.state.canBeHeardForFeedbackByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
        }

        internal bool IsIdentifiedByPlayer(PlayerId player)
        {
            return CheckTeamIdFlag(unit.state.identifiedByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
        }

        /// <summary>
        /// Tries each of the four team ids except the unit's own.
        /// </summary>
        internal bool IsIdentifiedByEnemy()
        {
            for (int i = 0; i < 4; ++i)
            {
                if (i == (int)unit.team)
                {
                    continue;
                }

                if (CheckTeamIdFlag(unit.state.identifiedByTeams, (TeamId) i))
                {
                    return true;
                }
            }

            return false;
        }

        internal bool IsDetectedByEnemy()
        {
            for (int i = 0; i < 4; ++i)
            {
                if (i == (int)unit.team)
                {
                    continue;
                }

                if (CheckTeamIdFlag(unit.state.detectedByTeams, (TeamId) i))
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal class ProjectileProximity
    {
        private ServerProjectile projectile;
        private const int framePerCollect = 10;
        private int frameIdx;
        private float collectionRadius;

        internal List<ServerUnit> proximityUnits = new List<ServerUnit>();

        private ProjectileProximity()
        {
        }

        internal ProjectileProximity(ServerProjectile projectile)
        {
            this.projectile = projectile;
            float distancePerFrame = GameLogic.serverFrameTime * projectile.prototype.speed;
            // The radius covers ten updates of travel plus the 100-unit hearing range, e.g. frame
            // time 0.1 and speed 50 give 10 × 5 + 100 = 150.
            collectionRadius = framePerCollect * distancePerFrame + 100f;
            CollectUnitsToWatch((Vec2)projectile.serverState.position);
        }

        private void CollectUnitsToWatch(Vec2 pos)
        {
            proximityUnits.Clear();
            float collectionRadiusSqr = collectionRadius * collectionRadius;
            UnitGrid.Enumerator unitIt = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(pos, collectionRadius);
            while (unitIt.MoveNext())
            {
                ServerUnit cUnit = unitIt.unit;
                // Only the local player's units are considered, and units on the attacker's team
                // are excluded when there is an attacker.
                if (cUnit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
                {
                    continue;
                }

                if (projectile.attackerUnit != null && cUnit.team == projectile.attackerUnit.team)
                {
                    continue;
                }

                float distanceSqr = ((Vec2)cUnit.ServerPosition - pos).sqrMagnitude;
                // The Contains check stops a unit from being added twice if the enumerator returns
                // it again.
                if (!proximityUnits.Contains(cUnit) && distanceSqr < collectionRadiusSqr && cUnit.CanHearForFeedback())
                {
                    proximityUnits.Add(cUnit);
                }
            }
        }

        internal void ServerUpdate()
        {
            // The constructor does the first collection, then the set is refreshed every tenth
            // call while distances are checked on every call.
            frameIdx = (frameIdx + 1) % framePerCollect;
            if (frameIdx == 0)
            {
                CollectUnitsToWatch((Vec2)projectile.serverState.position);
            }

            float hearingRangeSqr = Utils.Sqr(100f);
            Vec2 projectilePosition = (Vec2)projectile.serverState.position;
            foreach (ServerUnit cUnit in proximityUnits)
            {
                float distanceSqr = ((Vec2)cUnit.ServerPosition - projectilePosition).sqrMagnitude;
                if (distanceSqr < hearingRangeSqr)
                {
                    // The flag is only ever set here and never cleared, and the search stops at
                    // the first unit within range.
                    projectile.isDetectedByLocalPlayer = true;
                    return;
                }
            }
        }
    }
}
