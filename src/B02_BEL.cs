/*
 * Runs a three-player mission in which an Allied squad lands by parachute, sets off scripted
 * events as it moves across the map, and escapes by tank or by boat while German patrols roam a
 * fixed graph of named nodes. OnStart gathers units, groups and parallel chatter tables, builds
 * the patrol graph and starts the opening cutscene. From there, control passes along chains of
 * callbacks: location entries fire one-shot triggers that play chatter, OnChatterEnded matches the
 * last chatter code and creates objectives, and objective classes report back through
 * OnObjectiveCompleted and OnObjectiveFailed. OnServerUpdate drives timed checks and steps every
 * Patrol, and each Patrol picks its next path whenever OnUnitEnteredLocation sees it reach its
 * current node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;
using Random = System.Random;

/// <summary>
/// Shared mission state lives in fields; those marked internal are read or written by the B02_BEL
/// objective classes, and an objective field left null means that objective is not active or was
/// already handled.
/// </summary>
public class B02_BEL : Mission
{

    /// <summary>
    /// One vertex of the patrol graph; each key in availableNodes is a neighbour, and its bool says
    /// whether vehicle patrols may take that edge (infantry ignore the flag).
    /// </summary>
    private class PatrolGraphNode
    {
        /// <summary>
        /// Keyed by node instance, so each neighbour appears once; the bool value is the
        /// vehicle-usable flag read by Patrol.UpdatePatrolDestination.
        /// </summary>
        public Dictionary<PatrolGraphNode, bool> availableNodes = new Dictionary<PatrolGraphNode, bool>();
        /// <summary>
        /// Path names and location suffix matching are built from nodeName, not from the variable
        /// that holds the node.
        /// </summary>
        public string nodeName = string.Empty;

        public PatrolGraphNode()
        {

        }

        /// <summary>
        /// Copies every entry into availableNodes; Dictionary.Add throws ArgumentException if a
        /// neighbour is already present, so each node's neighbours should be added in one call.
        /// </summary>
        public void AddNeighbourNodes(Dictionary<PatrolGraphNode, bool> _availableNodes)
        {
            foreach (var node in _availableNodes)
            {
                availableNodes.Add(node.Key, node.Value);
            }
        }
    }

    /// <summary>
    /// Drives one enemy group along the graph: it stays hidden and idle until activated by player
    /// proximity or a trigger location, then walks spline paths named after its previous and
    /// current nodes, choosing a new edge each time it reaches a node.
    /// </summary>
    private class Patrol
    {
        private enum PatrolType
        {
            VehiclePatrol,
            InfantryPatrol
        }

        public UnitGroup patrolGroup;
        /// <summary>
        /// The node the group is heading towards; together with previousNode it names the spline
        /// being followed, for example previous "A" and current "D" give "P_A_out_D".
        /// </summary>
        public PatrolGraphNode currentNode;
        private PatrolGraphNode previousNode;
        /// <summary>
        /// Name of a location that activates this patrol when an own unit enters it; empty when the
        /// patrol is activated only by proximity.
        /// </summary>
        public string triggerLocationName;
        /// <summary>
        /// Once true it is never reset, so activation happens at most once per patrol.
        /// </summary>
        public bool isActive;

        private PatrolType patrolType;
        /// <summary>
        /// Set while a regroup move is in progress so IsPatrolGroupTooSpread does not order another
        /// one.
        /// </summary>
        private bool isPatrolGroupCompacting;
        /// <summary>
        /// Remembers that a node was reached while the group was helping another group, so the
        /// next-path choice is deferred until helpedGroup becomes null.
        /// </summary>
        private bool patrolNodeReachedDuringHelping;
        /// <summary>
        /// Group centre captured once at construction; proximity activation always measures against
        /// this spawn point, not the group's current position.
        /// </summary>
        Vec2 center;

        public Patrol()
        {

        }

        /// <summary>
        /// previousNode and currentNode must be graph neighbours for which a "P_prev_out_curr" path
        /// exists, otherwise StartPatrol only logs and the group does not move.
        /// </summary>
        public Patrol(UnitGroup patrolGroup, PatrolGraphNode previousNode, PatrolGraphNode currentNode, string triggerLocationName = "")
        {
            this.patrolGroup = patrolGroup;
            this.previousNode = previousNode;
            this.currentNode = currentNode;
            this.triggerLocationName = triggerLocationName;
            // Taken before the group is hidden in AssemblePatrolGraph, so it reflects the placed
            // positions of the units.
            this.center = (Vec2)MissionHelper.GetUnitsCenter(patrolGroup.units);
        }

        /// <summary>
        /// A single ground vehicle makes the whole group a vehicle patrol; only groups with no
        /// ground vehicle count as infantry, and the result restricts which edges can be chosen.
        /// </summary>
        private void UpdatePatrolType()
        {
            foreach (ServerUnit unit in patrolGroup.units)
            {
                if (unit.IsGroundVehicle())
                {
                    patrolType = PatrolType.VehiclePatrol;
                    return;
                }
            }
            
            patrolType = PatrolType.InfantryPatrol;
        }

        /// <summary>
        /// Called every fifth timer tick from OnServerUpdate; inactive patrols only check for
        /// activation, active ones resume deferred node handling and regroup when spread out.
        /// </summary>
        public void Update(List<ServerUnit> playerUnits)
        {
            // Activation runs first so a patrol that turns active this tick is immediately checked
            // for spread below.
            UpdateActiveStatus(playerUnits);

            if (!isActive)
            {
                return;
            }

            // The deferred node arrival is handled here only after helping ends; while helpedGroup
            // is still set the method returns and the spread check is skipped as well.
            if (patrolNodeReachedDuringHelping)
            {
                if (patrolGroup.helpedGroup != null)
                {
                    return;
                }
                patrolNodeReachedDuringHelping = false;
                UnityEngine.Debug.LogFormat(">>> {0} returned on it's patrol path after helping another group and reaching a patrol node in the meantime", patrolGroup.name);
                OnPatrolReachedNode();
            }

            // After OnPatrolReachedNode above, the spread check uses the newly chosen path name.
            if (IsPatrolGroupTooSpread())
            {
                CompactPatrolGroup();
            }
        }

        /// <summary>
        /// Activates the patrol when any player unit is closer than 100 units to the stored spawn
        /// centre, showing the group and starting its current path.
        /// </summary>
        private void UpdateActiveStatus(List<ServerUnit> playerUnits)
        {
            if (isActive)
            {
                return;
            }

            foreach (ServerUnit unit in playerUnits)
            {
                // A unit carried by another unit (for example crew inside a vehicle) is measured
                // at its owner's position.
                Vec2 unitPosition = (Vec2)(!unit.HasOwner() ? unit.ServerPosition : unit.ownerUnit.ServerPosition);

                if (Vec2.Distance(unitPosition, center) < 100.0f)
                {
                    isActive = true;
                    patrolGroup.ShowUnitGroup(true);
                    StartPatrol();
                    return;
                }
            }
        }

        /// <summary>
        /// Called from OnUnitEnteredLocation when an own unit enters triggerLocationName; does the
        /// same as proximity activation but logs the trigger.
        /// </summary>
        public void OnPlayerEnteredTriggerLocation()
        {
            if (isActive)
            {
                return;
            }
            isActive = true;
            patrolGroup.ShowUnitGroup(true);
            UnityEngine.Debug.LogFormat(">>> {0} patrol group is triggered by location! <<<", patrolGroup.name);
            StartPatrol();
        }

        /// <summary>
        /// Returns true when any unit stands more than 20 units from the point of the current path
        /// nearest the group centre; groups that are already compacting, in combat or helping
        /// another group are never reported as spread.
        /// </summary>
        private bool IsPatrolGroupTooSpread()
        {
            SplineData nodePath = MonoBehaviourSingleton<GameLogic>.instance.GetPath(
                string.Format("P_{0}_out_{1}", previousNode.nodeName, currentNode.nodeName));

            if (isPatrolGroupCompacting)
            {
                return false;
            }

            if (patrolGroup.isGroupInCombat)
            {
                return false;
            }

            if (patrolGroup.helpedGroup != null)
            {
                return false;
            }

            // The reference point is the closest path point to the group's average position, so
            // one straggler beyond 20 units is enough to return true.
            Vec2 closestPathPosition = nodePath.GetClosestPoint2D((Vec2)MissionHelper.GetUnitsCenter(patrolGroup.units));

            foreach (ServerUnit unit in patrolGroup.units)
            {
                if (Vec2.Distance(closestPathPosition, (Vec2)unit.ServerPosition) > 20.0f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Regroups the patrol onto its path: it finds the path node nearest the group centre,
        /// makes the group Dumb and Defensive, then moves all units there in formation and restarts
        /// the patrol when the move finishes.
        /// </summary>
        private void CompactPatrolGroup()
        {
            Vector3 pos;
            Vector3 dir;
            SplineData nodePath = MonoBehaviourSingleton<GameLogic>.instance.GetPath(
                string.Format("P_{0}_out_{1}", previousNode.nodeName, currentNode.nodeName));

            float _pos;
            float _deviation;
            // pos and dir are captured by the command delegate below, so they must be computed
            // before the command is queued.
            nodePath.GetClosestNode(MissionHelper.GetUnitsCenter(patrolGroup.units), out pos, out dir, out _pos, out _deviation);

            // The group is switched to Dumb so its own AI does not override the formation move; it
            // is set back to Freelancer in the completion callback.
            MonoBehaviourSingleton<Mission>.instance.ChangeUnitGroupType(patrolGroup, UnitGroup.UnitGroupType.Dumb);

            foreach (ServerUnit unit in patrolGroup.units)
            {
                unit.state.behaviour = UnitState.Behaviour.Defensive;
            }

            // The movement is queued through AddCommand, so isPatrolGroupCompacting only becomes
            // true when the queued delegate actually runs.
            MonoBehaviourSingleton<Mission>.instance.AddCommand("PatrolToFormation", delegate()
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                cmd.targetPoint = pos;
                cmd.direction = Vec2.DirToAngle((Vec2)dir);
                cmd.intParam = 2;
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(
                    patrolGroup.units, cmd, delegate (UnitGroup a) 
                    {
                        StartPatrol();
                        isPatrolGroupCompacting = false;
                        MonoBehaviourSingleton<Mission>.instance.ChangeUnitGroupType(patrolGroup, UnitGroup.UnitGroupType.Freelancer);
                    }, patrolGroup));
                // Set after the movement is registered; the completion callback clears it again
                // once the group has reached the formation point.
                isPatrolGroupCompacting = true;
                UnityEngine.Debug.Log(string.Format("{0} is compacting on the position: {1} with an angle of {2}", patrolGroup.name, cmd.targetPoint, cmd.direction));
            });
        }

        /// <summary>
        /// Called when a unit of this group enters a location whose name contains "_" plus the
        /// current node's name, and again from Update after deferred handling.
        /// </summary>
        public void OnPatrolReachedNode()
        {
            // While helping another group, the arrival is only recorded; Update replays it once
            // helpedGroup is null.
            if (patrolGroup.helpedGroup != null) 
            {
                patrolNodeReachedDuringHelping = true;
                return;
            }
            // The type is recomputed at every node, so a group that loses all its ground vehicles
            // starts choosing infantry edges.
            UpdatePatrolType();
            UpdatePatrolDestination();
            StartPatrol();
        }

        /// <summary>
        /// Picks a random next node from currentNode's neighbours, filtered by the vehicle flag for
        /// vehicle patrols, and shifts currentNode into previousNode.
        /// </summary>
        private void UpdatePatrolDestination()
        {
            List<PatrolGraphNode> allValidNodes = new List<PatrolGraphNode>();

            // Example: a vehicle patrol arriving at E from D sees C, D and F, all flagged true; D
            // is then removed below, leaving C or F.
            foreach (var node in currentNode.availableNodes)
            {
                if (patrolType == PatrolType.VehiclePatrol)
                {
                    if (node.Value)
                    {
                        allValidNodes.Add(node.Key);
                    }
                }
                else
                {
                    allValidNodes.Add(node.Key);
                }
            }

            // The way back is removed only when another choice exists, so a dead end such as a
            // node with a single neighbour sends the patrol back where it came from.
            if (allValidNodes.Count > 1)
            {
                allValidNodes.Remove(previousNode);
            }

            // With no valid neighbour (a vehicle patrol at a node whose edges are all false) the
            // nodes stay unchanged and StartPatrol repeats the same path.
            if (allValidNodes.Count > 0)
            {
                previousNode = currentNode;
                // ServerRandom is used for the choice rather than System.Random.
                currentNode = allValidNodes[ServerRandom.Range(0, allValidNodes.Count)];
            }
            else
            {
                UnityEngine.Debug.LogFormat("<color=red>>>> PATROL INFO: ERROR --> {0} did not find any valid paths from {1} <<<</color>", patrolGroup.name, currentNode.nodeName);
            }
        }

        /// <summary>
        /// Sends the group along "P_previous_out_current" in Patrol move mode; vehicle patrols
        /// first get their fuel refilled, but only units whose prototype uses fuel.
        /// </summary>
        private void StartPatrol()
        {
            // patrolType keeps its default value until UpdatePatrolType first runs at a node, so
            // the first path started after activation uses that default.
            if (patrolType == PatrolType.VehiclePatrol)
            {
                foreach (ServerUnit unit in patrolGroup.units)
                {
                    if (unit.prototype.fuel > 0)
                    {
                        unit.state.resources.fuel = 1.0f;
                    }
                }
            }

            // Example: previousNode "E" and currentNode "C" give "P_E_out_C".
            string newPath = "P_" + previousNode.nodeName + "_out_" + currentNode.nodeName;
            
            // If no path with that name exists the group receives no move order and stays where it
            // is until something else moves it.
            if (MonoBehaviourSingleton<GameLogic>.instance.GetPath(newPath) != null)
            {
                MonoBehaviourSingleton<Mission>.instance.AttackMoveOnPath(patrolGroup.name, newPath, MoveMode.Patrol);
                UnityEngine.Debug.LogFormat(">>> PATROL INFO: The new path for {0} - {1} <<<", patrolGroup.name, newPath);
                return;
            }
            else
            {
                UnityEngine.Debug.LogFormat("<color=red>>>> PATROL INFO: There is no such path as {0} - {1} has stopped <<<</color>", newPath, patrolGroup.name);
            }
        }
    }

    /// <summary>
    /// Counts server frames and is reset to zero each time it reaches a multiple of
    /// GameLogic.serverFPS.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Incremented once per serverFPS frames; patrol updates run when it is divisible by 5.
    /// </summary>
    internal ulong missionTimerSec;
    internal ServerUnit escapeTank;
    /// <summary>
    /// All units the squad must keep alive; it starts as the core group, and freed prisoners are
    /// appended when the prisoners objective completes.
    /// </summary>
    internal List<ServerUnit> playerUnits;
    private UnitGroup playerGroup;
    private ServerUnit sniper;
    private ServerUnit officer;
    internal ServerUnit medic;
    internal ServerUnit supplyVehicleNorth;
    internal ServerUnit repairVehicleSouth;
    internal ServerUnit supplyVehicleSouth;
    internal ServerUnit mainWarehouse;
    private ServerUnit left_Warehouse;
    private ServerUnit right_Warehouse;
    private ServerUnit warehouse_barrel;

    #region Objectives
    internal Objective allMenMustSurvive;
    internal Objective repairTank;
    internal Objective escapeInTank;
    internal Objective crossTheRiver;
    internal Objective prisoners;
    internal Objective escapeInBoat;
    internal Objective blowUpWarehouse;
    internal Objective lureOutGermans;
    #endregion

    #region Prototypes
    public UnitPrototype skytrain;
    public UnitPrototype tnt;
    public UnitPrototype ge_halftrack;
    #endregion

    #region Patrols

    /// <summary>
    /// Filled once in AssemblePatrolGraph; OnServerUpdate and OnUnitEnteredLocation iterate it, so
    /// it must exist before the first server update.
    /// </summary>
    private List<Patrol> patrols;
    /// <summary>
    /// Enemy halftracks of the ge_halftrack prototype whose group name contains "Patrol"; the first
    /// one seen by Player1 plays the halftrack chatter.
    /// </summary>
    private List<ServerUnit> halftrack_patrols;
    /// <summary>
    /// Enemy ground vehicles watched each frame; a vehicle that needs critical repair is destroyed
    /// and dropped from the list.
    /// </summary>
    private List<ServerUnit> enemyGroundVehicles;
    /// <summary>
    /// Enemy groups present at start; a group is removed when wiped out, so each can cause wipe-out
    /// chatter only once.
    /// </summary>
    private List<UnitGroup> enemyUnitGroups;

    #endregion

    #region Moodchatter
    /// <summary>
    /// Parallel with moodChatterType: entry i is the chatter code whose category is
    /// moodChatterType[i].
    /// </summary>
    private string[] moodChatterCodes;
    /// <summary>
    /// Category index for each mood chatter code; it must stay below the length of
    /// moodChatterTypeEnabled.
    /// </summary>
    private int[] moodChatterType;
    /// <summary>
    /// One flag per category; playing a code clears its category's flag until the hold timer given
    /// to PlayMoodChatter expires.
    /// </summary>
    private bool[] moodChatterTypeEnabled;
    #endregion

    private bool halftrack_chatter;
    internal bool repairVehcileFound;
    private Vec2 deadSoldiersPosition;
    private Vec2 deadSoldiersPosition2;

    /// <summary>
    /// Counts landed paratrooper units during the opening cutscene; the third landing ends it.
    /// </summary>
    private int paratroopersJumped;
    private bool cutsceneEnded;
    private bool deadSoldiersTriggered;
    private bool deadSoldiersTriggered2;
    private bool escapeTankTriggered;

    public B02_BEL()
    {
    }

    /// <summary>
    /// Builds twelve nodes and their edges, creates all patrols with their starting edge and
    /// optional trigger location, and hides every patrol group until activated.
    /// </summary>
    private void AssemblePatrolGraph()
    {
        // Edges are directed and declared separately per node, so a pair may be vehicle-usable one
        // way only; for example b to c is false and e to c is true.
        PatrolGraphNode a = new PatrolGraphNode { nodeName = "A" };
        PatrolGraphNode b = new PatrolGraphNode { nodeName = "B" };
        PatrolGraphNode c = new PatrolGraphNode { nodeName = "C" };
        PatrolGraphNode d = new PatrolGraphNode { nodeName = "D" };
        PatrolGraphNode e = new PatrolGraphNode { nodeName = "E" };
        PatrolGraphNode f = new PatrolGraphNode { nodeName = "F" };
        PatrolGraphNode g = new PatrolGraphNode { nodeName = "H" };
        PatrolGraphNode h = new PatrolGraphNode { nodeName = "I" };
        PatrolGraphNode i = new PatrolGraphNode { nodeName = "J" };
        PatrolGraphNode j = new PatrolGraphNode { nodeName = "K" };
        PatrolGraphNode k = new PatrolGraphNode { nodeName = "L" };
        PatrolGraphNode l = new PatrolGraphNode { nodeName = "M" };

        a.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { b, true }, { d, true } });
        b.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { a, true }, { c, false } });
        c.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { b, false }, { e, true }, { l, false } });
        d.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { a, true }, { e, true }, { f, false } });
        e.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { c, true }, { d, true }, { f, true } });
        f.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { d, false }, { e, true }, { l, false }, { g, true }, { k, true } });
        g.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { f, false }, { i, true }, { h, false } });
        h.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { g, true } });
        i.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { g, false }, { j, true }, { k, true } });
        j.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { i, true }, { k, true } });
        k.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { j, true }, { i, true }, { f, true }, { l, false } });
        l.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool> { { c, false }, { f, false }, { k, false } });

        // Each entry gives the group, the node it comes from and the node it heads to first, so
        // its first path is "P_from_out_to"; GetUnitGroup must find every group named here.
        this.patrols = new List<Patrol>
        {
            new Patrol(GetUnitGroup("G_Patrol_1"), a, d),
            new Patrol(GetUnitGroup("G_Patrol_2"), a, b),
            new Patrol(GetUnitGroup("G_Patrol_3"), e, d),
            new Patrol(GetUnitGroup("G_Patrol_4"), f, e),
            new Patrol(GetUnitGroup("G_Patrol_5"), e, c),
            new Patrol(GetUnitGroup("G_Patrol_6"), f, g),
            new Patrol(GetUnitGroup("G_Patrol_7"), i, g),
            new Patrol(GetUnitGroup("G_Patrol_8"), i, j, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_9"), j, k, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_10"), i, k, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_11"), d, f),
            new Patrol(GetUnitGroup("G_Patrol_12"), c, b),
            new Patrol(GetUnitGroup("G_Patrol_13"), b, c),
            new Patrol(GetUnitGroup("G_Patrol_14"), c, l),
            new Patrol(GetUnitGroup("G_Patrol_15"), g, f),
            new Patrol(GetUnitGroup("G_Patrol_16"), h, g),
            new Patrol(GetUnitGroup("G_Patrol_17"), k, i, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_18"), a, d),
            new Patrol(GetUnitGroup("G_Patrol_19"), d, e),
            new Patrol(GetUnitGroup("G_Patrol_20"), d, a),
            new Patrol(GetUnitGroup("G_Patrol_21"), b, a),
            new Patrol(GetUnitGroup("G_Patrol_22"), e, f),
            new Patrol(GetUnitGroup("G_Patrol_23"), k, i, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_24"), j, k, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_25"), g, i, "L_SouthEast_Region_Trigger"),
            new Patrol(GetUnitGroup("G_Patrol_26"), h, g),
            new Patrol(GetUnitGroup("G_Patrol_27"), g, h)
        };

        // Hidden groups are shown again by activation; until then they are only checked for
        // proximity or a trigger entry.
        foreach (Patrol patrol in patrols)
        {
            patrol.patrolGroup.ShowUnitGroup(false);
        }
    }

    /// <summary>
    /// Order matters: units, groups and chatter tables are gathered before AssemblePatrolGraph, and
    /// the cutscene starts last, once the core group has been handed to Player3.
    /// </summary>
    internal override void OnStart()
    {
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);

        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);

        this.escapeTank = GetUnitByName("EscapeTank");
        // Marked neutral so enemies do not target the tank before the escape-tank chain.
        this.escapeTank.state.isNeutralTarget = true;

        playerGroup = GetUnitGroup("G_player1_Core");
        playerUnits = new List<ServerUnit>();
        // A copy of the group's unit list, so later additions such as freed prisoners do not
        // change the group itself.
        playerUnits.AddRange(playerGroup.units);

        officer = playerGroup.GetUnitByName("US_para_officer_bm");
        medic = playerGroup.GetUnitByName("US_para_medic_bm");
        sniper = playerGroup.GetUnitByName("US_para_sniper");
        // Indices 0, 1 and 2 of the helper's warehouse list are taken as the main, left and right
        // warehouses.
        mainWarehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[0].serverUnit;
        left_Warehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[1].serverUnit;
        right_Warehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[2].serverUnit;
        warehouse_barrel = GetUnitByName("ExplosiveBarrel1_cutscene");
        supplyVehicleNorth = GetUnitByName("GE_supply_north");
        supplyVehicleSouth = GetUnitByName("GE_supply_south");
        repairVehicleSouth = GetUnitByName("GE_repair_south");

        GetUnitGroup("G_player1_AlliedPrisoners_Dummy").ShowUnitGroup(false);
        GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(false);
        GetUnitGroup("G_player1_CabinAllies").ShowUnitGroup(false);
        GetUnitGroup("G_player2_cabin2_ambush").ShowUnitGroup(false);

        // Seven codes in four categories: two of type 0, two of type 1, one of type 2 and two of
        // type 3.
        this.moodChatterCodes = new string[]
        {
            "b02_sniper_01_cc",
            "b02_officer_01_cc",
            "b02_sniper_02_cc",
            "b02_sniper_03_cc",
            "b02_medic_05_cc",
            "b02_officer_03_cc",
            "b02_officer_04_cc"
        };

        this.moodChatterType = new int[]
        {
            0,
            0,
            1,
            1,
            2,
            3,
            3
        };

        // All four categories start enabled.
        this.moodChatterTypeEnabled = new bool[] { true, true, true, true };

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        halftrack_patrols = new List<ServerUnit>();
        enemyGroundVehicles = new List<ServerUnit>();

        // Enemy status is judged relative to Player1 only.
        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                if(unit.IsGroundVehicle())
                {
                    enemyGroundVehicles.Add(unit);

                    if (unit.prototype == ge_halftrack)
                    {
                        if (unit.unitGroup && unit.unitGroup.name.Contains("Patrol"))
                        {
                            halftrack_patrols.Add(unit);
                        }
                    } 
                }
            }
        }

        // Only groups enemy to Player1 at start are tracked for the wipe-out chatter.
        enemyUnitGroups = new List<UnitGroup>();
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                enemyUnitGroups.Add(unitGroup);
            }
        }

        // Must run after the enemy lists are built, since patrol groups are hidden there and
        // patrols need their units for the spawn centre.
        AssemblePatrolGraph();

        deadSoldiersPosition = (Vec2)MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners_Dead").units);
        deadSoldiersPosition2 = (Vec2)MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners_Dead_2").units);

        // The core squad belongs to Player3 during the cutscene and is handed back to Player1 in
        // FirstCabinCutscene.
        this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        // Targeting on G_warehouse_1 stays off until the cutscene re-enables it after 6 seconds.
        GetUnitGroup("G_warehouse_1").EnableTargeting(false);
        this.GetUnitGroup("G_player1_AlliedPrisoners").ShowUnitGroup(false);
        this.AttackMoveOnPath("G_warehouse_3", "P_warehouse_patrol_1", MoveMode.Patrol, null);
        this.AttackMoveOnPath("G_warehouse_4", "P_warehouse_patrol_1", MoveMode.Patrol, null);
        this.SetVehicleLights(true);
        StartCutscene();
    }

    /// <summary>
    /// Runs the opening on delays: the camera turns at once and after 1 second, the alarm sounds at
    /// 5, G_warehouse_1 becomes targetable at 6, the paratrooper plane with the core squad is
    /// called at 16, and the camera cuts to the second path at 18.
    /// </summary>
    private void StartCutscene()
    {
        EnableCameraCutsceneMode();
        SendCutscenePatartooperPlanes();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.isAllEnemyUnitVisible = true;

        DelayCall(6.0f, delegate() { GetUnitGroup("G_warehouse_1").EnableTargeting(true); });
        // The strike drops the core group's units near L_para_targetLoc from L_para_5, and each
        // landing calls OnParatrooperLanded.
        DelayCall(16.0f, delegate() 
        {  
            AddAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane, 1, 1);
            ServerUnit unit = CallAirStrike(AircraftType.ParatrooperPlane, "L_para_targetLoc", PlayerId.Player3, null, OnParatrooperLanded, GetUnitGroup("G_player1_Core").units, "L_para_5");
            unit.state.hp = 0.3f;
        });
        // The first camera path lasts 17 seconds, ending just before the 18-second cut below.
        cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_1", 0.0f, 17.0f);

        // The second path runs 9 seconds and then chains into the third for 4 seconds; the
        // detector dummies and G_warehouse_5 are hidden at the moment of the cut.
        DelayCall(18.0f, delegate() 
        {             
            cutsceneCamera.TeleportTo(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_Cutscene_Paratrooper_2").spine[0].point, 0.0f, null, delegate ()
            {
                cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_2", 0.0f, 9.0f, null, delegate ()
                {
                    cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_3", 0.0f, 4.0f);
                });
                cutsceneCamera.TurnTo(20.0f, 60.0f);
                GetUnitGroup("G_detectorDummies").ShowUnitGroup(false);
                GetUnitGroup("G_warehouse_5").ShowUnitGroup(false);
            });
        });

        // These two calls set the starting view immediately; the delayed turn a second later
        // overrides it.
        cutsceneCamera.TurnTo(20.0f, 0.0f);
        cutsceneCamera.ZoomTo(1.6f, 0f);
        DelayCall(1.0f, delegate() { cutsceneCamera.TurnTo(0f, 15f); });
    }

    private void SkipCutscene()
    {
        this.CreateObjective<B02_BEL_ExtractionPoint>("b02_07", new object[0]);
        this.CreateObjective<B02_BEL_AllMenMustSurvive>("b02_01", new object[0]);
    }

    /// <summary>
    /// Plays a mood chatter only if its code is in the table, no mission chatter is in use, and its
    /// category is not on hold; playing it puts the whole category on hold for onHoldTiimer
    /// seconds.
    /// </summary>
    internal void PlayMoodChatter(Portrait portrait, string chatterCode, float onHoldTiimer)
    {
        int chatterKey = -1;
        // The loop does not stop at a match, so if a code appeared twice the last index would be
        // used.
        for (int i = 0; i < this.moodChatterCodes.Length; i++)
        {
            string key = moodChatterCodes[i];
            if (key == chatterCode)
            {
                chatterKey = i;
            }
        }
        if (chatterKey < 0)
        {
            UnityEngine.Debug.LogFormat("Mood chatter key not found: {0}", new object[]
            {
                chatterCode
            });
            return;
        }
        // Mission chatter takes priority: while it is in use, mood chatter is dropped, not queued.
        if (MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
        {
            UnityEngine.Debug.Log("Could not play mood chatter because other chatter was used!");
            return;
        }
        // Example: "b02_sniper_02_cc" is index 2, category 1; after it plays, "b02_sniper_03_cc"
        // is also on hold for the timer because it shares category 1.
        int chatterTypeIndex = this.moodChatterType[chatterKey];
        if (this.moodChatterTypeEnabled.Length <= chatterTypeIndex)
        {
            UnityEngine.Debug.Log("Something went wrong with mood chatter indices!");
            return;
        }
        if (!this.moodChatterTypeEnabled[chatterTypeIndex])
        {
            UnityEngine.Debug.LogFormat("Mood chatter is on hold: {0}", new object[]
            {
                chatterCode
            });
            return;
        }
        // The flag is cleared before the chatter starts, and DelayCall sets it again after the
        // hold time.
        this.moodChatterTypeEnabled[chatterTypeIndex] = false;
        DelayCall(onHoldTiimer, delegate()
        {
            this.moodChatterTypeEnabled[chatterTypeIndex] = true;
        });
        MissionChatter(portrait, this.moodChatterCodes[chatterKey], 0.0f, 0.0f, MissionVoiceMode.Normal);
    }

    /// <summary>
    /// Reacts only to groups tracked in enemyUnitGroups, and removes each one so it is handled
    /// once.
    /// </summary>
    internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (enemyUnitGroups.Contains(unitGroup))
        {
            enemyUnitGroups.Remove(unitGroup);
            // The chatter plays only when the frustum check for the group's centre returns less
            // than 1.
            if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere((Vector3)unitGroup.center, 1.0f) < 1)
            {
                // Builds a code such as "b02_sniper_02_cc" from the random number; the 60-second
                // hold blocks further category-1 chatter.
                string whichAllyChatter = "b02_sniper_0" + ServerRandom.Range(2, 4) + "_cc";
                PlayMoodChatter(Portrait.US_AirbSniper, whichAllyChatter, 60.0f);
            }
        }
    }

    /// <summary>
    /// Spawns five Player3 transport planes at locations L_para_0 to L_para_4, flies each 350 units
    /// forward along its spawn yaw and removes it on arrival; the alarm sound is scheduled 5
    /// seconds in.
    /// </summary>
    private void SendCutscenePatartooperPlanes()
    {
        DelayCall(5f, delegate () { 
            Play3DMissionSound("bomb_alarm");  });

        for (int i = 0; i <= 4; i++)
        {
            Location spawnLocation = GetLocation("L_para_" + i);
            // The target lies 350 units ahead in the direction the spawn location faces around the
            // vertical axis.
            Vec2 targetPosition = (Vec2) spawnLocation.position + Vec2.Rotate(Vec2.forward * 350.0f, spawnLocation.rotation.eulerAngles.y);
            ServerUnit thisPlane = CreateUnit(skytrain, spawnLocation.position, spawnLocation.rotation, PlayerId.Player3);
            thisPlane.state.hp = 0.3f;

            // Only the fifth plane, spawned at L_para_4, is made a neutral target.
            if (i == 4)
            {
                thisPlane.state.isNeutralTarget = true;
            }

            // thisPlane and targetPosition are declared inside the loop body, so each queued
            // delegate keeps its own plane and target.
            AddCommand("MoveAircraft", delegate()
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
                cmd.targetPoint = (Vector3)targetPosition;
                cmd.flags |= CommandFlags.Internal;
                cmd.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
                {
                    RemoveUnit(executor);
                };
                thisPlane.ExecuteCommand(cmd, true);
            });
        }
    }

    /// <summary>
    /// Counts landing callbacks; on the third it ends the cutscene, moves the squad into a ring at
    /// the drop point and plays two officer lines, and the end of the second line leads to
    /// FirstCabinCutscene through OnChatterEnded.
    /// </summary>
    private void OnParatrooperLanded(ServerUnit unit, UnitCommand ucmd)
    {
        if (cutsceneEnded)
        {
            return;
        }
        paratroopersJumped++;

        // cutsceneEnded makes every later landing callback return at once, so the ending runs only
        // once.
        if (paratroopersJumped >= 3)
        {
            cutsceneEnded = true;

            cutsceneCamera.TeleportTo(GetLocation("L_para_targetLoc").position, 30f, 0f, delegate()
            {
                cutsceneCamera.TurnTo(0f, 10f);
                MovePlayerUnitsInFormation(playerUnits ,(Vec2)GetLocation("L_para_targetLoc").position);
                MissionChatter(Portrait.US_AirbSgt, "b02_officer_07_cutscene", 0f, 0.5f);
                MissionChatter(Portrait.US_AirbSgt, "b02_officer_08_cutscene", 0f, 1.0f);
            });
        }
    }

    #region Chains

    /// <summary>
    /// Fires once: its own trigger zone is disabled, the town zones are disabled as well so
    /// TriggerTown no longer fires, and the end of "b02_sniper_01_aw" creates the warehouse
    /// objective.
    /// </summary>
    private void TriggerAmmoWarehouse()
    {
        DisableLocation("L_AmmoWareHouseTriggerZone_1");
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_aw", 0.0f, 2.0f);
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_aw", 0.0f, 2.0f);
        UnityEngine.Debug.Log(">>> Ammo warehouse chain triggered <<<");
        DisableLocation("L_TownTriggerZone_1");
        DisableLocation("L_TownTriggerZone_2");
    }

    /// <summary>
    /// Disables all three boathouse zones so this runs once; the end of "b02_medic_01_b" shows the
    /// boathouse dummy and creates the boat objective.
    /// </summary>
    private void TriggerBoatHouse()
    {
        DisableLocation("L_BoatHouseTriggerZone_1");
        DisableLocation("L_BoatHouseTriggerZone_2");
        DisableLocation("L_BoatHouseTriggerZone_3");

        MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_b", 0.0f, 2.0f);
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_b", 0.0f, 2.0f);
    }

    #endregion

    /// <summary>
    /// Each frame it checks enemy vehicles; once every GameLogic.serverFPS frames it advances the
    /// timer and runs chatter, dead-soldier and neutral-target checks, and every fifth timer tick
    /// it updates all patrols.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        // The loop runs backwards so removing the current vehicle does not skip the next one.
        for (int i = enemyGroundVehicles.Count - 1; i >= 0; i--)
        {
            ServerUnit vehicle = enemyGroundVehicles[i];

            if (!vehicle.isActive)
            {
                continue;
            }


            // A vehicle that needs critical repair is destroyed by setting its hp to zero and is
            // no longer watched.
            if (vehicle.NeedCriticalRepair())
            {
                vehicle.state.hp = 0;
                enemyGroundVehicles.Remove(vehicle);
            }
        }

        // With serverFPS at, say, 20, this block runs on frames 20, 40 and so on; the counter is
        // reset to zero each time, so it never grows large.
        if (serverFrameCount % GameLogic.serverFPS == 0)
        {
            missionTimerSec++;
            serverFrameCount = 0;
            CheckHalftrackChatter();
            CheckDeadSoldiersNearby();

            // Player units become normal targets once they are no longer carried by an owner unit.
            foreach (ServerUnit unit in playerUnits)
            {
                if (!unit.HasOwner() && unit.state.isNeutralTarget)
                {
                    unit.state.isNeutralTarget = false;
                    UnityEngine.Debug.LogFormat(">>> {0} is no longer a neutral target! <<<", unit.name);
                }
            }

            // Patrols are stepped every fifth timer tick, so activation and spread checks happen
            // at that rate rather than every tick.
            if (missionTimerSec % 5u == 0)
            {
                foreach (Patrol patrol in patrols)
                {
                    patrol.Update(playerUnits);
                }
            }
        }
    }

    /// <summary>
    /// Plays the halftrack warning pair once, when any patrol halftrack is first visible to
    /// Player1, and then never checks again.
    /// </summary>
    private void CheckHalftrackChatter()
    {
        if (!halftrack_chatter)
        {
            foreach (ServerUnit halftrack in halftrack_patrols)
            {
                if (halftrack.IsVisible(PlayerId.Player1))
                {
                    MissionChatter(Portrait.US_AirbMedic, "b02_medic_06_cc", 0.0f, 0.5f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.US_AirbSniper, "b02_sniper_05_cc", 0.0f, 0.5f, MissionVoiceMode.Normal);
                    halftrack_chatter = true;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Within 80 units of either dead-soldier group centre, that group's units are killed once; the
    /// escape-tank visibility check also sits inside the loop and so only runs while playerUnits is
    /// not empty.
    /// </summary>
    private void CheckDeadSoldiersNearby()
    {
        foreach (ServerUnit playerUnit in playerUnits)
        {
            if (!deadSoldiersTriggered)
            {
                if (Vec2.Distance((Vec2)playerUnit.ServerPosition, deadSoldiersPosition) < 80.0f)
                {
                    deadSoldiersTriggered = true;
                    UnitGroup deadSoldiers = GetUnitGroup("G_player1_AlliedPrisoners_Dead");
                    foreach (ServerUnit unit in deadSoldiers.units)
                    {
                        unit.state.hp = 0.0f;
                    }

                    UnityEngine.Debug.Log(">>> Dead parachutes triggered <<<");
                }
            }
            if (!deadSoldiersTriggered2)
            {
                if (Vec2.Distance((Vec2)playerUnit.ServerPosition, deadSoldiersPosition2) < 80.0f)
                {
                    deadSoldiersTriggered2 = true;
                    UnitGroup deadSoldiers = GetUnitGroup("G_player1_AlliedPrisoners_Dead_2");
                    foreach (ServerUnit unit in deadSoldiers.units)
                    {
                        unit.state.hp = 0.0f;
                    }
                    UnityEngine.Debug.Log(">>> Dead parachutes triggered <<<");
                }
            }

            // The flag is set before the chain runs, so even if TriggerEscapeTankObjective bails
            // out it is never attempted again.
            if (!escapeTankTriggered)
            {
                if (escapeTank.IsVisible(PlayerId.Player1))
                {
                    escapeTankTriggered = true;
                    TriggerEscapeTankObjective();
                }
            }
        }
    }

    /// <summary>
    /// Hands the squad to Player3 for the ending; a unit whose owner is not yet on Player3 has its
    /// owner reassigned, and every other unit is reassigned itself.
    /// </summary>
    private void StartEndingCutscene()
    {
        foreach (ServerUnit unit in playerUnits)
        {
            // Owned units are handled through their owner so a carried unit and its vehicle end up
            // under the same player.
            if (unit.HasOwner() && unit.ownerUnit.state.player != PlayerId.Player3)
            {
                unit.ownerUnit.SetPlayer(PlayerId.Player3);
            }
            else
            {
                unit.SetPlayer(PlayerId.Player3);
            }
        }
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_ec", 0.0f, 0.5f);
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_ec", 0.0f, 1.0f);
        MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_ec", 0.0f, 2.0f);
    }

    #region End of Chains

    /// <summary>
    /// Starts the escape-tank chain only if the southern repair vehicle survives; the end of
    /// "b02_sniper_03_t" creates the repair objective through OnChatterEnded.
    /// </summary>
    private void TriggerEscapeTankObjective()
    {
        // With the repair vehicle gone, only two lines play and no objective is created.
        if (repairVehicleSouth.isDead || repairVehicleSouth.isDestroyed)
        {
            MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_t", 0.0f, 2.0f);
            MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_r", 0.0f, 2.0f);
            UnityEngine.Debug.Log(">>> Escape tank chain did not trigger because repair vehicle is destroyed <<<");
            return;
        }

        // The POI warning is delayed 3 seconds after the chatter starts.
        DelayCall(3.0f, delegate () { SendMinimapWarning(MinimapWarningType.POI, escapeTank.ServerPosition); });
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_t", 0.0f, 0.5f, MissionVoiceMode.Normal);
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_04_t", 0.0f, 2.0f, MissionVoiceMode.Normal);
        UnityEngine.Debug.Log(">>> Escape tank chain triggered <<<");
    }

    /// <summary>
    /// Shows cabin1 with a four-line exchange, returns the core squad to Player1 and activates the
    /// cabin's final trigger; the end of "b02_medic_02_fc" closes the cutscene in OnChatterEnded.
    /// </summary>
    private void FirstCabinCutscene()
    {
        Vec2 cutscenePosition = (Vec2)GetUnitByName("cabin1").ServerPosition;

        cutsceneCamera.MoveToPoint((Vector3)cutscenePosition, 4.0f, delegate()
        {
            cutsceneCamera.TurnTo(-60.0f, 20.0f);
            DelayCall(1.5f, delegate()
            {                
                MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_fc", 0.0f, 1.0f);
                MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_fc", 0.0f, 0.2f);
                MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_fc", 0.0f, 0.2f);
                MissionChatter(Portrait.US_AirbMedic, "b02_medic_02_fc", 0.0f, 0.0f);
            });
        });
        // This runs immediately, not after the camera move, so the squad is under Player1 control
        // as soon as the cutscene begins.
        this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        GetLocation("L_Cabin1_FinalTrigger").activeLocation = true;
    }

    /// <summary>
    /// After the objective is completed this method is being called to check for additional events that might require action.
    /// </summary>
    internal void OnObjectiveCompleted(Objective objective)
    {
        // Every completed objective is destroyed and marked successful, even when none of the
        // follow-up cases below apply.
        DestroyObjective(objective);
        SetObjectiveSuccess(objective);
        // Once crossTheRiver has been cleared, completions get no follow-up handling, including
        // the nested call from HideAllUncompletedObjectives.
        if (crossTheRiver == null)
        {
            return;
        }

        // crossTheRiver is cleared only after the recursive call, so that call still passes the
        // null check and reaches the allMenMustSurvive case.
        if (objective == crossTheRiver)
        {
            // Completing the crossing also completes the survival objective, which clears
            // allMenMustSurvive.
            OnObjectiveCompleted(allMenMustSurvive);
            // From here on, later completions skip the follow-up chains.
            crossTheRiver = null;
            HideAllUncompletedObjectives();
            StartEndingCutscene();
            return;
        }

        if (objective == allMenMustSurvive)
        {
            allMenMustSurvive = null;
            return;
        }

        // The closing line depends on fuel: fuel above zero plays "b02_officer_02_t", otherwise
        // "b02_officer_03_t", and either one creates the escape-tank objective when it ends.
        if (objective == repairTank)
        {
            string repairChatter;

            if (escapeTank.state.resources.fuel > 0.0f)
            {
                repairChatter = "b02_officer_02_t";
            }
            else
            {
                repairChatter = "b02_officer_03_t";
            }

            MissionChatter(Portrait.US_AirbSgt, repairChatter, 0.0f, 2.0f, MissionVoiceMode.Normal);

            return; 
        }

        // Frees the prisoners and adds them to playerUnits, so from now on they count for
        // survival, the boat counter and teleports.
        if (objective == prisoners)
        {
            prisoners = null;
            MissionChatter(Portrait.US_AirbSld, "b02_smg_01_p", 0f, 0.2f);
            MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_p", 0f, 2.0f, MissionVoiceMode.Normal);

            UnitGroup prisonerGroup = GetUnitGroup("G_player1_AlliedPrisoners");
            foreach (ServerUnit unit in prisonerGroup.units)
            {
                unit.state.isPrisoner = false;
            }
            // Added before the player change, which is delayed to the next frame.
            playerUnits.AddRange(prisonerGroup.units);

            DisableLocation("L_Prisoners_Player2Count");
            DisableLocation("L_Prisoners_RescueZone");
            // prisonerGroup is captured by the delegate, so the next-frame call still finds the
            // group.
            DelayCallNextFrame(delegate () { SetPlayerForUnitGroup(prisonerGroup, PlayerId.Player1); });

            ShowUnitGroup("G_player1_AlliedPrisoners_Dummy", false);

            return;
        }

        // The field is cleared before the cutscene so a second completion does not start it again.
        if (objective == blowUpWarehouse)
        {
            blowUpWarehouse = null;
            StartWareHouseCutscene();
            return;
        }

        // Updates the text of the objective after it has been destroyed and marked successful,
        // then starts the boat crossing cutscene.
        if (objective == escapeInBoat)
        {
            escapeInBoat = null;
            GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(false);
            UpdateObjectiveText(objective, "b02_06_final");
            TriggerRiverCrossing();
            return;
        }

        if (objective == escapeInTank)
        {
            escapeInTank = null;
            return;
        }

        if (objective == lureOutGermans)
        {
            lureOutGermans = null;
            this.MoveOnPath("G_help_3", "P_townToWarehouse_1", MoveMode.Normal);
            this.MoveOnPath("G_help_4", "P_townToWarehouse_2", MoveMode.Normal);
            UnityEngine.Debug.Log(">>> Nazis has been lured out from the town! <<<");

            DelayCall(7.0f, delegate ()
            {
                MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_aw", 0.0f, 2.0f, MissionVoiceMode.Normal);
            });
            return;
        }
    }

    /// <summary>
    /// Hides every objective still open when the crossing ends; the tank objective is completed
    /// instead if the tank is already in L_ExitLoc.
    /// </summary>
    private void HideAllUncompletedObjectives()
    {
        // At this point crossTheRiver is already null, so this completion only destroys the
        // objective and marks it successful.
        if (escapeTank.IsInLocation("L_ExitLoc"))
        {
            OnObjectiveCompleted(escapeInTank);
        }
        else
        {
            if (escapeInTank != null)
            {
                HideObjective(escapeInTank);
            }
        }
        
        if (lureOutGermans != null)
        {
            HideObjective(lureOutGermans);
        }
        if (blowUpWarehouse != null)
        {
            HideObjective(blowUpWarehouse);
        }
        if (repairTank != null)
        {
            HideObjective(repairTank);
        }
        if (prisoners != null)
        {
            HideObjective(prisoners);
        }
        if (escapeInBoat != null)
        {
            HideObjective(escapeInBoat);
        }
    }

    /// <summary>
    /// Freezes and shields the squad, teleports it to the nearer of two safe points, flies the
    /// camera along the warehouse path, collapses the warehouses and barrel on delays, then
    /// restores the squad when the camera arrives.
    /// </summary>
    private void StartWareHouseCutscene()
    {
        EnableCameraCutsceneMode();
        DisableLocation("L_AmmoWareHouse_Explosion");

        GetUnitGroup("G_detectorDummies").ShowUnitGroup(true);

        // Units stay invulnerable and dumb until the last camera callback below resets both flags.
        foreach (ServerUnit unit in playerUnits)
        {
            unit.state.isInvulnerable = true;
            unit.state.isDumb = true;
            unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
        }

        Vec2 playerCenter = (Vec2)MissionHelper.GetUnitsCenter(playerGroup);
        Vec2 teleportTo = (Vec2)GetLocation("L_AmmoWareHouse_TeleportTo_1").position;

        // Compares distances from the squad centre and keeps the nearer point, so the squad is
        // placed on its own side of the warehouse.
        if (Vec2.Distance(playerCenter, teleportTo) > Vec2.Distance(playerCenter, (Vec2)GetLocation("L_AmmoWareHouse_TeleportTo_2").position)){
            teleportTo = (Vec2)GetLocation("L_AmmoWareHouse_TeleportTo_2").position; // we don't want to teleport back, so this magic happens
        }

        // The teleport waits a frame, after the stop commands issued above.
        DelayCallNextFrame(delegate ()
        {
            TeleportPlayerUnitsInFormation(teleportTo);
        });

        // Delays in this callback count from the camera teleport: the left warehouse falls at 2.8
        // seconds, the right at 3.2 and the barrel at 3.5.
        cutsceneCamera.TeleportTo(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_Cutscene_WareHouse").spine[0].point, 0, 1, delegate()
        {
            cutsceneCamera.MoveOnPath("P_Cutscene_WareHouse", 0.0f, 10f, null, delegate () {
                cutsceneCamera.TeleportTo((Vector3)teleportTo, null, null, delegate ()
                {
                    GetUnitGroup("G_detectorDummies").ShowUnitGroup(false);

                    foreach (ServerUnit unit in playerUnits)
                    {
                        unit.state.isInvulnerable = false;
                        unit.state.isDumb = false;
                    }

                    DisableCameraCutsceneMode();
                });
            });

            // Warehouses already destroyed are skipped.
            if (left_Warehouse.IsAlive())
            {
                DelayCall(2.8f, delegate ()
                {
                    DestroyWareHouse(left_Warehouse);
                });
            }

            if (right_Warehouse.IsAlive())
            {
                DelayCall(3.2f, delegate ()
                {
                    DestroyWareHouse(right_Warehouse);
                });
            }

            // The barrel's state is checked when the delay fires, not when it is scheduled.
            DelayCall(3.5f, delegate ()
            {
                if (warehouse_barrel.IsAlive())
                {
                    warehouse_barrel.state.hp = 0.0f;
                }
            });

        });

        // Blowing up the warehouse also completes the lure objective if it is still open, which
        // starts the help groups moving.
        if (lureOutGermans != null)
        {
            OnObjectiveCompleted(lureOutGermans);
        }
    }

    /// <summary>
    /// Breaks a building in three steps from its current hp: for hp 1.0 it goes to 0.7, then 0.4
    /// after 0.8 to 1.2 seconds, then 0 after another 0.8 to 1.2 seconds.
    /// </summary>
    private void DestroyWareHouse(ServerUnit unit)
    {
        float currentHp = unit.state.hp;
        unit.state.hp = currentHp * 0.7f;
        DelayCall(Kite.ServerRandom.Range(0.8f, 1.2f), delegate ()
        {
            unit.state.hp = currentHp * 0.4f;
            DelayCall(Kite.ServerRandom.Range(0.8f, 1.2f), delegate ()
            {
                unit.state.hp = 0.0f;
            });
        });
    }

    /// <summary>
    /// After the camera reaches the boathouse, each squad member runs to the boat point on a
    /// staggered delay and is loaded on arrival; the boat leaves after 1 + unit count + 5 seconds
    /// and unloads at the end of its spline.
    /// </summary>
    private void TriggerRiverCrossing()
    {
        EnableCameraCutsceneMode();

        cutsceneCamera.MoveToPoint(GetLocation("L_BoatHouse_TeleportTrigger").position, 2.0f, delegate() 
        {
            ServerUnit escapeBoat = GetUnitByName("US_escapeBoat");
            Vec2 runPos = (Vec2)GetLocation("L_BoatHouse_TeleportTrigger").position;
            // index and unit are declared per iteration, so each delayed delegate loads its own
            // unit.
            for (int index = 0; index < playerUnits.Count; index++)
            {
                ServerUnit unit = playerUnits[index];
                
                // Units start half a second apart: with four units at 1, 1.5, 2 and 2.5 seconds.
                DelayCall(1 + 0.5f * index, delegate ()
                {
                    AddCommand("TeleportInBoat", delegate ()
                    {
                        UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
                        cmd.targetPoint = (Vector3) runPos;
                        cmd.CompletionDelegate += delegate (ServerUnit a, UnitCommand b)
                        {
                            // A unit is loaded only when its move command completes.
                            escapeBoat.crewManager.LoadUnit(unit, -1, false, true);
                        };
                        unit.ExecuteCommand(cmd, true);
                    });
                }); 

            }

            // The same duration is used for the camera turn, the camera move and the boat's
            // departure; with four units that is 10 seconds.
            cutsceneCamera.TurnTo(-60.0f, 1 + playerUnits.Count + 5);
            cutsceneCamera.MoveToPoint(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross").spine[0].point, 1 + playerUnits.Count + 5);
            // The boat follows P_boatCross and then a queued DeployCargo on the same spline; its
            // completion calls OnLandingBoatArrived.
            DelayCall(1 + playerUnits.Count + 5, delegate ()
            {
                UnitCommand spline = new UnitCommand(UnitCommandType.FollowSpline);
                spline.spline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross");
                escapeBoat.ExecuteCommand(spline, true);
                UnitCommand unload = new UnitCommand(UnitCommandType.DeployCargo);
                unload.spline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross");
                // The completion handler unloads everyone and leaves cutscene mode.
                unload.CompletionDelegate += OnLandingBoatArrived;
                escapeBoat.QueueCommand(unload);
                cutsceneCamera.MoveOnPath("P_boatCross_cutscene", 0.0f, 17.0f);
            });
        });
    }

    /// <summary>
    /// Unloads every unit of the escape boat at L_BoatHouse_UnloadTo standing and ends cutscene
    /// mode; the unit and command arguments are not used.
    /// </summary>
    private void OnLandingBoatArrived(ServerUnit unit, UnitCommand ucmd)
    {
        ServerUnit escapeBoat = GetUnitByName("US_escapeBoat");
        escapeBoat.CrewManager.UnloadAllUnit(GetLocation("L_BoatHouse_UnloadTo").position, null, UnitState.Stance.Standing);
        DisableCameraCutsceneMode();
    }

    /// <summary>
    /// After the objective fails this method is being called to check if the failure also means a fail condition for a different objective
    /// that is dependent on the failed one.
    /// </summary>
    internal void OnObjectiveFailed(Objective objective)
    {
        // The failed objective is marked failed and then destroyed, the reverse of the completion
        // order.
        SetObjectiveFailed(objective);
        DestroyObjective(objective);
        // Losing a squad member also fails the crossing and plays a line from the first survivor
        // in order officer, sniper, medic; those codes end in "01_d", so OnChatterEnded schedules
        // Defeat after 2 seconds.
        if (objective == allMenMustSurvive)
        {
            SetObjectiveFailed(crossTheRiver);
            DestroyObjective(crossTheRiver);

            // If none of the three is alive, no line plays and so OnChatterEnded does not schedule
            // Defeat.
            if (officer.IsAlive())
            {
                MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_d", 0.0f, 2.0f);
            }
            else if (sniper.IsAlive())
            {
                MissionChatter(Portrait.US_AirbSgt, "b02_sniper_01_d", 0.0f, 2.0f);
            }
            else if (medic.IsAlive())
            {
                MissionChatter(Portrait.US_AirbSgt, "b02_medic_01_d", 0.0f, 2.0f);
            }
        }
        else if (objective == repairTank)
        {
            MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_r", 0.0f, 2.0f);
        }
    }

    #endregion

    /// <summary>
    /// Places every player unit on a 3-unit circle around the centre, facing inwards; the angle
    /// step splits a full turn evenly across playerUnits.
    /// </summary>
    internal void TeleportPlayerUnitsInFormation(Vec2 teleportCenter)
    {
        // Example with four units: the step is 90 degrees in radians, giving offsets (3,0), (0,3),
        // (-3,0) and (0,-3).
        float angleSum = (360.0f / playerUnits.Count) * Mathf.Deg2Rad;
        for (int i = 0; i < playerUnits.Count; i++)
        {
            ServerUnit unit = playerUnits[i];
            // Vec2 uses x and z here, so the circle lies in the ground plane.
            Vec2 teleportTo = new Vec2(teleportCenter.x + 3.0f * Mathf.Cos(angleSum * i), teleportCenter.z + 3.0f * Mathf.Sin(angleSum * i));
            // The facing angle points from the unit's slot back to the centre.
            Angle teleportAngle = Angle.FromDir(teleportCenter - teleportTo);
            unit.Teleport((Vector3) teleportTo, teleportAngle, true);
        }
    }

    /// <summary>
    /// Same ring layout as TeleportPlayerUnitsInFormation, but issues move commands with a final
    /// facing towards the centre, for the list passed in rather than playerUnits.
    /// </summary>
    internal void MovePlayerUnitsInFormation(List<ServerUnit> units,  Vec2 moveCenter)
    {
        float angleSum = (360.0f / units.Count) * Mathf.Deg2Rad;
        for (int i = 0; i < units.Count; i++)
        {
            ServerUnit unit = units[i];
            Vec2 targetPosition = new Vec2(moveCenter.x + 3.0f * Mathf.Cos(angleSum * i), moveCenter.z + 3.0f * Mathf.Sin(angleSum * i));
            Angle targetAngle = Angle.FromDir(moveCenter - targetPosition);
            UnitCommand command = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command.targetPoint = (Vector3)targetPosition;
            command.direction = targetAngle.degrees;

            unit.ExecuteCommand(command, true);
        }
    }

    /// <summary>
    /// Own units fire patrol triggers and the one-shot chain triggers; Player2 patrol units report
    /// node arrivals so their patrol can pick its next path.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own)
        {
            foreach (Patrol patrol in patrols)
            {
                // Every inactive patrol sharing the location is triggered, and the location is
                // then disabled so it fires only once.
                if (!patrol.isActive)
                {
                    if (patrol.triggerLocationName == locationName)
                    {
                        patrol.OnPlayerEnteredTriggerLocation();
                        DisableLocation(locationName);
                    }
                }
            }

            // Matching is by substring, so any numbered zone of a chain reaches the same trigger;
            // the first match wins because of the returns.
            if (locationName.Contains("PrisonersTriggerZone"))
            {
                TriggerPrisoners();
                return;
            }

            if (locationName.Contains("AmmoWareHouseTriggerZone"))
            {
                TriggerAmmoWarehouse();
                return;
            }

            // Only infantry set off the town chain; vehicles entering the zone are ignored.
            if (locationName.Contains("TownTriggerZone") && unit.IsInfantry())
            {
                TriggerTown();
                return;
            }

            if (locationName.Contains("BoatHouseTriggerZone"))
            {
                TriggerBoatHouse();
                return;
            }
        }
        else if (unit.state.player == PlayerId.Player2)
        {
            // Only units in groups whose name contains "Patrol" are matched against the patrol
            // list.
            if (unit.unitGroup)
            {
                if (unit.unitGroup.name.Contains("Patrol"))
                {
                    for (int i = patrols.Count - 1; i >= 0; i--)
                    {
                        Patrol patrol = patrols[i];

                        if (patrol.patrolGroup == unit.unitGroup)
                        {
                            // Matching is by substring: a current node named "D" matches any
                            // location containing "_D"; once the node advances, teammates entering
                            // the same location no longer match it.
                            if (locationName.Contains("_" + patrol.currentNode.nodeName))
                            {
                                patrol.OnPatrolReachedNode();
                                // At most one patrol is advanced per entry.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disables both town zones so the chain fires once; the end of "b02_medic_01_et" creates the
    /// lure objective.
    /// </summary>
    private void TriggerTown()
    {
        MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_et", 0f, 0.5f);
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_03_et", 0f, 2.0f, MissionVoiceMode.Normal);
        DisableLocation("L_TownTriggerZone_1");
        DisableLocation("L_TownTriggerZone_2");
    }

    /// <summary>
    /// When an enemy unit carried by another unit dies and its owner has no active crew left, the
    /// owner self-destructs after 0.1 seconds.
    /// </summary>
    internal override void OnUnitDied(ServerUnit unit)
    {
        if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
        {
            if (unit.HasOwner())
            {
                if (unit.ownerUnit.crewManager.GetActiveCrewNumber() < 1)
                {
                    unit.ownerUnit.selfDestructionCountdown = 0.1f;
                }
            }
        }
    }

    /// <summary>
    /// Reveals the prisoners and their dummy, marks their position on the minimap after 3 seconds
    /// and disables the three trigger zones; the end of "b02_sniper_01_p" creates the prisoners
    /// objective.
    /// </summary>
    private void TriggerPrisoners()
    {
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_p", 0f, 2.0f);
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_p", 0f, 2.0f, MissionVoiceMode.Normal);
        DelayCall(3.0f, delegate () {
            SendMinimapWarning(MinimapWarningType.POI, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners").units));
        });
        GetUnitGroup("G_player1_AlliedPrisoners_Dummy").ShowUnitGroup(true);
        GetUnitGroup("G_player1_AlliedPrisoners").ShowUnitGroup(true);
        DisableLocation("L_PrisonersTriggerZone_1");
        DisableLocation("L_PrisonersTriggerZone_2");
        DisableLocation("L_PrisonersTriggerZone_3");
        UnityEngine.Debug.Log(">>> Prisoners chain triggered <<<");
    }

    /// <summary>
    /// Advances the chatter-driven chains: the last chatter's code is compared against fixed codes,
    /// and each match creates objectives or runs a cutscene step, mostly after a 2-second delay.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterCode;

        chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        // _1_d are all "defeat" objectives, they are being check in OnObjectiveFailed()
        if (chatterCode == "b02_medic_02_fc") // Paradrop campfire cutscene
        {
            // Ends the cabin cutscene by moving the camera to the squad, restoring normal
            // visibility and, 1.5 seconds later, creating the extraction and survival objectives.
            cutsceneCamera.TeleportTo(MissionHelper.GetUnitsCenter(playerUnits), 0f, 1f, delegate ()
            {
                cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = false;
                cutsceneCamera.isAllEnemyUnitVisible = false;
                DisableCameraCutsceneMode();
                DelayCall(1.5f, delegate ()
                {
                    this.CreateObjective<B02_BEL_ExtractionPoint>("b02_07", new object[0]);
                    this.CreateObjective<B02_BEL_AllMenMustSurvive>("b02_01", new object[0]);
                });
            });
        }
        else if (chatterCode.Contains("01_d"))
        {
            // Any code containing "01_d" schedules Defeat, which includes the three lines chosen
            // in OnObjectiveFailed.
            DelayCall(2.0f, Defeat);
        }
        else if (chatterCode == "b02_sniper_03_t") // Trigger escape tank
        {
            DelayCall(2.0f, delegate ()
            {
                string repairObjectiveText;

                // The repair objective text depends on whether the objective classes have marked
                // the repair vehicle as found.
                if (!repairVehcileFound)
                {
                    repairObjectiveText = "b02_03_findrepair";
                }
                else
                {
                    repairObjectiveText = "b02_03";
                }
                this.CreateObjective<B02_BEL_RepairTank>(repairObjectiveText, new object[0]);
            });
        }
        else if (chatterCode == "b02_medic_01_et") // Enter town
        {
            DelayCall(2.0f, delegate ()
            {
                this.CreateObjective<B02_BEL_LureTheGermansOut>("b02_09", new object[0]);
            });
        }
        else if (chatterCode == "b02_officer_02_t" || chatterCode == "b02_officer_03_t") // Repaired or repair failed
        {
            DelayCall(2.0f, delegate ()
            {
                this.CreateObjective<B02_BEL_EscapeTank>("b02_02", new object[0]);
                HideObjective(repairTank);
                repairTank = null;
            });
        }
        else if (chatterCode == "b02_sniper_01_p") // Prisoners trigger zone
        {
            // Created without the 2-second delay used by the other chains.
            this.CreateObjective<B02_BEL_Prisoners>("b02_08", new object[0]);
        }
        else if (chatterCode == "b02_medic_01_b") // Boathouse
        {
            DelayCall(2.0f, delegate ()
            {
                GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(true);
                // The boat objective is given 0 and the current squad size, so prisoners freed
                // before this point are counted.
                this.CreateObjective<B02_BEL_BoatEscape>("b02_06_counter", new object[] { 0, playerUnits.Count });
            });
        }
        else if (chatterCode == "b02_sniper_01_aw") // Ammo warehouse
        {
            DelayCall(2.0f, delegate ()
            {
                this.CreateObjective<B02_BEL_AmmoWarehouse>("b02_10_tnt", new object[0]);

                // The lure objective is created here only if it does not already exist from the
                // town chain.
                if (lureOutGermans == null)
                {
                    this.CreateObjective<B02_BEL_LureTheGermansOut>("b02_09", new object[0]);

                }
            });
        }
        else if (chatterCode == "b02_medic_01_ec") // End chatter
        {
            // Moves each unit, or its owner if it is carried, so vehicles drive out together with
            // their crew, then calls victory after 4 seconds.
            List<ServerUnit> moveUnits = new List<ServerUnit>();
            foreach (ServerUnit unit in playerUnits)
            {
                moveUnits.Add(unit.HasOwner() ? unit.ownerUnit : unit);
            }   
            UnitCommand go_to_audi = new UnitCommand(UnitCommandType.MoveToPoint);
            go_to_audi.targetPoint = GetLocation("L_ExitPos").position;
            // The block override flag for Player1 is added to the command before it is issued.
            go_to_audi.blockOverride |= BlockMap.EBlockFlag.Player1;
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(moveUnits, go_to_audi));
            DelayCall(4.0f, delegate ()
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            });
        } 
        else if (chatterCode == "b02_officer_08_cutscene")
        {
            // The last line of the landing cutscene leads into the cabin cutscene one second
            // later.
            DelayCall(1f, FirstCabinCutscene);
        }
    }
}
