/*
 * Drives a set of server-side units as one AI actor. It tracks members and still-joining units,
 * keeps a group centre and a home position, and turns group orders into movement groups handed to
 * GameLogic. These orders include moves, attack-moves, path moves, retreats, flag capture,
 * following and supply. Each AI tick runs ServerUpdateAI to refresh positions, joining progress,
 * hostiles and arrival, then PostServerUpdateAI to compare firepower, decide on help, retreat,
 * surrender, vehicles and buildings, and distribute gunner targets. Groups cooperate through
 * CallForHelp and OnFinishedHelping, sharing helpedGroup and numberOfCalledHelp, and a non-null
 * skirmishAI switches many branches to skirmish behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using Kite;
using KiteSerializer;
using UnityEngine;
using AIStrength = Player.AIStrength;

public partial class UnitGroup : MonoBehaviour
{
    /// <summary>
    /// Members that have reached the group; targeting, power comparison and most movement use this
    /// list. A unit is either here or in joiningUnits, and AddUnit and RemoveUnit keep
    /// unit.state.unitGroup in step with both.
    /// </summary>
    public List<ServerUnit> units = new List<ServerUnit>();
    /// <summary>
    /// Units assigned to the group but still travelling to it. UpdateJoiningUnits moves each into
    /// units once it is within 10 of the join target (20 with a skirmish AI), and joiners count for
    /// HasUnit and block wipe-out.
    /// </summary>
    internal List<ServerUnit> joiningUnits = new List<ServerUnit>();
    public string name;
    public UnitGroupType type;
    public bool IsWipedOut { get { return isWipedOut; } }
    /// <summary>
    /// Set by CheckWipe, OnUnitBeginsToSuffer and a finished retreat, and cleared by AddUnit; while
    /// set, PostServerUpdateAI skips decisions and targeting.
    /// </summary>
    internal bool isWipedOut = false;
    /// <summary>
    /// When set, AddUnitToUnitsList adds each newly arrived member's client unit to the camera's
    /// target list.
    /// </summary>
    internal bool cameraFollowEnabled = false;
    /// <summary>
    /// DistributeTargets does nothing while this is false; RegisterDamage turns it back on whenever
    /// a member is hit.
    /// </summary>
    internal bool isTargetingEnabled = true;
    /// <summary>
    /// Movement returned by StartConvoy; DisbandConvoy disbands it, clears this field and stops
    /// every member.
    /// </summary>
    internal MovementGroup convoy = null;
    internal Dictionary<Subtype, int> dummyField = new Dictionary<Subtype, int>();
    [BitMaskAttribute(typeof(UnitGroup.HelpType))]
    [Tooltip("Possible help types to ask for")]
    public HelpType possibleHelpTypes = HelpType.Freelancer | HelpType.Artillery;
    [Tooltip("Base path to move on")]
    public Spline basePath;
    [Tooltip("Fallback group for retreat")]
    public UnitGroup retreatGroup;
    [Tooltip("Courage level for retreat")]
    public CourageLevel courage = CourageLevel.Normal;
    [Tooltip("Courage level for asking help")]
    public CourageLevel helpAskingCourage = CourageLevel.Normal;
    [Tooltip("Courage level for surrender")]
    public CourageLevel surrenderCourage = CourageLevel.Fanatic;
    [Tooltip("Groups who can help, regardless of range")]
    public List<UnitGroup> helperGroups;
    /// <summary>
    /// Shared distance limit: farther joiners go through the joining phase, arrival starts counting
    /// down inside it, spreading targets stay within it of the centre, and vehicles and buildings
    /// beyond it from basePosition are ignored.
    /// </summary>
    public float defenseRadius = 50;
    /// <summary>
    /// How far this group's centre may be from a caller for it to answer as freelancer, artillery
    /// or skirmish support; CheckSupportRange uses the smaller of this and the caller's
    /// helpAskingRadius.
    /// </summary>
    public float helpGivingRadius = 200;
    /// <summary>
    /// How far a candidate's basePosition may lie from this group's centre when TryCallingHelp
    /// searches all groups.
    /// </summary>
    public float helpAskingRadius = 200;
    [Tooltip("Number of helping groups at the same time")]
    public int maxHelpToCall = 1;
    [Tooltip("Vehicle usage")]
    public bool vehicleUsage;
    [Tooltip("Building usage")]
    public bool buildingUsage;
    /// <summary>
    /// Cap on how many gunners DistributeTargets assigns to a single hostile.
    /// </summary>
    private int maxParallelEngager = 4;
    /// <summary>
    /// Amount each countdown (damage memory, reaction delay, spreading, reorganisation, air
    /// support, forget time, arrival give-up) loses per MakeDecision or UpdateArrivals call.
    /// </summary>
    private float updateFrequency = 2.0f;
    /// <summary>
    /// Toggled by EnableHelperGroups; when false, TryCallingHelp and the support searches skip
    /// their dedicated pass over helperGroups.
    /// </summary>
    private bool enableHelperGroups = true;
    /// <summary>
    /// Mean 2D position of the members in units, recomputed by UpdateCenterPosition; it falls back
    /// to basePosition when there are no members.
    /// </summary>
    internal Vec2 center;
    /// <summary>
    /// Set from the centre at start and on ChangeType, and from targets by SetBaseLocation,
    /// retreats, flag orders and SwapPositionTo; it follows center every update for Freelancers and
    /// while moving on a path.
    /// </summary>
    internal Vec2 basePosition; /* their final position at (possibly) their final formation.
                                 * and this formation is assumed as the same when they are commanded as a defender group.
                                 * so another counter-attack will lead them to move and make a new defensive formation.
                                 * maybe this is the wrong behavior since we have formation attack to counter DPS type AI,
                                 * and they try to find multiple targets concurrently, as many as it can. */
    internal Vec2 groupFollowTargetPosition;
    /// <summary>
    /// Previous centre-to-target squared distance seen by UpdateArrivals; ExecuteCommand resets it
    /// to infinity so the first comparison never looks like a stall.
    /// </summary>
    float lastTargetDistanceSqr = float.PositiveInfinity;
    /// <summary>
    /// Mean member yaw in degrees when CalculateRelativePositions last ran; RotateRelativePositions
    /// turns offsets by the difference from this value.
    /// </summary>
    float originalGroupDirection;
    /// <summary>
    /// A member's formation slot as an offset from the group's anchor, plus its facing in degrees;
    /// ReorganizeUnitsIfNeeded sends units back to these slots.
    /// </summary>
    private class RelativePosition
    {
        internal Vec2 position;
        internal float direction;
        RelativePosition()
        {
        }
        internal RelativePosition(Vec2 position, float direction)
        {
            this.position = position;
            this.direction = direction;
        }
    }
    /// <summary>
    /// -1 means idle; ManageAirSupport arms it to 4 on the first qualifying pass and sends a
    /// request once it drops to zero or below.
    /// </summary>
    float airSupportCountDown = -1;
    /// <summary>
    /// -1 until a Defender's first quiet pass; it then counts down from AIPrototype's
    /// reorganizationDelay before formation drift is checked.
    /// </summary>
    float reorganizationCountdown = -1;
    /// <summary>
    /// Seconds an Attack order survives without hostiles before MakeDecision returns to
    /// mainCommand; every pass that reaches the decision stage resets it to 16, or 6 with a
    /// skirmish AI.
    /// </summary>
    float timeToForgetCommand;
    /// <summary>
    /// Helpers currently called by this group; TryCallingHelp increments it and OnFinishedHelping
    /// decrements it for non-artillery helpers.
    /// </summary>
    int numberOfCalledHelp;
    /// <summary>
    /// Group this one is helping; CallForHelp sets it last, and it is cleared after
    /// OnFinishedHelping is called on that group.
    /// </summary>
    internal UnitGroup helpedGroup;
    /// <summary>
    /// Point a helper heads for: the caller's centre, or the centre of the group the caller is
    /// itself helping.
    /// </summary>
    internal Vec2 helpPosition;
    /// <summary>
    /// Length of the per-type arrays indexed through GetUnitTypeIdx: infantry, vehicle, aircraft,
    /// building, destructible and armour.
    /// </summary>
    private const int unitTypeCount = 6;
    /// <summary>
    /// Group-level order. ExecuteCommand reads only the fields its type needs: targetPoint for
    /// moves, targetPathName for MoveOnPath, targetUnit for flag orders and targetUnitGroup for
    /// FollowGroup.
    /// </summary>
    public class GroupAICommand
    {
        public GroupAICommandType commandType;
        public Vector3 targetPoint;
        public ServerUnit targetUnit;
        public UnitGroup targetUnitGroup;
        public float direction;
        public string targetPathName;
        /// <summary>
        /// Handed to the movement group to run when the move completes; for MoveToDefensePoint,
        /// OnMovementCompleted also calls it.
        /// </summary>
        public CommandDelegate completionDelegate;
        /// <summary>
        /// For MoveToDefensePoint, SwapPosition and MoveOnPath, selects attack-move over plain
        /// move.
        /// </summary>
        public bool offensive;
        public MoveMode moveMode;

        public GroupAICommand()
        {}

        public GroupAICommand(GroupAICommandType commandType)
        {
            this.commandType = commandType;
        }

        public bool IsMovementType()
        {
            return IsMovementType(commandType);
        }

        /// <summary>
        /// Unlike IsCurrentCommandMoveType, Supply is not counted as a movement type here.
        /// </summary>
        public static bool IsMovementType(GroupAICommandType type)
        {
            return type == UnitGroup.GroupAICommandType.AttackMove ||
                        type == UnitGroup.GroupAICommandType.MoveOnPath ||
                        type == UnitGroup.GroupAICommandType.Retreat ||
                        type == UnitGroup.GroupAICommandType.MoveToDefensePoint ||
                        type == UnitGroup.GroupAICommandType.SwapPosition ||
                        type == UnitGroup.GroupAICommandType.CaptureFlagWithMove ||
                        type == UnitGroup.GroupAICommandType.DefendFlagWithMove ||
                        type == UnitGroup.GroupAICommandType.Move ||
                        type == UnitGroup.GroupAICommandType.FollowGroup;
        }
    }

    /// <summary>
    /// Dumb groups skip the AI updates, and their move calls go straight to movement; other types
    /// route orders through SetBaseLocation or SetBasePath so the order also becomes the main
    /// command.
    /// </summary>
    public enum UnitGroupType
    {
        Dumb, // Doesn't change commands - just execute what it's told. When group is ordered to move, the command is executed every update after reaching the target.
        Defender, // Defends a given area, attacks when something comes in, goes back to position afterwards
        Scout, // Goes to the given area, reports back if anything is there
        Freelancer, // Searches for nearby battles, joins one.
        Artillery, // Sits still, and shoots at everything

        AI = 5, // Run by the mission's AI rather than by the player's orders
        Support = 6,
        Helper = 7,
        None = -1, // No group behaviour
    }

    /// <summary>
    /// Reported by GetJoiningState; NotInGroup is an alias of None, and GetDebugUnitTooltip relies
    /// on Joining sorting below JoiningInGroup.
    /// </summary>
    internal enum UnitJoiningState
    {
        None,
        Joining,
        JoiningInGroup,
        NotInGroup = None,
    }

    /// <summary>
    /// Index into the courage and surrender ratio tables; COUNT is the number of levels, not a
    /// level.
    /// </summary>
    public enum CourageLevel
    {
        Coward,
        Normal,
        Brave,
        Fanatic,

        COUNT,
    }

    /// <summary>
    /// Values ExecuteCommand dispatches on; Attack and DefensePoint start no movement, and
    /// FollowGroup movement is started later by UpdateGroupFollowing.
    /// </summary>
    public enum GroupAICommandType
    {
        Attack,
        AttackMove,
        Move,
        MoveOnPath,
        Retreat,
        DefensePoint,
        MoveToDefensePoint,
        SwapPosition,

        Supply,
        CaptureFlag,
        CaptureFlagWithMove,

        DefendFlag,
        DefendFlagWithMove,

        FollowGroup
    }

    /// <summary>
    /// Power-of-two values so several can be combined in possibleHelpTypes; the default Freelancer
    /// | Artillery is 3.
    /// </summary>
    public enum HelpType
    {
        None = 0,
        Freelancer = 1,
        Artillery = 2,
        Support = 4,
        AirSupport = 8,
        Infantry = 16,
        Armored = 32,
    }

    /// <summary>
    /// Result of CalculatePower for one side against another. defeatTime sums, per unit type, the
    /// time to destroy the other side's HP, invinciblePower is the other side's HP of types this
    /// side cannot damage, and invincibleVector marks those types.
    /// </summary>
    public struct PowerInfo
    {
        public int unitCount;
        public float defeatTime;
        public float invinciblePower;
        /// <summary>
        /// unitTypeCount entries indexed by GetUnitTypeIdx.
        /// </summary>
        public bool[] invincibleVector;
        /// <summary>
        /// Unit with the highest single-projectile DPS on this side; classic air support is aimed
        /// at it.
        /// </summary>
        public ServerUnit attackerWithBestDPS;
        /// <summary>
        /// True if any unit on this side is not an aircraft; retreat and surrender only trigger
        /// when the hostiles have one.
        /// </summary>
        public bool hasNonAircraftUnit;
    }

    public delegate void CommandDelegate(UnitGroup unitGroup);

    bool groupInCombat = false;
    public event System.Action<bool> groupInCombatChanged;
    /// <summary>
    /// The private setter raises groupInCombatChanged only when the value actually changes.
    /// </summary>
    public bool isGroupInCombat
    {
        get { return groupInCombat; }
        private set
        {
            if (groupInCombat != value)
            {
                groupInCombat = value;
                if (groupInCombatChanged != null)
                {
                    groupInCombatChanged(value);
                }
            }
        }
    }

    /// <summary>
    /// Seconds a hit is remembered; RegisterDamage sets it to 20 and MakeDecision counts it down.
    /// Help, retreat and surrender checks need it above zero.
    /// </summary>
    float damageMemoryTime = 0;
    /// <summary>
    /// Delay after the first hit of a fresh damage window; it is set to 2 only when the memory had
    /// expired, and the same checks wait until it reaches zero.
    /// </summary>
    float damageReactionCountdown = 0;
    /// <summary>
    /// Set to 5 by artillery hits with a damage radius above 2; ShouldSpread needs it positive.
    /// </summary>
    float artilleryDamageMemoryTime = 0;

    /// <summary>
    /// Source and impact point of the latest hit; StartSpreading moves members away from the impact
    /// point.
    /// </summary>
    ServerUnit lastAttackerUnit;
    Vector3 lastHitPosition;
    /// <summary>
    /// Rebuilt on each AI update by UpdateHostiles, with one entry per hostile unit;
    /// DistributeTargets drops entries without engage candidates and sorts the rest.
    /// </summary>
    internal List<HostileProximity> hostiles = new List<HostileProximity>();

    /// <summary>
    /// Member-to-assignment map refilled by DistributeTargets; the crew and garrison searches read
    /// combatValue and the gunner index from it.
    /// </summary>
    internal Dictionary<ServerUnit, TargetInfo> unitsWithTarget = new Dictionary<ServerUnit, TargetInfo>();

    /// <summary>
    /// Set to 10 by every ExecuteCommand; UpdateArrivals counts it down while the group stands
    /// still near its target, and completes the move when it runs out.
    /// </summary>
    float arrivalGiveUpTime;

    /// <summary>
    /// Latest skirmish air-support request; while it is being handled, no new request is posted.
    /// </summary>
    AirSupportRequestSkirmishEvent airSupportRequestEvent = null;
    /// <summary>
    /// Cooldown set by StartSpreading so that spreading cannot repeat until reorganizationDelay has
    /// passed.
    /// </summary>
    float spreadingCountdown = 0;

    /// <summary>
    /// Classic air-support state: true between a successful CallAirStrike and OnAirstrikeComplete,
    /// during which UpdateAirSupportUnit steers airSupportUnit.
    /// </summary>
    bool airSupportUnitEnRoute = false;
    ServerUnit airSupportUnit = null;

    /// <summary>
    /// True while a FollowGroup move from GroupFollowMoveToPoint is under way; cleared by its
    /// completion callback or when the group comes within 25 of the followed group.
    /// </summary>
    bool isGroupFollowMovementInProgress = false;
    Vector3 currentGroupFollowTargetPosition;

    [Transient]
    private List<SkirmishSupportUnit> incomingSupportUnits = new List<SkirmishSupportUnit>();

    /// <summary>
    /// Non-skirmish groups always accept; skirmish groups refuse while waiting for incoming support
    /// or answering a team request. ExecuteCommand honours this unless forceExecution is set.
    /// </summary>
    public bool CanAcceptCommands
    {
        get { return !IsSkirmishAI() || (!DoWaitForIncomingSupport && !IsRespondingToTeamRequest); }
    }

    public bool IsBeingDebugTracked { get; set; }

    /// <summary>
    /// Only Support groups have a support type; having a SkirmishSupportGroup, which needs a
    /// skirmish AI, makes it SkirmishSupport, and otherwise NormalSupport.
    /// </summary>
    public SupportGroupType SupportType
    {
        get
        {
            if (type != UnitGroupType.Support)
            {
                return SupportGroupType.None;
            }

            return SkirmishSupportGroup != null ? SupportGroupType.SkirmishSupport : SupportGroupType.NormalSupport;
        }
    }

    [Transient]
    internal SkirmishAI skirmishAI;
    [Transient]
    internal bool wasInitializedForSkirmishAI;
    /// <summary>
    /// Cached owner; AddUnit fills it from the first unit added, and SetPlayer replaces it.
    /// </summary>
    public Player Player { get; set; }

    [Transient]
    public List<ServerUnit> sufferingUnits = new List<ServerUnit>(); // NOTE I think this has to be initialized for the engine serializer.

    [Transient]
    private GroupAPCTowing apcTowing;

    /// <summary>
    /// Created on first access for skirmish groups; for other groups it stays null, so callers
    /// outside skirmish branches must check it.
    /// </summary>
    public GroupAPCTowing APCTowing
    {
        get
        {
            if (IsSkirmishAI() && apcTowing == null)
            {
                apcTowing = new GroupAPCTowing(this);
            }

            return apcTowing;
        }
    }

    [Transient]
    private SkirmishSupportGroup skirmishSupportGroupInfo;

    /// <summary>
    /// Built on first access once the group is a Support group with a skirmish AI; it stays null
    /// otherwise, and SupportType uses that to tell the support kinds apart.
    /// </summary>
    public SkirmishSupportGroup SkirmishSupportGroup
    {
        get
        {
            if (type == UnitGroupType.Support && skirmishSupportGroupInfo == null && skirmishAI != null)
            {
                skirmishSupportGroupInfo = new SkirmishSupportGroup(this);
            }

            return skirmishSupportGroupInfo;
        }
    }

    [Transient]
    private SkirmishMedicalTruckGroup skirmishMedicalGroup;

    /// <summary>
    /// Created on first access for skirmish groups; null for others.
    /// </summary>
    public SkirmishMedicalTruckGroup SkirmishMedicalGroup
    {
        get
        {
            if (IsSkirmishAI() && skirmishMedicalGroup == null)
            {
                skirmishMedicalGroup = new SkirmishMedicalTruckGroup(this);
            }

            return skirmishMedicalGroup;
        }
    }

    [Transient]
    private UnitGroup currentNormalSupportGroup;
    [Transient]
    private Vector3 positionBeforeProvidingNormalSupport;
    private bool isRespondingToTeamRequest = false;
    /// <summary>
    /// Changing the value adds or clears the Coop outline on members and joiners without moving the
    /// camera; assigning the current value does nothing. While true, a skirmish group rejects
    /// commands.
    /// </summary>
    public bool IsRespondingToTeamRequest
    {
        get { return isRespondingToTeamRequest; }
        set
        {
            if (isRespondingToTeamRequest == value)
            {
                return;
            }

            isRespondingToTeamRequest = value;

            if (value)
            {
                SetHighlightAndTracking(UnitState.OutlineHighlightState.Coop, false);
            }
            else
            {
                UnsetHighlightAndTracking(UnitState.OutlineHighlightState.Coop, true);
            }
        }
    }

    /// <summary>
    /// Raised at the end of ExecuteCommand for each non-null command that passes the acceptance
    /// check.
    /// </summary>
    public event System.Action<UnitGroup, GroupAICommand> commandExecuted;
    internal int nextPossibleDelayedShootFrameCount = 0;

    [Header("Classic Multiplayer")]
    public ReinforcementType reinforcement = ReinforcementType.None;
    public GeneralType reinforcementCategory = GeneralType.None;
    // for categorize vehicle like Armata - Infantry Fighting Vehicle
    public int reinforcementGroupIndex = 0;
    public int reinforcementDelay = 5;
    // = round end hide delay
    // for capture point
    public int[] capturePriorityPerTeam = new int[4];
    public int[] defensePriorityPerTeam = new int[4];
    /// <summary>
    /// Indexed by team id; UpdateClassicMode sets the capturing team's entry when its capture timer
    /// runs out.
    /// </summary>
    internal bool[] reinforcementDispensed = new bool[4];
    // instead of use array, use list for dynamic resizing. (removal or adding)
    internal List<ServerUnit>[] reinforcementLists = new List<ServerUnit>[8];
    internal int[] reinforcementAirStrikes = new int[8];
    /// <summary>
    /// Server updates left before the units in reinforcementLists are deactivated; set to 2 when
    /// reinforcements spawn.
    /// </summary>
    internal int reinforcementHideDelay = 0;

    // Capture point
    internal int captureTimer = 0;
    /// <summary>
    /// Team whose capture is under way; UpdateClassicMode uses it as an index when the timer
    /// reaches zero.
    /// </summary>
    internal TeamId capturingTeam;

    // Do not save these fields!
    private Dictionary<ServerUnit, RelativePosition> relativeUnitPositions = new Dictionary<ServerUnit, RelativePosition>();
    /// <summary>
    /// Order being carried out; null means idle, and several queries treat idle as DefensePoint.
    /// </summary>
    private GroupAICommand currentCommand;
    /// <summary>
    /// Standing order the group returns to after attacking, helping or scouting; set by
    /// ServerStart, SetBasePath and SetBaseLocation.
    /// </summary>
    private GroupAICommand mainCommand;
    /// <summary>
    /// Order suspended while a skirmish group holds position for incoming support;
    /// RemoveIncomingSkirmishSupportUnit resumes it after the last support unit leaves.
    /// </summary>
    private GroupAICommand commandBeforeWaitingForSupport;
    /// <summary>
    /// This side against the hostiles and the hostiles against this side, both refreshed by
    /// ComparePower.
    /// </summary>
    internal PowerInfo powerInfo;
    internal PowerInfo hostilePowerInfo;
    /// <summary>
    /// Groups whose members are pooled with this group's in ComparePower; AddPartnerGroup keeps
    /// each link two-way.
    /// </summary>
    private List<UnitGroup> partnerGroups = new List<UnitGroup>();

    [Transient]
    public SupportInfo supportInfo;

    internal AIGroupDebugUI aiGroupDebugUI;

    /// <summary>
    /// Batch of joiners added between BeginAddUnits and EndAddUnits so they travel as one movement;
    /// lastTarget is the point last sent to the batch.
    /// </summary>
    internal class JoiningGroup
    {
        internal Vector3 lastTarget;
        internal List<ServerUnit> units = new List<ServerUnit>();

        /// <summary>
        /// Several units move as one AI movement group, and a single unit gets the command
        /// directly; an empty batch only updates lastTarget.
        /// </summary>
        internal void ExecuteCommand(UnitCommand cmd, UnitGroup unitGroup)
        {
            if (units.Count > 1)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, null, unitGroup));
            }
            else if (units.Count > 0)
            {
                units[0].ExecuteCommand(cmd, true);
            }
            lastTarget = cmd.targetPoint;
        }

        /// <summary>
        /// Averages member positions; an empty batch returns false with a zero centre, so callers
        /// skip it.
        /// </summary>
        internal bool GetCentre(out Vec2 centre)
        {
            centre = Vec2.zero;
            int count = 0;
            foreach (ServerUnit unit in units)
            {
                centre += (Vec2)unit.ServerPosition;
                count++;
            }
            if (count > 0)
            {
                centre = centre / (float)count;
            }
            return count > 0;
        }
    }

    /// <summary>
    /// Non-null only between BeginAddUnits and EndAddUnits; during that time AddUnit puts far-away
    /// joiners into it instead of sending each one off alone.
    /// </summary>
    JoiningGroup openJoiningGroup = null;

    /// <summary>
    /// Copies the GameObject name into the group's name field and attaches a debug UI bound to this
    /// group.
    /// </summary>
    private void Start()
    {
        name = base.name;
        aiGroupDebugUI = gameObject.AddComponent<AIGroupDebugUI>();
        aiGroupDebugUI.unitGroup = this;
    }

    /// <summary>
    /// Adopts direct child units without a joining phase, then derives the centre and home
    /// position; with no units, the transform position is used. Defenders record their formation.
    /// Non-Dumb groups then get a main command: follow basePath if set, or else hold a DefensePoint
    /// at the ground-aligned home.
    /// </summary>
    internal void ServerStart()
    {
        foreach (Unit u in gameObject.GetComponentsInChildren<Unit>())
        {
            // Only direct children become members; deeper descendants are skipped.
            if (u.transform.parent == transform)
            {
                AddUnit(u.serverUnit, false);
            }
        }
        UpdatePositions();
        if (units.Count == 0)
        {
            center = gameObject.transform.position;
        }
        basePosition = center;
        if (type == UnitGroupType.Defender)
        {
            CalculateRelativePositions();
        }
        if (type != UnitGroupType.Dumb)
        {
            if (basePath != null)
            {
                SetBasePath(basePath.name, true);
            }
            else
            {
                mainCommand = new GroupAICommand(GroupAICommandType.DefensePoint);
                mainCommand.targetPoint = TerrainManager.AlignToGround(basePosition);
                currentCommand = mainCommand;
            }
        }
    }

    /// <summary>
    /// AI slot assigned by SetUpdateSlot; DoesUpdateInThisFrame compares it with GameLogic's
    /// current slot, so a group runs its AI only on frames whose slot matches.
    /// </summary>
    int updateSlot;

    public void SetUpdateSlot(int slot)
    {
        updateSlot = slot;
    }

    /// <summary>
    /// Dumb groups never claim a slot.
    /// </summary>
    public bool DoesUpdateInThisFrame()
    {
        return type != UnitGroupType.Dumb &&
            (MonoBehaviourSingleton<GameLogic>.instance.GetCurrentAIUpdateSlot() == updateSlot);
    }

    /// <summary>
    /// Per-tick housekeeping for every group type: classic capture timer, reinforcement hiding,
    /// then removal of dead members and of buildings without crew.
    /// </summary>
    internal void ServerUpdate()
    {
        UpdateClassicMode();
        ServerUpdateReinforcementGroup();
        Cleanup();
    }

    /// <summary>
    /// First half of the AI tick, in dependent order: the centre is refreshed before joiners are
    /// checked against the join target, hostiles are gathered around current members, and
    /// UpdateArrivals uses both. Skirmish support bookkeeping runs before the empty-group return.
    /// </summary>
    internal void ServerUpdateAI()
    {
        if (type == UnitGroupType.Dumb){
            return;
        }

        UpdateSkirmishSupportGroup();

        if (units.Count == 0 && joiningUnits.Count == 0)
        {
            return;
        }

        UpdatePositions();
        UpdateJoiningUnits();
        UpdateHostiles();
        UpdateArrivals();
        if (skirmishAI != null)
        {
            // The getter creates the towing helper here, since skirmishAI is set.
            if (APCTowing != null)
            {
                APCTowing.Update();
            }

            SkirmishMedicalGroup.Update();
        }
        DebugDraw();
    }

    /// <summary>
    /// Dead or destroyed members are dropped straight from the list. Buildings whose active crew
    /// has reached zero go through RemoveUnit, which also clears their group link and checks for a
    /// wipe-out; the backwards loop keeps indices valid as it removes.
    /// </summary>
    private void Cleanup()
    {
        units.RemoveAll(item => item.isDestroyed || item.isDead);
        for (int i = units.Count - 1; i >= 0; i--)
        {
            var item = units[i];
            if (item.IsBuilding() && item.crewManager != null && item.crewManager.GetActiveCrewNumber() == 0)
            {
                RemoveUnit(item);
            }
        }
    }

    internal bool IsSkirmishAI()
    {
        return skirmishAI != null;
    }

    /// <summary>
    /// Takes effect once: a null AI or a repeat call is ignored. It enables vehicle use and gives
    /// every current member and joiner both the pre-join and post-join skirmish setup that AddUnit
    /// applies one unit at a time.
    /// </summary>
    public void InitializeForSkirmishAI(SkirmishAI skirmishAI)
    {
        if (skirmishAI == null || wasInitializedForSkirmishAI)
        {
            return;
        }

        this.skirmishAI = skirmishAI;
        vehicleUsage = true;

        foreach (ServerUnit unit in units.Union(joiningUnits))
        {
            InitializePreJoiningUnitForSkirmishAI(unit);
            InitializePostJoiningUnitForSkirmishAI(unit);
        }

        wasInitializedForSkirmishAI = true;
    }

    /// <summary>
    /// In classic mode, update the capture timer, when the flag is being captured.
    /// </summary>
    private void UpdateClassicMode()
    {
        // captureTimer counts server updates, and zero means no capture is running; when it ticks
        // from 1 to 0, the capturing team's reinforcement is marked dispensed and requested.
        if (captureTimer == 0)
        {
            return;
        }
        captureTimer--;
        if (captureTimer == 0)
        {
            reinforcementDispensed[(int) capturingTeam] = true;
            MonoBehaviourSingleton<GameLogic>.instance.RequestReinforcement(this,capturingTeam);
            Debug.Log("<SkirmishTest> ++ Captured "+name+" from update, by team: "+capturingTeam);
        }
    }

    /// <summary>
    /// Second half of the AI tick: the power comparison feeds MakeDecision, whose orders then shape
    /// target distribution, and Supply groups also pick heal, repair or ammo targets. Dumb and
    /// wiped-out groups skip it.
    /// </summary>
    internal void PostServerUpdateAI()
    {
        if (type == UnitGroupType.Dumb)
        {
            return;
        }
        if (isWipedOut)
        {
            return;
        }
        this.ComparePower();
        this.MakeDecision();
        this.DistributeTargets();
        if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Supply)
        {
            this.DistributeSupportTargets();
        }
    }

    /// <summary>
    /// Only for skirmish support groups: an idle group with members is told to follow the player's
    /// main group, then the support roster updates.
    /// </summary>
    private void UpdateSkirmishSupportGroup()
    {
        if (SupportType != SupportGroupType.SkirmishSupport)
        {
            return;
        }

        if (this.SkirmishSupportGroup == null)
        {
            Debug.LogError("The Unit Group is of support type, but its supportInfo is null.");
            return;
        }

        if (currentCommand == null && units.Count > 0)
        {
            var command = new GroupAICommand(GroupAICommandType.FollowGroup)
            {
                targetUnitGroup = skirmishAI.TryGetMainGroupOfPlayer(GetPlayer())
            };
            ExecuteCommand(command);
        }

        this.SkirmishSupportGroup.Update();
    }

    // Needed for GameLogic.AddUnit
    internal void SetPlayer(PlayerId player)
    {
        // Reassigns each non-null member to the player and caches the Player object that GetPlayer
        // returns; joiners are left as they are.
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }
            u.SetPlayer(player);
        }

        this.Player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(player);
    }

    /// <summary>
    /// Without a cached player, it uses the first member's player, and Player1 for an empty group.
    /// </summary>
    internal PlayerId GetPlayerID()
    {
        if (this.Player == null)
        {
            if (units.Count > 0)
            {
                return units[0].state.player;
            }
            else
            {
                return PlayerId.Player1;
            }
        }
        else
        {
            return this.Player.ident;
        }
    }

    internal Player GetPlayer()
    {
        return this.Player ?? MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(GetPlayerID());
    }

    /// <summary>
    /// Uses the first member that is neither neutral nor abandoned, and a building answers through
    /// its first crew unit; with no such member, the group counts as neutral.
    /// </summary>
    internal Unit.UnitAlignment GetUnitGroupAlignment(PlayerId otherPlayer)
    {
        foreach (ServerUnit u in units)
        {
            if (u.IsNeutral() || u.IsAbandoned())
            {
                continue;
            }
            if (u.IsBuilding())
            {
                return u.crewManager.units[0].GetUnitAlignment(otherPlayer);
            }
            else
            {
                return u.GetUnitAlignment(otherPlayer);
            }
        }
        return Unit.UnitAlignment.Neutral;
    }

    /// <summary>
    /// Initialises skills for each member and for its crew and cargo managers; joiners are not
    /// included.
    /// </summary>
    internal void InitUnitSkills()
    {
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(units[i]);
            units[i].crewManager.InitSkills();
            units[i].cargoManager.InitSkills();
        }
    }

    /// <summary>
    /// EdgeWalk lets movement ignore MapEdge blocking; other modes use no override.
    /// </summary>
    static internal BlockMap.EBlockFlag GetBlockOverride(MoveMode moveMode)
    {
        if (moveMode.HasFlag(MoveMode.EdgeWalk))
        {
            return BlockMap.EBlockFlag.MapEdge;
        }
        return BlockMap.EBlockFlag.None;
    }

    /// <summary>
    /// Patrol adds the assist flag to the unit command; other mode flags add nothing here.
    /// </summary>
    static internal CommandFlags GetCommandFlags(MoveMode moveMode)
    {
        CommandFlags flags = 0;
        if (moveMode.HasFlag(MoveMode.Patrol))
        {
            flags |= CommandFlags.AssistAttacker;
        }
        return flags;
    }

    /// <summary>
    /// Dumb groups move at once and keep no main command. Other types get a non-offensive
    /// MoveToDefensePoint through SetBaseLocation, which also resets basePosition and mainCommand;
    /// the row limit only applies on the Dumb path.
    /// </summary>
    internal void MoveToPoint(Vector3 targetPoint, CommandDelegate completionDelegate=null, MoveMode moveMode=MoveMode.Normal, float direction = 0.0f, int maxUnitsInARowInFormation = -1)
    {
        if (type == UnitGroupType.Dumb)
        {
            MoveToPointInternal(targetPoint, completionDelegate, moveMode, direction, maxUnitsInARowInFormation);
        }
        else
        {
            SetBaseLocation(targetPoint, false, moveMode, direction);
        }
    }

    /// <summary>
    /// Builds one UnitCommand and sends it as AI movement either to the given units, or to members
    /// and joiners as two movements sharing the completion delegate. Directional moves also rotate
    /// the stored formation offsets first.
    /// </summary>
    private void MoveToPointInternal(Vector3 targetPoint, CommandDelegate completionDelegate, MoveMode moveMode, float direction, int maxUnitsInARowInFormation, bool forceCommand = false, List<ServerUnit> alternativeUnits = null, ReverseMode reverseMode = ReverseMode.Normal)
    {
        UnitCommandType cmdType = UnitCommandType.MoveToPoint;
        if (moveMode.HasFlag(MoveMode.Directional))
        {
            cmdType = UnitCommandType.MoveToPointWithDir;
            RotateRelativePositions(direction);
        }
        UnitCommand cmd = new UnitCommand(cmdType);
        cmd.targetPoint = targetPoint;
        cmd.direction = direction;
        cmd.forceCommand = forceCommand;
        cmd.reverseMode = reverseMode;
        // A row limit above 1 is clamped to 2..10, so 15 becomes 10 and 1 or less keeps the
        // default formation.
        if (maxUnitsInARowInFormation > 1)
        {
            cmd.intParam = Mathf.Clamp(maxUnitsInARowInFormation, 2, 10);
        }
        cmd.blockOverride = GetBlockOverride(moveMode);
        cmd.flags |= GetCommandFlags(moveMode);

        // In non-classic skirmish games a whole-group move is forced into formation; moves for a
        // subset of units are not.
        if (skirmishAI != null && !skirmishAI.IsClassic() && alternativeUnits == null)
        {
            cmd.flags |= CommandFlags.ForceGroupFormation;
        }

        if (alternativeUnits != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(alternativeUnits, cmd, completionDelegate, this));
        }
        else
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, completionDelegate, this));
            // Joiners are sent to the same point as their own movement, with the same delegate.
            if (joiningUnits.Count > 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(joiningUnits, cmd, completionDelegate, this));
            }
        }
    }

    /// <summary>
    /// Takes the followed group's follow position, which is its centre, and moves there with the
    /// current order's direction; currentCommand must be set. The in-progress flag stays on until
    /// OnGroupFollowMovementFinished or UpdateGroupFollowing clears it.
    /// </summary>
    private void GroupFollowMoveToPoint(UnitGroup targetGroup, List<ServerUnit> alternativeUnits = null)
    {
        currentGroupFollowTargetPosition = targetGroup.groupFollowTargetPosition;
        var targetPosition = currentGroupFollowTargetPosition;
        MoveToPointInternal(targetPosition, OnGroupFollowMovementFinished, MoveMode.Normal, currentCommand.direction, -1,
            false, alternativeUnits);

        isGroupFollowMovementInProgress = true;
    }

    /// <summary>
    /// Same split as MoveToPoint, but offensive; on the non-Dumb path the delegate is stored on the
    /// new main command.
    /// </summary>
    internal void AttackMoveToPoint(Vector3 targetPoint, CommandDelegate completionDelegate=null, MoveMode moveMode=MoveMode.Normal, float direction = 0.0f)
    {
        if (type == UnitGroupType.Dumb)
        {
            AttackMoveToPointInternal(targetPoint, completionDelegate, moveMode, direction);
        }
        else
        {
            SetBaseLocation(targetPoint, true, moveMode, direction, completionDelegate);
        }
    }

    /// <summary>
    /// Like MoveToPointInternal but with attack-move commands. Formation offsets rotate only for
    /// whole-group moves, and a non-zero range lets units count as arrived within that range.
    /// </summary>
    private void AttackMoveToPointInternal(Vector3 targetPoint, CommandDelegate completionDelegate, MoveMode moveMode, float direction, List<ServerUnit> alternativeUnits = null, float range = 0)
    {
        UnitCommandType cmdType = UnitCommandType.AttackMoveToPoint;
        if (moveMode.HasFlag(MoveMode.Directional))
        {
            cmdType = UnitCommandType.AttackMoveToPointWithDir;
            if (alternativeUnits == null)
            {
                RotateRelativePositions(direction);
            }
        }
        UnitCommand cmd = new UnitCommand(cmdType);
        cmd.targetPoint = targetPoint;
        cmd.direction = direction;
        cmd.blockOverride = GetBlockOverride(moveMode);
        cmd.flags |= GetCommandFlags(moveMode);

        // Range 0 keeps normal arrival; Supply passes 10.
        if (!range.Equals(0))
        {
            cmd.flags |= CommandFlags.UseRangeForArrive;
            cmd.range = range;
        }

        if (skirmishAI != null && !skirmishAI.IsClassic() && alternativeUnits == null)
        {
            cmd.flags |= CommandFlags.ForceGroupFormation;
        }

        if (alternativeUnits != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(alternativeUnits, cmd, completionDelegate, this));
        }
        else
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, completionDelegate, this));
            if (joiningUnits.Count > 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(joiningUnits, cmd, completionDelegate, this));
            }
        }
    }

    /// <summary>
    /// Dumb groups move now; other types set a non-offensive path move as their main command.
    /// </summary>
    internal void MoveOnPath(string pathName, CommandDelegate completionDelegate=null, MoveMode moveMode=MoveMode.Normal)
    {
        if (type == UnitGroupType.Dumb)
        {
            MoveOnPathInternal(pathName, completionDelegate, moveMode);
        }
        else
        {
            SetBasePath(pathName, false, moveMode, completionDelegate);
        }
    }

    /// <summary>
    /// Unknown path names are ignored without a message; otherwise the spline movement goes to the
    /// given units, or to members and joiners separately.
    /// </summary>
    private void MoveOnPathInternal(string pathName, CommandDelegate completionDelegate, MoveMode moveMode, List<ServerUnit> alternativeUnits = null)
    {
        SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
        if (path == null)
        {
            return;
        }

        if (alternativeUnits != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(alternativeUnits, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));
        }
        else
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(units, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));
            if (joiningUnits.Count > 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(joiningUnits, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));
            }
        }
    }

    internal void AttackMoveOnPath(string pathName, CommandDelegate completionDelegate=null, MoveMode moveMode=MoveMode.Normal)
    {
        if (type == UnitGroupType.Dumb)
        {
            AttackMoveOnPathInternal(pathName, completionDelegate, moveMode);
        }
        else
        {
            SetBasePath(pathName, true, moveMode, completionDelegate);
        }
    }

    private void AttackMoveOnPathInternal(string pathName, CommandDelegate completionDelegate, MoveMode moveMode, List<ServerUnit> alternativeUnits = null)
    {
        SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
        if (path == null)
        {
            return;
        }

        if (alternativeUnits != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(alternativeUnits, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));
        }
        else
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(units, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));
            if (joiningUnits.Count > 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(joiningUnits, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));
            }
        }
    }

    /// <summary>
    /// Meant for Dumb groups, and other types only log an error. The convoy follows the named
    /// spline and is stored so DisbandConvoy can end it; an unknown path leaves convoy unchanged.
    /// </summary>
    internal void StartConvoy(string pathName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        if (type != UnitGroupType.Dumb)
        {
            Debug.LogError("Convoy mechanism is only supported for DUMB groups!");
        }
        SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
        if (path == null)
        {
            return;
        }
        convoy = MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(new Convoy(this, GetBlockOverride(moveMode), Vector3.zero, path, options, range, minRange, leaderArriveDelegate));
    }

    /// <summary>
    /// Point variant: no spline, and the convoy heads for targetPoint.
    /// </summary>
    internal void StartConvoy(Vector3 targetPoint, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        if (type != UnitGroupType.Dumb)
        {
            Debug.LogError("Convoy mechanism is only supported for DUMB groups!");
        }
        convoy = MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(new Convoy(this, GetBlockOverride(moveMode), targetPoint, null, options, range, minRange, leaderArriveDelegate));
    }

    /// <summary>
    /// Disbands the convoy, then stops each non-null member; joiners are not stopped.
    /// </summary>
    internal void DisbandConvoy()
    {
        if (convoy == null)
        {
            return;
        }

        convoy.Disband();
        convoy = null;
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u != null)
            {
                u.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
            }
        }
    }

    /// <summary>
    /// Activates or deactivates each non-null member; joiners are untouched.
    /// </summary>
    internal void ShowUnitGroup(bool state)
    {
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u != null)
            {
                u.SetActive(state);
            }
        }
    }

    internal void EnableTargeting(bool enable)
    {
        isTargetingEnabled = enable;
    }

    internal bool IsTargetingEnabled()
    {
        return isTargetingEnabled;
    }

    /// <summary>
    /// Opens a batch: far joiners from AddUnit calls until EndAddUnits travel together. Calling
    /// this again before EndAddUnits replaces the open batch without sending it.
    /// </summary>
    internal void BeginAddUnits()
    {
        openJoiningGroup = new JoiningGroup();
    }
    
    /// <summary>
    /// A non-empty batch is registered and sent as one attack-move to the current join target; the
    /// batch is closed in either case.
    /// </summary>
    internal void EndAddUnits()
    {
        if (openJoiningGroup != null)
        {
            if (openJoiningGroup.units.Count > 0)
            {
                joiningGroups.Add(openJoiningGroup);

                Vector3 targetPoint = GetTargetPointForJoiningUnit();
                UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                cmd.targetPoint = targetPoint;
                openJoiningGroup.ExecuteCommand(cmd, this);
            }
        }
        openJoiningGroup = null;
    }

    /// <summary>
    /// Batches still travelling; UpdateJoiningUnits drops empty ones and re-targets the rest when
    /// the join target has moved far enough.
    /// </summary>
    internal List<JoiningGroup> joiningGroups = new List<JoiningGroup>();

    /// <summary>
    /// Returns the first batch containing the unit, or null.
    /// </summary>
    internal JoiningGroup FindJoiningGroupForUnit(ServerUnit unit)
    {
        foreach (JoiningGroup g in joiningGroups)
        {
            if (g.units.IndexOf(unit) >= 0)
            {
                return g;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes by index from joiningUnits and also from its batch, so the batch stops carrying a
    /// unit that is no longer joining.
    /// </summary>
    internal void RemoveJoiningUnitAt(int joiningIndex)
    {
        ServerUnit unit = joiningUnits[joiningIndex];
        joiningUnits.RemoveAt(joiningIndex);

        JoiningGroup group = FindJoiningGroupForUnit(unit);
        if (group != null)
        {
            group.units.Remove(unit);
        }
    }

    public bool HasUnit(ServerUnit unit)
    {
        return units.Contains(unit) || joiningUnits.Contains(unit);
    }

    /// <summary>
    /// Adds a unit, either directly or through the joining phase; duplicates are refused with a
    /// warning, and a unit in another group is first removed from it. Non-Dumb groups with members,
    /// or non-classic skirmish groups, send units farther than defenseRadius from the join target
    /// into joiningUnits. Other units join at once, with a formation offset from the current
    /// centre.
    /// </summary>
    internal virtual void AddUnit(ServerUnit unit, bool handleJoiningPhase = true)
    {
        if (HasUnit(unit))
        {
            Debug.LogWarning("AddUnit - Group '" + name + "' already contains unit: " + unit.name);
            return;
        }

        // The first unit added supplies the group's player if none is cached.
        if (this.Player == null)
        {
            this.Player = unit.GetPlayer();
        }

        if (unit.unitGroup != null && unit.unitGroup != this)
        {
            unit.unitGroup.RemoveUnit(unit);
        }
        unit.AddEvent(new OnAddUnitToGroup(this));
        unit.state.unitGroup = this;
        // Any addition revives a wiped-out group.
        isWipedOut = false;

        if (skirmishAI != null)
        {
            InitializePreJoiningUnitForSkirmishAI(unit);

            // If the unit is a towing unit, and we are classic, don't do joining, just join the master unit.
            if (unit.Prototype.subtype == Subtype.Transporter && skirmishAI.IsClassic() && unit.HasSlaveUnit())
            {
                // The towing unit is passed to the skirmish AI and is not added to this group's
                // lists here.
                skirmishAI.OnTowingUnitArrived(unit);
                return;
            }
        }

        // Tallies medkit, repair and ammo-supply gunners of every unit added here, joiners
        // included; CalcSupportValue reads these counts.
        for (int j = 0, gunnerCount = unit.GetGunnerCount(); j < gunnerCount; ++j)
        {
            Gunner gunner = unit.GetGunner(j);

            if (gunner.weaponInfo.gunnerType == GunnerType.Medkit)
            {
                supportHelpInfo.medkitCount++;
            }
            else if (gunner.weaponInfo.gunnerType == GunnerType.RepairManager)
            {
                supportHelpInfo.repairCount++;
            }
            else if (gunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager)
            {
                supportHelpInfo.ammoSupplyCount++;
            }
        }

        if (handleJoiningPhase)
        {
            // The first unit of a classic or non-skirmish group skips the joining phase, and it
            // defines the group's position below.
            if (units.Count > 0 || (skirmishAI != null && !skirmishAI.IsClassic()))
            {
                if (type != UnitGroupType.Dumb)
                {
                    Vector3 targetPoint = GetTargetPointForJoiningUnit();
                    float rangeSqr = (unit.ServerPosition - targetPoint).sqrMagnitude;
                    // Example: with defenseRadius 50, a unit 60 away (3600 > 2500) becomes a
                    // joiner, and one 40 away (1600) joins at once.
                    if (rangeSqr > Utils.Sqr(defenseRadius))
                    {
                        joiningUnits.Add(unit);
                        // Outside a batch the joiner moves off alone; inside one it waits for
                        // EndAddUnits to send the batch.
                        if (openJoiningGroup == null)
                        {
                            UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                            cmd.targetPoint = targetPoint;
                            unit.ExecuteCommand(cmd, true);
                        }
                        else
                        {
                            openJoiningGroup.units.Add(unit);
                        }
                        return;
                    }
                }
            }
        }

        AddUnitToUnitsList(unit);
        // The first member of a non-skirmish group sets the centre, and also the home unless the
        // joining phase was bypassed, as in ServerStart, which sets basePosition afterwards.
        if (units.Count == 1 && skirmishAI == null)
        {
            if (handleJoiningPhase)
            {
                basePosition = unit.ServerPosition;
            }
            center = unit.ServerPosition;
        }
        // Offsets here are taken from the current centre, whereas UpdateJoiningUnits measures them
        // from basePosition.
        if (!joiningUnits.Contains(unit) && !relativeUnitPositions.ContainsKey(unit))
        {
            RelativePosition rp = new RelativePosition((Vec2)unit.ServerPosition - center, unit.ServerYaw.degrees);
            relativeUnitPositions.Add(unit, rp);
        }
    }

#region SupportHelpInfo
    /// <summary>
    /// Counts of medkit, repair and ammo-supply gunners among added units; when another group looks
    /// for a normal support helper, these weight this group's score.
    /// </summary>
    struct SupportHelpInfo
    {
        public int medkitCount;
        public int repairCount;
        public int ammoSupplyCount;
    }
    SupportHelpInfo supportHelpInfo;

#endregion // SupportHelpInfo

    /// <summary>
    /// Single path for moving a unit into units: duplicates are logged and ignored, then it runs
    /// skirmish post-join setup, feeds the camera when following is on, and tallies support gunners
    /// for normal support groups.
    /// </summary>
    private void AddUnitToUnitsList(ServerUnit unit)
    {
        if (units.Contains(unit))
        {
            Debug.LogError(string.Format("Trying to add unit '{0}' which was already present in the units collection.", unit.name));
            return;
        }

        this.units.Add(unit);

        if (skirmishAI != null)
        {
            InitializePostJoiningUnitForSkirmishAI(unit);
        }

        if (cameraFollowEnabled)
        {
            MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Add(unit.clientUnit);
        }

        if (SupportType == SupportGroupType.NormalSupport)
        {
            for (int j = 0, gunnerCount = unit.GetGunnerCount(); j < gunnerCount; ++j)
            {
                Gunner gunner = unit.GetGunner(j);

                if (gunner.weaponInfo.gunnerType == GunnerType.Medkit)
                {
                    supportHelpInfo.medkitCount++;
                }
                else if (gunner.weaponInfo.gunnerType == GunnerType.RepairManager)
                {
                    supportHelpInfo.repairCount++;
                }
                else if (gunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager)
                {
                    supportHelpInfo.ammoSupplyCount++;
                }
            }
        }
    }

    /// <summary>
    /// Skirmish setup done as soon as a unit is assigned. Hatches open except under a non-classic
    /// Beginner AI, and idle APCs of the main group go to APC towing. Loaded transports get a
    /// random 10 to 25 second auto-unload countdown, and towed guns become towing candidates.
    /// </summary>
    private void InitializePreJoiningUnitForSkirmishAI(ServerUnit unit)
    {
        if (skirmishAI == null)
        {
            return;
        }

        if (skirmishAI.IsClassic() || skirmishAI.AIStrength != AIStrength.BeginnerAI)
        {
            unit.state.hatchOpened = true;
        }

        if (unit.prototype.subtype == Subtype.Transporter)
        {
            if (unit.IsIdleAPC() && skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) == this)
            {
                APCTowing.HandleAPCGettingIdle(unit);
            }

            if (unit.CrewManager.HasPassengers())
            {
                unit.SetUnloadCountdown(ServerRandom.Range(10f, 25f), skirmishAI.OnTransportAutoUnloadFinished);
            }
        }

        if (unit.Prototype.IsTowed())
        {
            APCTowing.TryAddFreeTowable(unit);
        }
    }

    /// <summary>
    /// In skirmish support groups, repair and supply vehicles mark every gunner other than their
    /// service tools with the non-authoritative override and join the support roster. Medical
    /// trucks are tracked in any skirmish group.
    /// </summary>
    private void InitializePostJoiningUnitForSkirmishAI(ServerUnit unit)
    {
        if (skirmishAI == null)
        {
            return;
        }

        if ((SupportType == SupportGroupType.SkirmishSupport &&
            (unit.prototype.subtype == Subtype.Repair || unit.prototype.subtype == Subtype.Supply)))
        {
            foreach (var gunner in unit.gunners)
            {
                if ((unit.prototype.subtype == Subtype.Repair && gunner.weaponInfo.gunnerType != GunnerType.RepairManager) ||
                    (unit.prototype.subtype == Subtype.Supply && gunner.weaponInfo.gunnerType != GunnerType.FuelSupplyManager && gunner.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager))
                {
                    gunner.doOverrideAuthoritive = true;
                    gunner.nonAuthoritiveOverride = true;
                }
            }

            if (this.SkirmishSupportGroup != null)
            {
                this.SkirmishSupportGroup.AddSupportUnit(unit);
            }
            else
            {
                Debug.Log("Couldn't find SkirmishSupportGroup data for unit group " + this.name);
            }
        }

        if (unit.prototype.subtype == Subtype.MedicalTruck)
        {
            SkirmishMedicalGroup.medicalTrucks.Add(new SkirmishMedicalTruck(this, unit));
        }
    }

    /// <summary>
    /// Support groups gather at the followed group's position, else at the player's main group,
    /// else at their own centre. Other groups head for the target of an AttackMove or Move, using
    /// the target unit's position when one is set, and to basePosition otherwise, including when
    /// idle.
    /// </summary>
    private Vector3 GetTargetPointForJoiningUnit()
    {
        if (type == UnitGroupType.Support)
        {
            if (currentCommand != null && currentCommand.commandType == GroupAICommandType.FollowGroup && currentCommand.targetUnitGroup != null)
            {
                return currentCommand.targetUnitGroup.groupFollowTargetPosition;
            }

            if (skirmishAI != null)
            {
                var mainGroup = skirmishAI.TryGetMainGroupOfPlayer(Player);
                if (mainGroup != null)
                {
                    return mainGroup.groupFollowTargetPosition;
                }
            }

            return center;
        }

        if (currentCommand == null)
        {
            return basePosition;
        }
        if (currentCommand.commandType == GroupAICommandType.AttackMove ||
            currentCommand.commandType == GroupAICommandType.Move)
        {
            if (currentCommand.targetUnit != null)
            {
                return currentCommand.targetUnit.ServerPosition;
            }
            else
            {
                return currentCommand.targetPoint;
            }
        }
        return basePosition;
    }

    /// <summary>
    /// Refuses units it does not hold, with a warning. Otherwise it removes every copy from both
    /// lists, logging an error if a copy appears twice. It then clears the unit's group, drops its
    /// formation offset and checks for a wipe-out.
    /// </summary>
    internal virtual void RemoveUnit(ServerUnit unit)
    {
        if (!this.HasUnit(unit))
        {
            Debug.LogWarning(string.Format("Trying to remove unit {0} from unit group {1}, but the group doesn't have it.", unit.name, name));
            return;
        }

        string warningFormat = "The unit '{0}' had to be removed multiple times from the collection '{1}'.";

        int removeCountUnits = units.RemoveAll((ServerUnit u) => u == unit);
        if (removeCountUnits > 1)
        {
            Debug.LogError(string.Format(warningFormat, unit.name, "units"));
        }

        int removeCountJoining = 0;
        // Counting down with i-- after a removal, because RemoveJoiningUnitAt shifts the following
        // entries down one index.
        for (int i = 0; i < joiningUnits.Count; ++i)
        {
            if (unit == joiningUnits[i])
            {
                RemoveJoiningUnitAt(i);
                removeCountJoining++;
                i--;
            }
        }
        if (removeCountJoining > 1)
        {
            Debug.LogError(string.Format(warningFormat, unit.name, "joiningUnits"));
        }

        if (removeCountUnits == 0 && removeCountJoining == 0 && unit.state.unitGroup != null)
        {
            Debug.Log("Removing the Unit Group of the unit '" + unit.name + "', even though it was not present in the Unit Group's unit list.");
        }

        unit.AddEvent(new OnRemoveUnitFromGroup());
        unit.state.unitGroup = null;
        relativeUnitPositions.Remove(unit);
        CheckWipe();
    }

    /// <summary>
    /// Ignores units that have already left the group.
    /// </summary>
    internal void OnUnitDied(ServerUnit unit)
    {
        if (this.HasUnit(unit))
        {
            RemoveUnit(unit);
        }
    }

    /// <summary>
    /// When no member is active (crew counted) and no joiner remains, the group is wiped out once.
    /// A helped group is released, the mission is told, and the order is cleared through
    /// ExecuteCommand(null).
    /// </summary>
    internal void CheckWipe()
    {
        if (GetActiveUnitCount(true, false) == 0 && joiningUnits.Count == 0 && !isWipedOut)
        {
            if (helpedGroup != null)
            {
                helpedGroup.OnFinishedHelping(this);
                helpedGroup = null;
            }
            MonoBehaviourSingleton<Mission>.instance.UnitGroupWipedOut(this);
            isWipedOut = true;
            ExecuteCommand(null);
        }
    }

    /// <summary>
    /// Walks backwards so RemoveJoiningUnitAt does not shift unvisited entries. Arrived joiners are
    /// stopped unless the group is Dumb, moved into units, and given an offset from basePosition.
    /// The rest are re-sent when idle, or when the target has moved far from their last order and
    /// no batch carries them.
    /// </summary>
    private void UpdateJoiningUnits()
    {
        if (joiningUnits.Count == 0)
        {
            return;
        }

        Vector3 targetPoint = GetTargetPointForJoiningUnit();
        // Squared join radius: 100 normally and 400 with a skirmish AI, for distances of 10 and
        // 20.
        float rangeSqr = Utils.Sqr(skirmishAI != null ? 20 : 10);

        List<ServerUnit> newJoinedUnits = new List<ServerUnit>();
        for (int joiningIndex = joiningUnits.Count - 1; joiningIndex >= 0; joiningIndex--)
        {
            ServerUnit unit = joiningUnits[joiningIndex];
            if (unit == null)
            {
                continue;
            }
            float targetDist = (unit.ServerPosition - targetPoint).sqrMagnitude;
            bool doesUnitJoin = targetDist < rangeSqr;
            if (!doesUnitJoin && skirmishAI != null)
            {
                targetDist = ((Vec2)unit.ServerPosition - center).sqrMagnitude;
                doesUnitJoin = targetDist < rangeSqr;
            }
            if (doesUnitJoin)
            {
                if (type != UnitGroupType.Dumb)
                {
                    unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                }
                RemoveJoiningUnitAt(joiningIndex);

                AddUnitToUnitsList(unit);
                if (!relativeUnitPositions.ContainsKey(unit))
                {
                    RelativePosition rp = new RelativePosition((Vec2)unit.ServerPosition - basePosition, unit.ServerYaw.degrees);
                    relativeUnitPositions.Add(unit, rp);
                }
                newJoinedUnits.Add(unit);
            }
            else
            {
                bool executeCmd = false;
                // An idle joiner leaves its batch and gets its own order, since the batch movement
                // no longer carries it.
                if (!unit.IsExecutingMovement())
                {
                    JoiningGroup joiningGroup = FindJoiningGroupForUnit(unit);
                    if (joiningGroup != null)
                    {
                        joiningGroup.units.Remove(unit);
                    }
                    executeCmd = true;
                } 
                else if(CheckJoiningProgressiveRange(unit.ServerPosition, unit.currentCommand.targetPoint, targetPoint, rangeSqr))
                {
                    executeCmd = FindJoiningGroupForUnit(unit) == null;
                }
                if (executeCmd)
                {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                    cmd.targetPoint = targetPoint;
                    unit.ExecuteCommand(cmd, true);
                }
            }
        }
        // Batches are re-targeted as a whole, using their centre and the point last sent to them.
        for (int i = joiningGroups.Count - 1; i >= 0; i--)
        {
            if (joiningGroups[i].units.Count <= 0)
            {
                joiningGroups.RemoveAt(i);
            }
            else
            {
                Vec2 centre = Vec2.zero;
                if (joiningGroups[i].GetCentre(out centre))
                {
                    if (CheckJoiningProgressiveRange(centre, joiningGroups[i].lastTarget, targetPoint, rangeSqr))
                    {
                        UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                        cmd.targetPoint = targetPoint;
                        joiningGroups[i].ExecuteCommand(cmd, this);
                    }
                }
            }
        }

        // New arrivals pick up the current order so they do not stand idle; DefensePoint needs no
        // movement.
        if (newJoinedUnits.Count > 0)
        {
            if (currentCommand != null && currentCommand.commandType != GroupAICommandType.DefensePoint)
            {
                ExecuteCurrentCommandOnNewUnits(newJoinedUnits);
            }
        }
    }

    /// <summary>
    /// True when the join target has moved far enough from the point last sent. Without a skirmish
    /// AI the threshold is rangeSqr; with one, it is scaled by the squared distance to the target
    /// over rangeSqr, clamped to 1..16. Example: rangeSqr 400 and 80 away gives 6400 / 400 = 16, so
    /// the target must move more than 80.
    /// </summary>
    private bool CheckJoiningProgressiveRange(Vec2 origin, Vec2 lastTargetPos, Vec2 targetPos, float rangeSqr)
    {
        float multiplier = 1;
        if (skirmishAI != null)
        {
            float originTargetRangeSqr = (targetPos - origin).sqrMagnitude;
            multiplier = Mathf.Clamp(originTargetRangeSqr / rangeSqr, 1, 16);
        }
        float accumulatedMovementRange = (targetPos - lastTargetPos).sqrMagnitude;
        return accumulatedMovementRange > multiplier * rangeSqr;
    }

    /// <summary>
    /// Early wipe-out when the last active member starts suffering; unlike CheckWipe it does not
    /// release a helped group or clear the order.
    /// </summary>
    internal void OnUnitBeginsToSuffer(ServerUnit unit)
    {
        if (GetActiveUnitCount(true, false) == 0 && !isWipedOut && joiningUnits.Count == 0)
        {
            MonoBehaviourSingleton<Mission>.instance.UnitGroupWipedOut(this);
            isWipedOut = true;
        }
    }

    public int GetActiveUnitCount(bool countCrewUnits=true, bool countJoiningUnits=false)
    {
        int nActive = 0;
        nActive += GetUnitCount(units, countCrewUnits);
        if (countJoiningUnits)
        {
            nActive += GetUnitCount(joiningUnits, countCrewUnits);
        }
        return nActive;
    }
    
    /// <summary>
    /// Counts living units that are not neutral targets, leaving out buildings themselves, and adds
    /// each one's active crew when asked. Example: a tank with 3 crew and a building holding 2 give
    /// 1 + 3 + 2 = 6 with crew, and 1 without.
    /// </summary>
    public static int GetUnitCount(List<ServerUnit> units, bool countCrewUnits = true)
    {
        int nActive = 0;
        foreach (ServerUnit u in units)
        {
            if (u != null && !u.isDead && !u.IsNeutralTarget())
            {
                if (!u.IsBuilding())
                {
                    ++nActive;
                }
                if (countCrewUnits)
                {
                    nActive += u.crewManager.GetActiveCrewNumber();
                }
            }
        }
        return nActive;
    }

    internal ServerUnit GetUnitByName(string name)
    {
        foreach (ServerUnit u in units)
        {
            if (u != null && u.name == name)
            {
                return u;
            }
        }
        return null;
    }

    public string GetCurrentCommandName()
    {
        if (currentCommand == null)
        {
            return "None";
        }
        return currentCommand.commandType.ToString();
    }

    public string GetCurrentCommandDescription()
    {
        if (currentCommand == null)
        {
            return "None";
        }
        string desc = currentCommand.commandType.ToString();
        if (currentCommand.targetUnit != null)
        {
            desc += " : " + currentCommand.targetUnit.name;
        }
        return desc;
    }

    /// <summary>
    /// Batch membership is reported before plain joining; members and outsiders both report None.
    /// </summary>
    internal UnitJoiningState GetJoiningState(Unit u)
    {
        ServerUnit su = u.serverUnit;
        if (su == null)
        {
            return UnitJoiningState.None;
        }
        if (FindJoiningGroupForUnit(su) != null)
        {
            return UnitJoiningState.JoiningInGroup;
        }
        else if (joiningUnits.IndexOf(su) >= 0)
        {
            return UnitJoiningState.Joining;
        }
        return UnitJoiningState.None;
    }

    internal bool IsRetreating()
    {
        if (currentCommand == null)
        {
            return false;
        }
        return currentCommand.commandType == GroupAICommandType.Retreat;
    }

    public string GetHelpedGroupName()
    {
        if (helpedGroup == null)
        {
            return "None";
        }
        return helpedGroup.name;
    }

    /// <summary>
    /// List of hostiles sorted by distance to units in the group. This list
    /// must be not returned from Kite functions, as it needs to be sorted first.
    /// </summary>
    public List<HostileProximity> GetHostiles()
    {
        return hostiles;
    }

    public PowerInfo GetPowerInfo()
    {
        return powerInfo;
    }

    public PowerInfo GetHostilePowerInfo()
    {
        return hostilePowerInfo;
    }

    public float GetTimeToForgetCommand()
    {
        return timeToForgetCommand;
    }

    /// <summary>
    /// Alive and not a neutral target; callers handle null units themselves.
    /// </summary>
    internal static bool IsActiveGroupUnit(ServerUnit u)
    {
        if (u.isDead || u.IsNeutralTarget())
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Central dispatcher. Unless forced it respects CanAcceptCommands; it then replaces
    /// currentCommand (null just clears it), by default releases any helped group, and starts the
    /// movement the type needs. Last it resets arrival tracking to an infinite distance and 10
    /// seconds, and raises commandExecuted.
    /// </summary>
    public void ExecuteCommand(GroupAICommand cmd, bool resetHelping = true, bool forceExecution = false)
    {
        if (!forceExecution && !CanAcceptCommands)
        {
            return;
        }

        currentCommand = cmd;
        if (cmd == null)
        {
            return;
        }

        if (resetHelping && helpedGroup != null)
        {
            helpedGroup.OnFinishedHelping(this);
            helpedGroup = null;
        }

        switch (cmd.commandType)
        {
            // Retreat pops smoke and unloads vehicles without a working driver, towing vehicles
            // and buildings toward the target. It then force-moves with elite members reversing,
            // and makes the target the new home.
            case GroupAICommandType.Retreat:
                UseSmokeOnRetreat();
                UnloadUnitsOnRetreat(cmd.targetPoint);
                MoveToPointInternal(cmd.targetPoint, OnMovementCompleted, MoveMode.Normal, 0, -1, true, null, ReverseMode.ForceReverseForEliteMembers);
                basePosition = cmd.targetPoint;
                MonoBehaviourSingleton<Mission>.instance.UnitGroupRetreated(this);
                break;
            case GroupAICommandType.MoveToDefensePoint:
            case GroupAICommandType.SwapPosition:
                if (cmd.offensive)
                {
                    AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, cmd.moveMode, cmd.direction);
                }
                else
                {
                    MoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, cmd.moveMode, cmd.direction, -1);
                }
                // SwapPosition is also reported to the mission as a retreat.
                if (cmd.commandType == GroupAICommandType.SwapPosition)
                {
                    MonoBehaviourSingleton<Mission>.instance.UnitGroupRetreated(this);
                }
                break;
            case GroupAICommandType.MoveOnPath:
                if (cmd.offensive)
                {
                    AttackMoveOnPathInternal(cmd.targetPathName, cmd.completionDelegate, cmd.moveMode);
                }
                else
                {
                    MoveOnPathInternal(cmd.targetPathName, cmd.completionDelegate, cmd.moveMode);
                }
                break;
            // Attack and DefensePoint fight in place, and target distribution does the work.
            case GroupAICommandType.Attack:
            case GroupAICommandType.DefensePoint:
                break;
            case GroupAICommandType.AttackMove:
                // AttackMove ignores cmd.moveMode and always moves directionally.
                AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, MoveMode.Directional, cmd.direction);
                break;
            case GroupAICommandType.Supply:
                // Supply arrives within 10 of the target.
                AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, MoveMode.Directional, cmd.direction, null, 10);
                break;
            case GroupAICommandType.CaptureFlag:
            case GroupAICommandType.DefendFlag:
                // Flag orders with no flag unit start no movement; with one, its position becomes
                // the new home.
                if (cmd.targetUnit != null)
                {
                    AttackMoveToPointInternal(cmd.targetUnit.ServerPosition, cmd.completionDelegate, cmd.moveMode, cmd.direction);
                    basePosition = cmd.targetUnit.ServerPosition;
                }
                break;
            case GroupAICommandType.CaptureFlagWithMove:
            case GroupAICommandType.DefendFlagWithMove:
                if (cmd.targetUnit != null)
                {
                    MoveToPointInternal(cmd.targetUnit.ServerPosition, cmd.completionDelegate, cmd.moveMode, cmd.direction, -1);
                    basePosition = cmd.targetUnit.ServerPosition;
                }
                break;
            // FollowGroup movement starts later, from UpdateGroupFollowing, once the followed
            // group is over 50 away.
            case GroupAICommandType.FollowGroup:
                break;
            default:
                Debug.LogWarning("Not supported command: " + cmd.commandType);
                break;
        }

        lastTargetDistanceSqr = float.PositiveInfinity;
        arrivalGiveUpTime = 10;

        if (commandExecuted != null)
        {
            commandExecuted(this, cmd);
        }
    }

    internal void ExecuteCurrentCommandOnNewUnit(ServerUnit newUnit)
    {
        List<ServerUnit> newUnits = new List<ServerUnit>();
        newUnits.Add(newUnit);
        ExecuteCurrentCommandOnNewUnits(newUnits);
    }

    /// <summary>
    /// Applies the current order to latecomers without changing currentCommand, mainCommand or
    /// basePosition. Most cases move only the given units and pass no delegate; the flag cases
    /// re-issue the move to the whole group with the order's delegate.
    /// </summary>
    internal void ExecuteCurrentCommandOnNewUnits(List<ServerUnit> newUnits)
    {
        if (currentCommand == null)
        {
            return;
        }

        switch (currentCommand.commandType)
        {
            case GroupAICommandType.Retreat:
                // Retreat is forced, as in ExecuteCommand.
                MoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, -1, true, newUnits);
                break;
            case GroupAICommandType.MoveToDefensePoint:
            case GroupAICommandType.SwapPosition:
                if (currentCommand.offensive)
                {
                    AttackMoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, newUnits);
                }
                else
                {
                    MoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, -1, false, newUnits);
                }
                break;
            case GroupAICommandType.MoveOnPath:
                if (currentCommand.offensive)
                {
                    AttackMoveOnPathInternal(currentCommand.targetPathName, null, currentCommand.moveMode, newUnits);
                }
                else
                {
                    MoveOnPathInternal(currentCommand.targetPathName, null, currentCommand.moveMode, newUnits);
                }
                break;
            case GroupAICommandType.Attack:
            case GroupAICommandType.DefensePoint:
                break;
            case GroupAICommandType.AttackMove:
            case GroupAICommandType.Supply:
                AttackMoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, newUnits);
                break;
            case GroupAICommandType.CaptureFlag:
            case GroupAICommandType.DefendFlag:
                if (currentCommand.targetUnit != null)
                {
                    AttackMoveToPointInternal(currentCommand.targetUnit.ServerPosition, currentCommand.completionDelegate, currentCommand.moveMode, currentCommand.direction);
                }
                break;
            case GroupAICommandType.CaptureFlagWithMove:
            case GroupAICommandType.DefendFlagWithMove:
                if (currentCommand.targetUnit != null)
                {
                    MoveToPointInternal(currentCommand.targetUnit.ServerPosition, currentCommand.completionDelegate, currentCommand.moveMode, currentCommand.direction, -1);
                }
                break;
            case GroupAICommandType.FollowGroup:
                if (currentCommand.targetUnitGroup != null)
                {
                    GroupFollowMoveToPoint(currentCommand.targetUnitGroup, newUnits);
                }
                break;
            default:
                Debug.LogWarning("Not supported command: " + currentCommand.commandType);
                break;
        }
    }

    internal ServerUnit GetCurrentCommandTargetUnit()
    {
        if (currentCommand == null)
        {
            return null;
        }
        return currentCommand.targetUnit;
    }

    /// <summary>
    /// An idle group reads as DefensePoint.
    /// </summary>
    internal GroupAICommandType GetCurrentCommandType()
    {
        if (currentCommand == null)
        {
            return GroupAICommandType.DefensePoint;
        }
        return currentCommand.commandType;
    }

    internal bool IsCurrentCommandMoveType()
    {
        switch (GetCurrentCommandType())
        {
            case GroupAICommandType.AttackMove:
            case GroupAICommandType.Move:
            case GroupAICommandType.MoveOnPath:
            case GroupAICommandType.Retreat:
            case GroupAICommandType.MoveToDefensePoint:
            case GroupAICommandType.SwapPosition:
            case GroupAICommandType.Supply:
            case GroupAICommandType.CaptureFlagWithMove:
            case GroupAICommandType.DefendFlagWithMove:
            case GroupAICommandType.FollowGroup:
                return true;
            default:
                return false;
        }
    }

    internal Vector3 GetCurrentCommandTargetPos()
    {
        if (currentCommand == null)
        {
            return Vector3.zero;
        }
        return currentCommand.targetPoint;
    }

    /// <summary>
    /// The flag counts as under capture only while a capture order is active and at least one
    /// member or joiner is alive.
    /// </summary>
    internal ServerUnit GetFlagUnitUnderCapture()
    {
        if (currentCommand == null)
        {
            return null;
        }
        if (currentCommand.commandType != GroupAICommandType.CaptureFlag && currentCommand.commandType != GroupAICommandType.CaptureFlagWithMove)
        {
            return null;
        }
        foreach (ServerUnit u in units)
        {
            if (u.IsAlive())
            {
                return currentCommand.targetUnit;
            }
        }
        foreach (ServerUnit u in joiningUnits)
        {
            if (u.IsAlive())
            {
                return currentCommand.targetUnit;
            }
        }
        return null;
    }

    internal bool IsMainSkirmishGroup()
    {
        return skirmishAI != null && skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) == this;
    }

    /// <summary>
    /// Idle groups, and groups on any order other than AttackMove or flag capture, can take a new
    /// skirmish order.
    /// </summary>
    internal bool IsFreeForSkirmishCommand()
    {
        if (currentCommand == null)
        {
            return true;
        }
        if (currentCommand.commandType == GroupAICommandType.AttackMove ||
            currentCommand.commandType == GroupAICommandType.CaptureFlag ||
            currentCommand.commandType == GroupAICommandType.CaptureFlagWithMove)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// One hostile near the group plus the member gunners that could engage it; DistributeTargets
    /// has each member run PrepareUnitGroupTargets before reading candidates.
    /// </summary>
    public class HostileProximity
    {
        public ServerUnit unit;
        private Vector3 _position;

        /// <summary>
        /// Position of the hostile, and of the closest own unit.
        /// </summary>
        public Vector3 position
        {
            // Follows the live unit while it exists; the stored value is used only when unit is
            // null.
            get { return unit != null ? unit.ServerPosition : _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Sqr distance between the hostile and the closest own unit.
        /// </summary>
        public float distanceSqr;
        public List<EngageCandidate> candidates = new List<EngageCandidate>();

        protected HostileProximity()
        {
        }

        public HostileProximity(ServerUnit u, float dist)
        {
            unit = u;
            distanceSqr = dist;
        }

#region EngageCandidate
        /// <summary>
        /// A member gunner able to fire at the hostile, carrying the scores the comparers rank by.
        /// </summary>
        public class EngageCandidate
        {
            public ServerUnit unit;
            public int gunnerID;
            public float targetThreat;
            public float targetVulnerability;
            public bool isInRange;

            protected EngageCandidate()
            {
            }

            public EngageCandidate(ServerUnit u, int gunner)
            {
                unit = u;
                gunnerID = gunner;
                isInRange = false;
            }
        }
#endregion // EngageCandidate
    }

#region Comparers
    /// <summary>
    /// Sorts by descending score. The score is vulnerability, plus twice the threat when
    /// includeThreat is on and vulnerability is positive, times 1.2 when in range. Example with
    /// threat: vulnerability 0.5 and threat 0.3 in range give (0.5 + 0.6) × 1.2 = 1.32, ahead of an
    /// out-of-range 1.1.
    /// </summary>
    public class EngageCandidateComparer : IComparer<HostileProximity.EngageCandidate>
    {
        /// <summary>
        /// Static switch shared by every sort using this comparer; DistributeTargets and
        /// HostileComparer set it, so the order a sort produces depends on its last value.
        /// </summary>
        internal static bool includeThreat = false;

        internal static int CompareCandidates(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
        {
            float threatX = x.targetVulnerability;
            float threatY = y.targetVulnerability;
            if (includeThreat)
            {
                if (threatX > 0)
                {
                    threatX += 2 * x.targetThreat;
                }
                if (threatY > 0)
                {
                    threatY += 2 * y.targetThreat;
                }
            }
            if (x.isInRange)
            {
                threatX *= 1.2f;
            }
            if (y.isInRange)
            {
                threatY *= 1.2f;
            }
            int result = -threatX.CompareTo(threatY);

            return result;
        }

        public int Compare(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
        {
            return CompareCandidates(x, y);
        }
    }

    static EngageCandidateComparer candidateComparer = new EngageCandidateComparer();

    /// <summary>
    /// Ranks hostiles by their best candidate's threat-inclusive score, breaking ties by nearer
    /// distance; hostiles without candidates go last. Each call turns includeThreat on.
    /// </summary>
    public class HostileComparer : IComparer<HostileProximity>
    {
        public int Compare(HostileProximity x, HostileProximity y)
        {
            if (x.candidates.Count > 0)
            {
                if (y.candidates.Count > 0)
                {
                    EngageCandidateComparer.includeThreat = true;
                    int result = EngageCandidateComparer.CompareCandidates(x.candidates[0], y.candidates[0]);
                    if (result == 0)
                    {
                        return x.distanceSqr.CompareTo(y.distanceSqr);
                    }
                    else
                    {
                        return result;
                    }
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (y.candidates.Count > 0)
                {
                    return 1;
                }
            }
            return 0;
        }
    }

    static HostileComparer hostileComparer = new HostileComparer();
#endregion // Comparer

    /// <summary>
    /// Assignment recorded per member: the hostile, the chosen gunner index, and the candidate's
    /// vulnerability as combatValue.
    /// </summary>
    internal struct TargetInfo
    {
        internal ServerUnit targetUnit;
        internal int gunnerIdx;
        internal float combatValue;

        internal TargetInfo(ServerUnit targetUnit, int gunnerIdx, float combatValue)
        {
            this.targetUnit = targetUnit;
            this.gunnerIdx = gunnerIdx;
            this.combatValue = combatValue;
        }
    }

    private static Profiler.Section profileDistributeTargets = new Profiler.Section("UnitGroup.DistributeTargets",
        Profiler.Frame.Server);
    private static Profiler.Section profilePrepareUnitGroupTargets = new Profiler.Section("ServerUnit.PrepareUnitGroupTargets",
        Profiler.Frame.Server);

    /// <summary>
    /// Rebuilds the list from the proximity lists of active members; joiners' surroundings count
    /// only when no member is active. Artillery that is helping a group also takes the hostiles
    /// near that group's units.
    /// </summary>
    void UpdateHostiles()
    {
        hostiles.Clear();

        AddHostilesAround(units);
        if (GetActiveUnitCount(true, false) == 0)
        {
            AddHostilesAround(joiningUnits);
        }

        if (type == UnitGroupType.Artillery && helpedGroup != null)
        {
            for (int j = 0, count2 = helpedGroup.units.Count; j < count2; ++j)
            {
                ServerUnit u = helpedGroup.units[j];
                if (!IsActiveGroupUnit(u))
                {
                    continue;
                }
                for (int i = 0, count = u.proximity.proximityUnits.Count; i < count; ++i)
                {
                    ServerUnit p = u.proximity.proximityUnits[i];
                    if (ServerUnit.CheckHostileConditions(u, p, false))
                    {
                        AddHostile(p);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One entry per unit; the stored squared distance is measured in 2D from the group centre.
    /// </summary>
    void AddHostile(ServerUnit u)
    {
        int idx = hostiles.FindIndex((HostileProximity sh) => sh.unit == u);
        if (idx >= 0)
        {
            return;
        }
        hostiles.Add(new HostileProximity(u, ((Vec2)u.ServerPosition - center).sqrMagnitude));
    }

    void AddHostilesAround(List<ServerUnit> unitList)
    {
        for (int j = 0, count2 = unitList.Count; j < count2; ++j)
        {
            ServerUnit u = unitList[j];
            if (u == null)
            {
                continue;
            }
            if (!IsActiveGroupUnit(u))
            {
                continue;
            }
            for (int i = 0, count = u.proximity.proximityUnits.Count; i < count; ++i)
            {
                ServerUnit p = u.proximity.proximityUnits[i];
                if (ServerUnit.CheckHostileConditions(u, p, false))
                {
                    AddHostile(p);
                }
            }
        }
    }

    public Vector3 GetHostileCenterPosition()
    {
        return UnitGroup.GetCenterPosOfUnits(hostiles.Select(h => h.unit));
    }

    /// <summary>
    /// The follow target is refreshed after the centre, so followers read this tick's centre.
    /// </summary>
    void UpdatePositions()
    {
        UpdateCenterPosition();
        UpdateGroupFollowTargetPosition();
    }

    /// <summary>
    /// Arithmetic mean in 2D. Freelancers, and groups moving along a path, carry basePosition along
    /// so their home is wherever they stand.
    /// </summary>
    private void UpdateCenterPosition()
    {
        Vec2 v = Vec2.zero;
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            v += (Vec2)units[i].ServerPosition;
        }
        if (units.Count > 0)
        {
            center = v / (float)units.Count;
        }
        else
        {
            center = basePosition;
        }
        if (type == UnitGroupType.Freelancer || (currentCommand != null && currentCommand.commandType == GroupAICommandType.MoveOnPath))
        {
            basePosition = center;
        }
    }

    private void UpdateGroupFollowTargetPosition()
    {
        groupFollowTargetPosition = center;
    }

    /// <summary>
    /// Idle or defending groups target around their home, and moving groups around where they are.
    /// </summary>
    internal Vec2 GetTargetingCentre()
    {
        if (currentCommand == null || currentCommand.commandType == GroupAICommandType.DefensePoint)
        {
            return basePosition;
        }
        return center;
    }

    /// <summary>
    /// Records the mean member yaw (yaws of 10 and 30 give 20) and rebuilds every offset from
    /// basePosition, dropping earlier offsets.
    /// </summary>
    private void CalculateRelativePositions()
    {
        originalGroupDirection = 0;
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }
            originalGroupDirection += u.ServerYaw.degrees;
        }
        if (units.Count > 0)
        {
            originalGroupDirection /= (float)units.Count;
        }
        relativeUnitPositions.Clear();
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }
            RelativePosition rp = new RelativePosition((Vec2)u.ServerPosition - basePosition, u.ServerYaw.degrees);
            relativeUnitPositions.Add(u, rp);
        }
    }

    /// <summary>
    /// Rotates each member's offset about the vertical axis by the new direction minus
    /// originalGroupDirection, and adds the same angle to its facing. Example: original 20 and
    /// direction 110 turn offsets and facings by 90 degrees.
    /// </summary>
    private void RotateRelativePositions(float direction)
    {
        float diff = direction - originalGroupDirection;
        foreach (ServerUnit u in units)
        {
            if (!relativeUnitPositions.ContainsKey(u))
            {
                continue;
            }
            relativeUnitPositions[u].position = (Vec2)(Quaternion.AngleAxis(diff, Vector3.up) * (Vector3)relativeUnitPositions[u].position);
            relativeUnitPositions[u].direction += diff;
        }
    }

    /// <summary>
    /// Debug lines from the target to each slot plus a vertical marker of the given height, kept
    /// for 100 seconds.
    /// </summary>
    private void DrawRelativePositions(Vector3 targetPoint, Color color, float height)
    {
        foreach (ServerUnit u in units)
        {
            if (!relativeUnitPositions.ContainsKey(u))
            {
                continue;
            }
            RelativePosition rp = relativeUnitPositions[u];
            Vector3 tP = TerrainManager.AlignToGround((Vec2)targetPoint + rp.position);
            Debug.DrawLine(targetPoint, tP, color, 100);
            Debug.DrawLine(tP, tP + height * Vector3.up, color, 100);
        }
    }

    /// <summary>
    /// A Supply group re-issues its order to the helped group's new centre when it is over 12 away
    /// and no member is busy supplying. AttackMove, Retreat and MoveToDefensePoint complete within
    /// 6 of the target or when the give-up timer runs out. The timer only ticks when the group is
    /// near the target or sees no hostiles, all members are stopped, and the squared distance
    /// changed by under 1.
    /// </summary>
    void UpdateArrivals()
    {
        if (currentCommand == null)
        {
            return;
        }

        if (currentCommand.commandType == GroupAICommandType.Supply && helpedGroup != null && !IsAnyUnitCurrentlySupporting())
        {
            if ((center - helpedGroup.center).magnitude > 12)
            {
                currentCommand.targetPoint = helpedGroup.center;
                // resetHelping is false so the supply relationship survives the re-issue.
                ExecuteCommand(currentCommand, false);
            }
        }

        if (currentCommand.commandType == GroupAICommandType.AttackMove ||
            currentCommand.commandType == GroupAICommandType.Retreat ||
            currentCommand.commandType == GroupAICommandType.MoveToDefensePoint)
        {
            float targetDistanceSqr = (center - (Vec2)currentCommand.targetPoint).sqrMagnitude;
            if (targetDistanceSqr < Utils.Sqr(defenseRadius) || hostiles.Count == 0)
            {
                bool moving = false;
                for (int i = 0, count = units.Count; i < count; ++i)
                {
                    ServerUnit u = units[i];
                    if (!u.IsStopped())
                    {
                        moving = true;
                        break;
                    }
                }
                if (!moving && Mathf.Abs(lastTargetDistanceSqr - targetDistanceSqr) < 1)
                {
                    arrivalGiveUpTime -= updateFrequency;
                }
            }
            lastTargetDistanceSqr = targetDistanceSqr;
            if (arrivalGiveUpTime <= 0 || targetDistanceSqr < Utils.Sqr(6))
            {
                OnMovementCompleted(this);
            }
        }

        UpdateGroupFollowing();
    }

    /// <summary>
    /// Two thresholds: a move starts when the followed group's centre is over 50 away, and every
    /// member stops once within 25. Between 25 and 50, nothing new is ordered.
    /// </summary>
    private void UpdateGroupFollowing()
    {
        if (currentCommand == null || currentCommand.commandType != GroupAICommandType.FollowGroup)
        {
            return;
        }

        var targetUnitGroup = currentCommand?.targetUnitGroup;
        if (targetUnitGroup == null)
        {
            return;
        }

        var followGroupDistanceSqr = ((Vector3)(center - targetUnitGroup.center)).sqrMagnitude;

        if (!isGroupFollowMovementInProgress && followGroupDistanceSqr > Utils.Sqr(50))
        {
            GroupFollowMoveToPoint(targetUnitGroup);
        }
        else if (isGroupFollowMovementInProgress && followGroupDistanceSqr < Utils.Sqr(25))
        {
            for (var i = units.Count - 1; i >= 0; --i)
            {
                units[i].ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
            }
            isGroupFollowMovementInProgress = false;
        }
    }

    /// <summary>
    /// Unknown types share slot 5 with armour.
    /// </summary>
    public static int GetUnitTypeIdx(UnitType unitType)
    {
        switch (unitType)
        {
            case UnitType.Infantry: return 0;
            case UnitType.Vehicle: return 1;
            case UnitType.Aircraft: return 2;
            case UnitType.Building: return 3;
            case UnitType.Destructible: return 4;
            case UnitType.Armor: return 5;
        }

        return 5;
    }

    /// <summary>
    /// Inverse of GetUnitTypeIdx; indices outside 0..5 map to armour.
    /// </summary>
    public static UnitType GetUnitType(int unitTypeIdx)
    {
        switch (unitTypeIdx)
        {
            case 0: return UnitType.Infantry;
            case 1: return UnitType.Vehicle;
            case 2: return UnitType.Aircraft;
            case 3: return UnitType.Building;
            case 4: return UnitType.Destructible;
            case 5: return UnitType.Armor;
        }

        return UnitType.Armor;
    }

    /// <summary>
    /// Estimates how long the first list needs to destroy the second. Defender HP (state fraction
    /// times full HP) is summed per type, and a sandbag installation counts its first living crew
    /// as infantry. Each loaded attacking weapon's projectiles give a DPS, spread over the types
    /// they can hit. A type with HP but no damage adds its HP to invinciblePower and no time.
    /// </summary>
    internal static void CalculatePower(List<ServerUnit> attackers, List<ServerUnit> defenders, out PowerInfo power)
    {
        power = new PowerInfo();
        power.unitCount = attackers.Count;
        power.defeatTime = 0;
        power.invinciblePower = 0;
        power.invincibleVector = new bool[unitTypeCount];
        power.attackerWithBestDPS = null;
        power.hasNonAircraftUnit = false;

        float bestDPS = 0;

        // NOTE this looping could be removed since it always assign false for everything.
        int i;
        for (i = 0; i < unitTypeCount; ++i)
        {
            power.invincibleVector[i] = false;
        }

        float[] defHp = new float[unitTypeCount];

        // Calculate total HP for each defender type
        foreach (ServerUnit d in defenders)
        {
            if (d.prototype.subtype == Subtype.SandbagInstallation)
            {
                if (d.crewManager.units.Count > 0)
                {
                    ServerUnit u = d.crewManager.units[0];
                    if (u.IsAlive())
                    {
                        defHp[GetUnitTypeIdx(UnitType.Infantry)]  += u.state.hp * u.GetFullHP();
                    }
                }
            }
            else
            {
                defHp[GetUnitTypeIdx(d.GetUnitType())] += d.state.hp * d.GetFullHP();
            }
        }

        float[] attackDamage = new float[unitTypeCount];
        foreach (ServerUnit a in attackers)
        {
            if (!a.IsAircraft()){
                power.hasNonAircraftUnit = true;
            }
            for (int gunnerIdx = 0, countGunner = a.GetGunnerCount(); gunnerIdx < countGunner; ++gunnerIdx)
            {
                if (a.GetGunner(gunnerIdx).serverWeapon.GetAmmoCount() == 0)
                {
                    continue;
                }
                WeaponPrototype weaponPrototype = a.GetGunner(gunnerIdx).weaponInfo;
                if (!weaponPrototype.IsAttackingType())
                {
                    continue;
                }
                float weaponReloadTime = a.GetGunner(gunnerIdx).ReloadTime;
                float weaponReshotTime = a.GetGunner(gunnerIdx).ReshotTime;
                for (int projIdx = 0; projIdx < weaponPrototype.projectiles.Length; projIdx++)
                {
                    ProjectilePrototype proj = weaponPrototype.projectiles[projIdx];
                    float dps;
                    float projDamage = proj.damage;

                    // Count indirect damage as multiple ammo in one burst.
                    if (projDamage <= 0)
                    {
                        dps = 0;
                    }
                    else if (weaponPrototype.reloadAfterShotNumber > 0)
                    {
                        // Burst weapon example: 3 shots of 10 damage, reload 4, reshot 0.5 and
                        // pre-shot 0.1 give 30 / (4 + 2 × 0.5 + 3 × 0.1) = 30 / 5.3 ≈ 5.7 DPS.
                        float allDamage = projDamage * weaponPrototype.reloadAfterShotNumber;
                        float singleBurstDuration =
                            weaponReloadTime
                            + (weaponPrototype.reloadAfterShotNumber-1) * weaponReshotTime
                            + weaponPrototype.reloadAfterShotNumber * weaponPrototype.preShotTime;
                        dps = allDamage / singleBurstDuration;
                    }
                    else
                    {
                        // Single-shot cadence: damage over reshot plus pre-shot time, e.g. 20 /
                        // (1.9 + 0.1) = 10 DPS.
                        dps = projDamage / (weaponReshotTime + weaponPrototype.preShotTime);
                    }

                    if (a.IsAircraft())
                    {
                        dps *= 0.1f; // Reduce aircraft offensive power a lot
                    }
                    // Best DPS is compared per projectile, after the aircraft reduction.
                    if (dps > bestDPS)
                    {
                        bestDPS = dps;
                        power.attackerWithBestDPS = a;
                    }

                    for (int i2 = 0; i2 < unitTypeCount; ++i2)
                    {
                        UnitType unitType = GetUnitType(i2);
                        if (proj.ValidateTargetType(unitType))
                        {
                            // Damage accrues only to types the projectile may target, scaled by
                            // the damage system's multiplier for projectile, firing subtype and
                            // target type.
                            attackDamage[i2] += dps * DamageSystemPrototype.instance.GetDamageMultiplier(proj.projectileType, a.prototype.subtype, unitType);
                        }
                    }
                }
            }
        }

        for (int i2 = 0; i2 < unitTypeCount; ++i2)
        {
            float uDefeatTime = 0;
            if (attackDamage[i2] == 0)
            {
                // If we have no ammo against this target type, but the
                // enemy has, we're destined to loose.
                float hp = defHp[i2];
                if (hp > 0)
                {
                    power.invinciblePower += hp;
                    power.invincibleVector[i2] = true;
                }
            }
            else
            {
                // Example: 500 HP of armour against 25 damage per second takes 20 seconds;
                // per-type times are then added together.
                uDefeatTime = defHp[i2] / attackDamage[i2];
            }
            power.defeatTime += uDefeatTime;
        }
    }

    /// <summary>
    /// Pools partner groups' members with this group's when partners exist; both directions use the
    /// same sets, and joiners are not included.
    /// </summary>
    void ComparePower()
    {
        List<ServerUnit> enemyUnits = new List<ServerUnit>();
        for (int i = 0, count = hostiles.Count; i < count; ++i)
        {
            if (hostiles[i].unit != null)
            {
                enemyUnits.Add(hostiles[i].unit);
            }
        }
        if (partnerGroups.Count > 0)
        {
            List<ServerUnit> ownUnits = new List<ServerUnit>();
            ownUnits.AddRange(units);
            foreach (UnitGroup g in partnerGroups)
            {
                ownUnits.AddRange(g.units);
            }
            CalculatePower(ownUnits, enemyUnits, out powerInfo);
            CalculatePower(enemyUnits, ownUnits, out hostilePowerInfo);
        }
        else
        {
            CalculatePower(units, enemyUnits, out powerInfo);
            CalculatePower(enemyUnits, units, out hostilePowerInfo);
        }
    }

    /// <summary>
    /// Every existing partner and the newcomer are linked both ways, then this group and the
    /// newcomer, so the partnership stays mutual.
    /// </summary>
    internal void AddPartnerGroup(UnitGroup newPartnerGroup)
    {
        if (newPartnerGroup == null)
        {
            Debug.LogError(name + " AddPartnerGroup : newPartnerGroup is null!");
            return;
        }
        foreach (UnitGroup pg in partnerGroups)
        {
            pg.AddPartnerGroupInternal(newPartnerGroup);
            newPartnerGroup.AddPartnerGroupInternal(pg);
        }
        AddPartnerGroupInternal(newPartnerGroup);
        newPartnerGroup.AddPartnerGroupInternal(this);
    }

    private void AddPartnerGroupInternal(UnitGroup newPartnerGroup)
    {
        if (!partnerGroups.Contains(newPartnerGroup))
        {
            partnerGroups.Add(newPartnerGroup);
        }
    }

    /// <summary>
    /// Removes the links between the leaving group and every partner of this group in both
    /// directions, then between the two groups themselves.
    /// </summary>
    internal void RemovePartnerGroup(UnitGroup partnerGroupToRemove)
    {
        if (partnerGroupToRemove == null)
        {
            Debug.LogError(name + " AddPartnerGroup : partnerGroupToRemove is null!");
            return;
        }
        foreach (UnitGroup pg in partnerGroups)
        {
            pg.RemovePartnerGroupInternal(partnerGroupToRemove);
            partnerGroupToRemove.RemovePartnerGroupInternal(pg);
        }
        RemovePartnerGroupInternal(partnerGroupToRemove);
        partnerGroupToRemove.RemovePartnerGroupInternal(this);
    }

    private void RemovePartnerGroupInternal(UnitGroup partnerGroupToRemove)
    {
        if (partnerGroups.Contains(partnerGroupToRemove))
        {
            partnerGroups.Remove(partnerGroupToRemove);
        }
    }

    /// <summary>
    /// Decision pass, skipped by Helper and skirmish support groups. It ticks the timers, refreshes
    /// combat state and releases a wiped-out helped group. With no hostiles here or at the helped
    /// group, an idle or attacking group waits out timeToForgetCommand, returns to mainCommand,
    /// stops helping and leaves. Otherwise it runs capture, help, support, spreading,
    /// reorganisation, unloading, vehicles, buildings, power, air support, then surrender or
    /// retreat.
    /// </summary>
    private void MakeDecision()
    {
        if (SupportType == SupportGroupType.SkirmishSupport ||
            type == UnitGroupType.Helper)
        {
            return;
        }

        if (damageMemoryTime > 0)
        {
            damageMemoryTime -= updateFrequency;
        }
        if (damageReactionCountdown > 0)
        {
            damageReactionCountdown -= updateFrequency;
        }
        if (artilleryDamageMemoryTime > 0)
        {
            artilleryDamageMemoryTime -= updateFrequency;
        }
        if (spreadingCountdown > 0)
        {
            spreadingCountdown -= updateFrequency;
        }
        UpdateIsInCombat();
        if (helpedGroup != null && helpedGroup.isWipedOut)
        {
            helpedGroup.OnFinishedHelping(this);
            helpedGroup = null;
        }
        // Non-classic skirmish helpers leave an attack or flag defence once the helped group has
        // no hostiles left, and return to their main order.
        if (skirmishAI != null
            && !skirmishAI.IsClassic()
            && helpedGroup != null
            && helpedGroup.units.Count > 0
            && helpedGroup.hostilePowerInfo.unitCount == 0
            && currentCommand != null)
        {
            if (currentCommand.commandType == GroupAICommandType.AttackMove || currentCommand.commandType == GroupAICommandType.DefendFlag)
            {
                ExecuteCommand(mainCommand);
            }
        }
        if (hostilePowerInfo.unitCount == 0)
        {
            if (helpedGroup == null || helpedGroup.units.Count == 0 || helpedGroup.hostilePowerInfo.unitCount == 0)
            {
                // A group on any other order with no hostiles falls through to the full pass
                // below.
                if (currentCommand == null || currentCommand.commandType == GroupAICommandType.Attack)
                {
                    if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Attack)
                    {
                        if (timeToForgetCommand > 0)
                        {
                            timeToForgetCommand -= updateFrequency;
                            return;
                        }
                        else
                        {
                            ExecuteCommand(mainCommand);
                        }
                    }
                    if (helpedGroup != null)
                    {
                        helpedGroup.OnFinishedHelping(this);
                        helpedGroup = null;
                    }
                    return;
                }
            }
        }

        UpdateCapturing();
        timeToForgetCommand = (skirmishAI == null ? 16 : 6);

        if ((possibleHelpTypes & HelpType.Freelancer) != 0 && CanCallHelp() && ShouldCallHelp())
        {
            TryCallingHelp();
        }

        if ((possibleHelpTypes & HelpType.Artillery) != 0)
        {
            CallArtilleryHelpIfNeeded();
        }

        if(skirmishAI != null)
        {
            CallSkirmishSupportIfNeeded();
        }
        else
        {
            CallSupportHelpIfNeeded();
        }

        if (ShouldSpread())
        {
            StartSpreading();
        }

        ReorganizeUnitsIfNeeded();
        UnloadPassengersIfNeeded();

        if (vehicleUsage)
        {
            FindUsefulVehicles();
        }

        if (buildingUsage)
        {
            FindUsefulBuildings();
        }

        // Recomputed because membership may have changed above, for example when crew left for
        // vehicle capture.
        ComparePower();

        if ((possibleHelpTypes & HelpType.AirSupport) != 0 && ShouldCallHelp())
        {
            ManageAirSupport();
        }
        else
        {
            // Leaving the condition resets the countdown, so a later request waits the full delay
            // again.
            airSupportCountDown = -1;
        }

        // Surrender is checked first; a group that surrenders does not also retreat in this pass.
        if (ShouldSurrender())
        {
            Surrender();
        }
        else if (ShouldRetreat())
        {
            GroupAICommand cmd = new GroupAICommand(GroupAICommandType.Retreat);
            cmd.targetPoint = TerrainManager.AlignToGround(retreatGroup.center);
            ExecuteCommand(cmd);
        }
    }

    /// <summary>
    /// In combat when any member is not out of combat, so an empty group is out of combat; each
    /// change calls OnEnteredCombat or OnLeftCombat once.
    /// </summary>
    private void UpdateIsInCombat()
    {
        bool inCombat = units.Any(u => !u.State.isOutOfCombat);
        if (isGroupInCombat != inCombat)
        {
            isGroupInCombat = inCombat;
            if (isGroupInCombat)
            {
                OnEnteredCombat();
            }
            else
            {
                OnLeftCombat();
            }
        }
    }

    public void SetCameraFollowUnitGroup()
    {
        MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = this;
    }

    public void UnsetCameraFollowUnitGroup()
    {
        MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = null;
    }

    /// <summary>
    /// None clears every outline flag on members and joiners, and other states are OR-ed in. Debug
    /// tracking mirrors the Debug flag. The camera follows the group when asked, when a highlight
    /// is set, and when it has active units counting crew and joiners.
    /// </summary>
    public void SetHighlightAndTracking(UnitState.OutlineHighlightState highlightState, bool setCameraAtPosition = true)
    {
        var setsHighlight = highlightState != UnitState.OutlineHighlightState.None;
        IsBeingDebugTracked = highlightState.HasFlag(UnitState.OutlineHighlightState.Debug);

        foreach (var unit in units.Union(joiningUnits))
        {
            if (highlightState == UnitState.OutlineHighlightState.None)
            {
                unit.state.outlineHighlightState = UnitState.OutlineHighlightState.None;
            }
            else
            {
                unit.state.outlineHighlightState |= highlightState;
            }
        }

        if (setCameraAtPosition && setsHighlight && this.GetActiveUnitCount(true, true) > 0)
        {
            MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = this;
        }
    }

    /// <summary>
    /// Clears only the given flags and drops debug tracking if Debug is among them; the camera is
    /// not touched.
    /// </summary>
    public void UnsetHighlightAndTracking(UnitState.OutlineHighlightState highlightState, bool setCameraAtPosition = true)
    {
        foreach (var unit in units.Union(joiningUnits))
        {
            unit.state.outlineHighlightState &= ~highlightState;
        }

        IsBeingDebugTracked = IsBeingDebugTracked && !highlightState.HasFlag(UnitState.OutlineHighlightState.Debug);
    }

    /// <summary>
    /// Needs a first member and an available tactical bomber. The first qualifying call arms a
    /// 4-second countdown, and later calls tick it and request support once it reaches zero. With a
    /// step of 2 that is the third call: 4, then 2, then 0.
    /// </summary>
    private void ManageAirSupport()
    {
        if (units.Count == 0 || units[0] == null)
        {
            return;
        }

        var playerId = units[0].state.player;
        var player = MonoBehaviourSingleton<GameLogic>.instance.players[(int)playerId];

        var airType = AircraftType.TacBomber; // CAS
        if (!player.IsAircraftAvaliable(airType))
        {
            return;
        }

        if (airSupportCountDown < 0)
        {
            airSupportCountDown = 4;
            return;
        }

        airSupportCountDown -= updateFrequency;

        if (airSupportCountDown > 0)
        {
            return;
        }

        if (skirmishAI == null)
        {
            ManageNormalAirSupport(player);
        }
        else
        {
            ManageSkirmishAirSupport(player);
        }
    }

    /// <summary>
    /// Calls one strike on the hostile with the best DPS and marks it en route if the player grants
    /// an aircraft; while en route, it only keeps the aircraft over that hostile.
    /// </summary>
    private void ManageNormalAirSupport(Player player)
    {
        if (hostilePowerInfo.attackerWithBestDPS == null)
        {
            return;
        }

        if (!airSupportUnitEnRoute)
        {
            Vector3 hostilePos = hostilePowerInfo.attackerWithBestDPS.ServerPosition;
            float hostileDir = 0;

            airSupportUnit = player.CallAirStrike(AircraftType.TacBomber, hostilePos, hostileDir, OnAirstrikeComplete, null);

            if (airSupportUnit != null)
            {
                airSupportUnitEnRoute = true;
                MonoBehaviourSingleton<Mission>.instance.UnitGroupCalledForAirSupport(this);
            }
        }
        else
        {
            UpdateAirSupportUnit();
        }
    }

    /// <summary>
    /// Posts an air-support event at the hostiles' centre, weighted by GetAirSupportRequestWeight,
    /// unless this group's previous request is being handled. When an event from this group is
    /// already queued, the new one is not added.
    /// </summary>
    private void ManageSkirmishAirSupport(Player player)
    {
        Vector3 hostilePosition = UnitGroup.GetCenterPosOfUnits(this.hostiles.Select(h => h.unit));
        float airSupportWeight = GetAirSupportRequestWeight();

        if (airSupportRequestEvent != null && airSupportRequestEvent.IsBeingHandled)
        {
            return;
        }

        AirSupportRequestSkirmishEvent sameRequestEvent =
            MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.GetEventsOfType<AirSupportRequestSkirmishEvent>(SkirmishEventType.AirSupportRequested).Find(
                re => re.Requestor is UnitGroup && (UnitGroup)re.Requestor == this);

        airSupportRequestEvent = new AirSupportRequestSkirmishEvent(SkirmishEventType.AirSupportRequested,
            SkirmishEvent.GetInterestByTeam(skirmishAI.Team), hostilePosition, this, OnAirstrikeComplete,
            airSupportWeight);

        if (sameRequestEvent == null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.AddEvent(airSupportRequestEvent);
        }
        else
        {
            sameRequestEvent = airSupportRequestEvent;
        }
    }

    /// <summary>
    /// Clears the en-route state so the next request can be made.
    /// </summary>
    public void OnAirstrikeComplete(ServerUnit executor, UnitCommand cmd)
    {
        airSupportUnit = null;
        airSupportUnitEnRoute = false;
    }

    /// <summary>
    /// Re-centres the patrol on the best-DPS hostile once it is more than 20 from the patrol point,
    /// keeping the current direction.
    /// </summary>
    void UpdateAirSupportUnit()
    {
        if (airSupportUnit == null)
        {
            return;
        }
        if (hostilePowerInfo.attackerWithBestDPS == null)
        {
            return;
        }
        float distanceToHostile = (airSupportUnit.state.patrolPosition - hostilePowerInfo.attackerWithBestDPS.ServerPosition).magnitude;
        if (distanceToHostile > 20)
        {
            airSupportUnit.SetAircraftPatrolArea(hostilePowerInfo.attackerWithBestDPS.ServerPosition, airSupportUnit.state.patrolDir, OnAirstrikeComplete);
        }
    }

    /// <summary>
    /// Returns -1 when this group would defeat the hostiles in under 10 seconds, or when the weight
    /// falls outside 0.2..2.5. The weight is the hostiles' defeat time over ours, plus 0.4 when
    /// hostilePowerInfo has invincible power. Example: ours 20 and theirs 30 give 1.5, or 1.9 with
    /// the bonus.
    /// </summary>
    float GetAirSupportRequestWeight()
    {
        if (powerInfo.defeatTime < 10)
        {
            return -1;
        }

        float threatWeight = hostilePowerInfo.defeatTime / powerInfo.defeatTime;
        float invincibleWeight = (hostilePowerInfo.invinciblePower > 0) ? 0.4f : 0;
        float finalWeight = threatWeight + invincibleWeight;

        if (finalWeight > 2.5f || finalWeight < 0.2f)
        {
            return -1;
        }
        return finalWeight;
    }

    internal void EnableHelperGroups(bool enable)
    {
        enableHelperGroups = enable;
    }

    internal bool AreHelperGroupsEnabled()
    {
        return enableHelperGroups;
    }

    /// <summary>
    /// Ranks possible helpers by their power against this group's hostiles. Listed helpers come
    /// first (no range test), then any group within this group's asking radius and the candidate's
    /// giving radius; artillery and support are excluded. Without a skirmish AI a flare is fired.
    /// Candidates are called in rank order up to maxHelpToCall; a non-skirmish scout instead swaps
    /// with the first one.
    /// </summary>
    private void TryCallingHelp()
    {
        List<ServerUnit> ownEnemies = new List<ServerUnit>();
        for (int i = 0, count = hostiles.Count; i < count; ++i)
        {
            if (hostiles[i].unit != null)
            {
                ownEnemies.Add(hostiles[i].unit);
            }
        }

        List<HelperGroupCandidate> sortedGroups = new List<HelperGroupCandidate>();

        if (enableHelperGroups)
        {
            foreach (UnitGroup g in helperGroups)
            {
                if (g == null)
                {
                    continue;
                }

                if (g.type == UnitGroupType.Artillery || g.type == UnitGroupType.Support)
                {
                    continue;
                }

                if (!CheckHelpCandidate(g, false))
                {
                    continue;
                }

                PowerInfo helperPower;
                CalculatePower(g.units, ownEnemies, out helperPower);
                float distance = (center - g.center).magnitude;
                HelperGroupCandidate candidate = new HelperGroupCandidate(g, helperPower, this.powerInfo.invincibleVector, distance);
                sortedGroups.Add(candidate);
            }
        }
        foreach (UnitGroup g in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (enableHelperGroups)
            {
                bool isAlreadyInHelpers = false;
                foreach (UnitGroup helper in helperGroups)
                {
                    if (helper == g)
                    {
                        isAlreadyInHelpers = true;
                        break;
                    }
                }
                if (isAlreadyInHelpers)
                {
                    continue;
                }
            }

            if (g.type == UnitGroupType.Artillery || g.type == UnitGroupType.Support)
            {
                continue;
            }

            if (!CheckHelpCandidate(g, true))
            {
                continue;
            }

            // The asking test uses the candidate's home, and the giving test its current centre.
            Vec2 distanceCalled = center - g.basePosition;
            if (distanceCalled.sqrMagnitude > Utils.Sqr(helpAskingRadius))
            {
                continue;
            }
            Vec2 distanceHelper = g.center - center;
            if (distanceHelper.sqrMagnitude > Utils.Sqr(g.helpGivingRadius))
            {
                continue;
            }
            PowerInfo helperPower;
            CalculatePower(g.units, ownEnemies, out helperPower);
            
            float distance = (center - g.center).magnitude;
            HelperGroupCandidate candidate = new HelperGroupCandidate(g, helperPower, this.powerInfo.invincibleVector, distance);
            if (!sortedGroups.Contains(candidate))
            {
                sortedGroups.Add(candidate);
            }
        }

        // Ordered by HelperGroupCandidate.CompareTo, best helper first.
        sortedGroups.Sort();

        if (sortedGroups.Count > 0 && units.Count > 0 && skirmishAI == null)
        {
            ShootHelpProjectile();
        }

        foreach (HelperGroupCandidate candidate in sortedGroups)
        {
            candidate.group.CallForHelp(this);
            numberOfCalledHelp++;

            if (type == UnitGroupType.Scout && skirmishAI == null)
            {
                SwapPositionTo(candidate.group);
                break;
            }

            // numberOfCalledHelp carries over from earlier calls, so the limit includes helpers
            // already engaged.
            if (numberOfCalledHelp == maxHelpToCall)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Rejects itself, Dumb and Defender groups, empty or wiped-out groups, groups already helping,
    /// and retreating groups. checkHelpTypes also requires this caller's matching possibleHelpTypes
    /// flag for freelancer, artillery and support candidates. Skirmish callers accept only
    /// candidates of the same player that the skirmish AI allows.
    /// </summary>
    private bool CheckHelpCandidate(UnitGroup candidate, bool checkHelpTypes)
    {
        if (candidate == this)
        {
            return false;
        }

        if (candidate.type == UnitGroupType.Dumb || candidate.type == UnitGroupType.Defender)
        {
            return false;
        }

        if (candidate.isWipedOut || candidate.units.Count == 0)
        {
            return false;
        }

        if (checkHelpTypes)
        {
            if (candidate.type == UnitGroupType.Freelancer)
            {
                if ((possibleHelpTypes & HelpType.Freelancer) == 0)
                {
                    return false;
                }
            }
            if (candidate.type == UnitGroupType.Artillery)
            {
                if (((possibleHelpTypes & HelpType.Artillery) == 0))
                {
                    return false;
                }
            }
            if (candidate.type == UnitGroupType.Support)
            {
                if (((possibleHelpTypes & HelpType.Support) == 0))
                {
                    return false;
                }
            }
        }

        // Unity object truth test: false when helpedGroup is null or destroyed.
        if (candidate.helpedGroup)
        {
            return false;
        }
        if (candidate.currentCommand != null && candidate.currentCommand.commandType == GroupAICommandType.Retreat)
        {
            return false;
        }

        if (skirmishAI != null)
        {
            if (candidate.GetPlayerID() != this.GetPlayerID())
            {
                return false;
            }

            if (candidate.skirmishAI != null && !this.skirmishAI.IsHelpPossible(this, candidate))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Beginner skirmish AIs do not call. Others stop at maxHelpToCall, freelancers already helping
    /// do not call, and scouts call only once until their helpers finish.
    /// </summary>
    bool CanCallHelp()
    {
        if (skirmishAI != null && skirmishAI.AIStrength == AIStrength.BeginnerAI)
        {
            return false;
        }

        if (numberOfCalledHelp >= maxHelpToCall)
        {
            return false;
        }

        if (type == UnitGroupType.Freelancer && helpedGroup != null)
        {
            return false;
        }

        if (type == UnitGroupType.Scout && numberOfCalledHelp > 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Needs hostiles, recent damage past the reaction delay, and a finite courage ratio. Help is
    /// then wanted if some hostile type cannot be damaged by us, or if our defeat time exceeds
    /// ratio times theirs. Example: ratio 1.5, ours 40 and theirs 20 give 40 &gt; 30.
    /// </summary>
    bool ShouldCallHelp()
    {
        if (hostilePowerInfo.unitCount == 0)
        {
            return false;
        }

        if (damageMemoryTime <= 0 || damageReactionCountdown > 0)
        {
            return false;
        }

        float couragePowerRatio = GameParams.AIParams.couragePowerRatios[(int)helpAskingCourage];
        if (couragePowerRatio == float.PositiveInfinity)
        {
            return false;
        }

        if (powerInfo.invinciblePower > 0)
        {
            return true;
        }

        if (powerInfo.defeatTime > couragePowerRatio * hostilePowerInfo.defeatTime)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Needs a retreat group, a non-aircraft hostile, no retreat or swap under way, and recent
    /// damage past the reaction delay. With a positive hostile defeat time, it retreats when our
    /// defeat time is zero or above ratio times theirs, or our invincible power is above ratio
    /// times theirs.
    /// </summary>
    bool ShouldRetreat()
    {
        if (retreatGroup == null)
        {
            return false;
        }
        if (!hostilePowerInfo.hasNonAircraftUnit)
        {
            return false;
        }
        if (currentCommand != null)
        {
            if (currentCommand.commandType == GroupAICommandType.SwapPosition || currentCommand.commandType == GroupAICommandType.Retreat)
            {
                return false;
            }
        }

        if (damageMemoryTime <= 0 || damageReactionCountdown > 0)
        {
            return false;
        }

        float couragePowerRatio = GameParams.AIParams.couragePowerRatios[(int)courage];
        if (couragePowerRatio == float.PositiveInfinity)
        {
            return false;
        }
        if (hostilePowerInfo.defeatTime > 0)
        {
            if (powerInfo.defeatTime == 0 || powerInfo.defeatTime > couragePowerRatio * hostilePowerInfo.defeatTime)
            {
                return true;
            }

            if (powerInfo.invinciblePower > couragePowerRatio * hostilePowerInfo.invinciblePower)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same tests as ShouldRetreat but with surrenderPowerRatios and surrenderCourage. It also
    /// requires the group to be in combat, and needs no retreat group.
    /// </summary>
    bool ShouldSurrender()
    {
        if (!isGroupInCombat)
        {
            return false;
        }
        if (!hostilePowerInfo.hasNonAircraftUnit)
        {
            return false;
        }
        if (currentCommand != null && (currentCommand.commandType == GroupAICommandType.SwapPosition ||
                                        currentCommand.commandType == GroupAICommandType.Retreat))
        {
            return false;
        }

        if (damageMemoryTime <= 0 || damageReactionCountdown > 0)
        {
            return false;
        }

        float couragePowerRatio = GameParams.AIParams.surrenderPowerRatios[(int)surrenderCourage];

        if (couragePowerRatio == float.PositiveInfinity)
        {
            return false;
        }

        if (hostilePowerInfo.defeatTime > 0)
        {
            if (powerInfo.defeatTime == 0 || powerInfo.defeatTime > couragePowerRatio * hostilePowerInfo.defeatTime)
            {
                return true;
            }

            if (powerInfo.invinciblePower > couragePowerRatio * hostilePowerInfo.invinciblePower)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports to the mission, then starts surrender on every member and joiner; the group's order
    /// is left as is.
    /// </summary>
    internal void Surrender()
    {
        MonoBehaviourSingleton<Mission>.instance.UnitGroupSurrendered(this);
        foreach (ServerUnit u in units)
        {
            u.StartSurrender();
        }

        foreach (var u in joiningUnits)
        {
            u.StartSurrender();
        }
    }

    /// <summary>
    /// Each ground vehicle with smoke grenades left fires one and starts the usage cooldown from
    /// the skill parameters.
    /// </summary>
    void UseSmokeOnRetreat()
    {
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit unit = units[i];
            if (unit == null)
            {
                continue;
            }
            if (unit.state.resources.smokeGrenade == 0)
            {
                continue;
            }
            if (!unit.IsGroundVehicle())
            {
                continue;
            }
            unit.ExecuteCommand(new UnitCommand(UnitCommandType.UseSmokeGrenade), true);
            unit.smokeGrenadeUsageCooldown = SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageCooldown;
        }
    }

    /// <summary>
    /// Empties vehicles whose driver is missing or cannot move, vehicles with a towing mode, and
    /// every building, unloading toward the retreat point.
    /// </summary>
    void UnloadUnitsOnRetreat(Vector3 moveToTargetPoint)
    {
        for (int i = units.Count - 1; i >= 0; i--)
        {
            ServerUnit unit = units[i];
            if (unit == null)
            {
                continue;
            }
            if ((unit.GetUnitType() == UnitType.Vehicle || unit.GetUnitType() == UnitType.Armor)
                    && (unit.currentDriver == null || !unit.currentDriver.CanMove() ||
                    unit.prototype.towingMode != TowingMode.NoTowing)
                    || unit.IsBuilding())
            {
                unit.crewManager.UnloadAllUnit(moveToTargetPoint);
            }
        }
    }

    /// <summary>
    /// Request handed to a helper: the caller and, for skirmish support, the members needing
    /// service.
    /// </summary>
    internal class CallForHelpInfo
    {
        public UnitGroup callerGroup;
        public List<ServerUnit> unitsRequireSupport = new List<ServerUnit>();

        public CallForHelpInfo(UnitGroup callerGroup)
        {
            this.callerGroup = callerGroup;
        }
    }

    void CallForHelp(UnitGroup callerGroup)
    {
        CallForHelp(new CallForHelpInfo(callerGroup));
    }

    /// <summary>
    /// Runs on the helper. It sets helpPosition, drops any other helped group, then orders by type:
    /// freelancers attack-move there, artillery switches to Attack in place, and normal support
    /// runs Supply. Skirmish support groups only assign support units to the listed units and
    /// record no helped group.
    /// </summary>
    void CallForHelp(CallForHelpInfo callForHelpInfo)
    {
        var callerGroup = callForHelpInfo.callerGroup;
        

        if (type == UnitGroupType.Support)
        {
            if (SupportType == SupportGroupType.NormalSupport)
            {
                helpPosition = callerGroup.center;
            }
            else
            {
                DistributeSkirmishSupportTargets(callForHelpInfo);
                return;
            }
        }
        else if (callerGroup.helpedGroup != null)
        {
            helpPosition = callerGroup.helpedGroup.center;
        }
        else
        {
            helpPosition = callerGroup.center;
        }

        if (helpedGroup != null && helpedGroup != callerGroup)
        {
            helpedGroup.OnFinishedHelping(this);
            helpedGroup = null;
        }

        // A non-classic skirmish group leaving a flag capture that is nearer than the help point
        // leaves some units at the flag.
        if (skirmishAI != null && !skirmishAI.IsClassic())
        {
            if (currentCommand != null)
            {
                if (currentCommand.commandType == GroupAICommandType.CaptureFlag || currentCommand.commandType == GroupAICommandType.CaptureFlagWithMove)
                {
                    if (currentCommand.targetUnit != null)
                    {
                        Vec2 distanceToTarget = (Vec2)currentCommand.targetUnit.ServerPosition - this.center;
                        if (distanceToTarget.sqrMagnitude < (helpPosition - this.center).sqrMagnitude)
                        {
                            skirmishAI.LeaveUnitsAtCapturableUnit(this, currentCommand.targetUnit);
                        }
                    }
                }
            }
        }

        if (type == UnitGroupType.Freelancer)
        {
            GroupAICommand cmd = new GroupAICommand(GroupAICommandType.AttackMove);
            cmd.targetPoint = TerrainManager.AlignToGround(helpPosition);
            cmd.completionDelegate = OnMovementCompleted;
            ExecuteCommand(cmd);
        }
        else if (type == UnitGroupType.Artillery)
        {
            GroupAICommand cmd = new GroupAICommand(GroupAICommandType.Attack);
            ExecuteCommand(cmd);
        }
        else if (SupportType == SupportGroupType.NormalSupport)
        {
            // A group already heading back to its stored position keeps that position; otherwise
            // the current centre is stored. currentCommand must be set here.
            bool wasHelpingBefore = currentCommand.commandType == GroupAICommandType.AttackMove && currentCommand.targetPoint == positionBeforeProvidingNormalSupport;
            if (!wasHelpingBefore)
            {
                positionBeforeProvidingNormalSupport = center;
            }
            GroupAICommand cmd = new GroupAICommand(GroupAICommandType.Supply);
            cmd.targetPoint = TerrainManager.AlignToGround(helpPosition);
            cmd.completionDelegate = OnMovementCompleted;
            ExecuteCommand(cmd);
            // The caller remembers its supporter so CallSupportHelpIfNeeded can release it later.
            callerGroup.currentNormalSupportGroup = this;
        }

        helpedGroup = callerGroup;

        MonoBehaviourSingleton<Mission>.instance.UnitGroupStartedHelping(this);
    }

    private void DistributeSkirmishSupportTargets(CallForHelpInfo callForHelpInfo)
    {
        foreach (ServerUnit u in callForHelpInfo.unitsRequireSupport)
        {
            this.SkirmishSupportGroup.FindAssignSupportUnitToTarget(u);
        }
    }

    /// <summary>
    /// Fires a flare-type projectile from the usable member closest to the hostiles' centre,
    /// launched 1.8 above it toward a point 35 above plus a small random offset, and raises the
    /// tutorial event when it is active.
    /// </summary>
    void ShootHelpProjectile()
    {
        Vector3 hostileCenter = GetHostileCenterPosition();
        float bestDist = float.MaxValue;
        ServerUnit closestShooter = null;
        foreach (ServerUnit u in units)
        {
            if (u.IsNeutral())
            {
                continue;
            }
            if (u.IsAbandoned())
            {
                continue;
            }
            float dist = (u.ServerPosition - hostileCenter).magnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                closestShooter = u;
            }
        }
        if (closestShooter == null)
        {
            return;
        }

        WeaponPrototype wp = MonoBehaviourSingleton<GameLogic>.instance.feedbackPrototype.helpCallingWeaponPrototype;
        ProjectilePrototype proto = wp != null && wp.projectiles.Length >= 1 ? wp.projectiles[0] : null;
        if (proto != null && proto.projectile != null)
        {
            ServerProjectile p = new ServerProjectile();
            Vec2 randomOffst = ServerRandom.PosAround(default(Vec2), 0, 1);
            p.targetPos = closestShooter.ServerPosition + new Vector3(0, 35, 0) + (Vector3)randomOffst;
            p.launchPos = closestShooter.ServerPosition + new Vector3(0, 1.8f, 0);
            p.gunnerType = GunnerType.FlareFire;
            GunnerProperties gProps = new GunnerProperties();
            gProps.elevationMax = 90;
            gProps.elevationMin = 0;
            p.ServerInit(wp, 0, gProps, p.launchPos, Quaternion.AngleAxis(0, Vector3.up));
        }

        if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.HelpProjectileShot))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.HelpProjectileShot, closestShooter);
        }
    }

    /// <summary>
    /// Averages the 3D positions of the non-null entries.
    /// </summary>
    public static Vector3 GetCenterPosOfUnits(IEnumerable<ServerUnit> units)
    {
        Vector3 v = Vector3.zero;
        int idx = 0;
        for (int i = 0, count = units.Count(); i < count; ++i)
        {
            if (units.ElementAt(i) == null)
            {
                continue;
            }
            v += units.ElementAt(i).ServerPosition;
            ++idx;
        }

        v /= (float)idx;

        return v;
    }

    /// <summary>
    /// Moves to the helper's home and adopts it as this group's home.
    /// </summary>
    void SwapPositionTo(UnitGroup group)
    {
        GroupAICommand cmd = new GroupAICommand(GroupAICommandType.SwapPosition);
        cmd.targetPoint = TerrainManager.AlignToGround(group.basePosition);
        ExecuteCommand(cmd);
        basePosition = group.basePosition;
    }

    /// <summary>
    /// Runs on the helped group. Artillery helpers are not counted when called, so only other
    /// helpers decrement the count. A scout with no helpers left resumes its main order; a skirmish
    /// scout does so only when it has one.
    /// </summary>
    void OnFinishedHelping(UnitGroup helpingGroup)
    {
        if (helpingGroup != null && helpingGroup.type != UnitGroupType.Artillery)
        {
            numberOfCalledHelp--;
        }

        if (numberOfCalledHelp == 0 && type == UnitGroupType.Scout)
        {
            if (skirmishAI == null || mainCommand != null)
            {
                ExecuteCommand(mainCommand);
            }
        }
        MonoBehaviourSingleton<Mission>.instance.UnitGroupFinishedHelping(helpingGroup);
    }

    /// <summary>
    /// Members first list their gunners as candidates on the hostiles, and hostiles without
    /// candidates are dropped. Candidates are sorted with threat, hostiles are ranked, and
    /// candidates are re-sorted without threat. In rank order, each hostile gets up to
    /// maxParallelEngager in-range gunners, each member is assigned at most once, and only one
    /// smoke gunner per hostile.
    /// </summary>
    void DistributeTargets()
    {
        if (units.Count == 0)
        {
            return;
        }

        if (!IsTargetingEnabled())
        {
            return;
        }

        profileDistributeTargets.Begin();
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u != null)
            {
                if (u.unitGroup != this)
                {
                    Debug.LogError("UnitGroup '" + name + "': Trying to distribute targets of the unit '" + u.name + "' which doesn't know about its unit group!");
                    continue;
                }

                profilePrepareUnitGroupTargets.Begin();
                u.PrepareUnitGroupTargets();
                profilePrepareUnitGroupTargets.End();
            }
        }
        EngageCandidateComparer.includeThreat = true;

        hostiles.RemoveAll((HostileProximity h) => h.candidates.Count == 0);

        for (int i = 0, count = hostiles.Count; i < count; ++i)
        {
            hostiles[i].candidates.Sort(candidateComparer);
        }
        hostiles.Sort(hostileComparer);

        EngageCandidateComparer.includeThreat = false;
        for (int j = 0, count2 = hostiles.Count; j < count2; ++j)
        {
            hostiles[j].candidates.Sort(candidateComparer);
        }

        unitsWithTarget.Clear();
        for (int j = 0, count2 = hostiles.Count; j < count2; ++j)
        {
            int engageCount = 0;
            int smokeCount = 0;
            for (int i = 0, count = hostiles[j].candidates.Count; i < count; ++i)
            {
                if (engageCount >= maxParallelEngager)
                {
                    break;
                }
                HostileProximity.EngageCandidate candidate = hostiles[j].candidates[i];
                if (unitsWithTarget.ContainsKey(candidate.unit))
                {
                    continue;
                }
                Gunner gunner = candidate.unit.GetGunner(candidate.gunnerID);

                // Only let one gunner use a Smoke at same frame.
                if (smokeCount > 0 && gunner.weaponInfo.weaponType == WeaponType.Smoke)
                {
                    continue;
                }
                if (gunner.IsInGroupRange(hostiles[j].position, hostiles[j].unit, this))
                {
                    gunner.TargetHostile(hostiles[j], CommandAuthority.Group);
                    unitsWithTarget.Add(candidate.unit, new TargetInfo(hostiles[j].unit, candidate.gunnerID, candidate.targetVulnerability));
                    ++engageCount;
                    if (gunner.weaponInfo.weaponType == WeaponType.Smoke)
                    {
                        ++smokeCount;
                    }
                }
            }
        }
        profileDistributeTargets.End();
    }

    /// <summary>
    /// Each helped unit gets one need in priority order: wounded infantry a medkit, a damaged
    /// engine, track or gun a repair, no ammo a resupply. The first unassigned member with a
    /// matching gunner in range is pointed at it, so each member serves at most one unit per pass.
    /// </summary>
    void DistributeSupportTargets()
    {
        if (helpedGroup == null)
        {
            return;
        }

        List<ServerUnit> supporters = new List<ServerUnit>();

        for (int j = 0, count2 = helpedGroup.units.Count; j < count2; ++j)
        {
            ServerUnit u = helpedGroup.units[j];
            GunnerType gunnerType;

            if (u.GetUnitType() == UnitType.Infantry && u.state.hp < 1)
            {
                gunnerType = GunnerType.Medkit;
            }
            else if (u.state.engineDamaged || u.state.trackDamaged || u.state.gunDamaged)
            {
                gunnerType = GunnerType.RepairManager;
            }
            else if (u.IsOutOfAmmo())
            {
                gunnerType = GunnerType.AmmoSupplyManager;
            }
            else
            {
                continue;
            }

            int foundCount = 0;
            for (int i = 0, count = units.Count; i < count; ++i)
            {
                if (foundCount >= 1)
                {
                    break;
                }

                ServerUnit me = units[i];
                if (me == null)
                {
                    continue;
                }
                if (supporters.Contains(me))
                {
                    continue;
                }
                for (int gunnerIdx = 0, countGunner = me.GetGunnerCount(); gunnerIdx < countGunner; ++gunnerIdx)
                {
                    Gunner g = me.GetGunner(gunnerIdx);
                    if (g.weaponInfo.gunnerType == gunnerType && g.IsInGroupRange(u, this))
                    {
                        g.SetTarget(u, CommandAuthority.Group);
                        supporters.Add(me);
                        ++foundCount;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only light, medium and heavy tanks have their hatches opened.
    /// </summary>
    internal void OpenHatches()
    {
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }
            if (u.prototype.subtype != Subtype.HeavyTank && u.prototype.subtype != Subtype.MediumTank && u.prototype.subtype != Subtype.LightTank)
            {
                continue;
            }
            u.state.hatchOpened = true;               
        }
    }

    /// <summary>
    /// Moves each member within spreadingMaxRange of the last hit by spreadingDistance away from
    /// it, keeping its facing; if that lands beyond defenseRadius of the centre, it moves the other
    /// way. A unit exactly at the impact point moves toward the source of the hit.
    /// </summary>
    private void StartSpreading()
    {
        foreach (ServerUnit u in units)
        {
            Vector3 spreadDirection = u.ServerPosition - lastHitPosition;
            if (spreadDirection.magnitude == 0 && lastAttackerUnit != null)
            {
                spreadDirection = (lastAttackerUnit.ServerPosition - u.ServerPosition).normalized;
            }
            if (spreadDirection.magnitude < AIPrototype.instance.spreadingMaxRange)
            {
                Vector3 spreadTarget = u.ServerPosition + AIPrototype.instance.spreadingDistance * spreadDirection.normalized;
                if (((Vec2)spreadTarget - center).magnitude > defenseRadius)
                {
                    spreadTarget = u.ServerPosition - AIPrototype.instance.spreadingDistance * spreadDirection.normalized;
                }
                UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                cmd.targetPoint = spreadTarget;
                cmd.direction = u.ServerYaw.degrees;
                u.ExecuteCommand(cmd, true);
            }
        }
        spreadingCountdown = AIPrototype.instance.reorganizationDelay;
    }

    /// <summary>
    /// Non-skirmish Defenders at rest (out of combat, idle or on DefensePoint, no hostiles) wait
    /// reorganizationDelay. If any mobile, healthy, non-loading, non-service member is more than 10
    /// from its slot, every member with a slot is sent back to it with its stored facing.
    /// </summary>
    private void ReorganizeUnitsIfNeeded()
    {
        if (type != UnitGroupType.Defender)
        {
            return;
        }
        if (skirmishAI != null)
        {
            return;
        }
        if (isGroupInCombat)
        {
            return;
        }
        if (currentCommand != null && currentCommand.commandType != GroupAICommandType.DefensePoint)
        {
            return;
        }
        if (hostiles.Count > 0)
        {
            return;
        }
        if (units.Count == 0)
        {
            return;
        }

        if (reorganizationCountdown < 0)
        {
            reorganizationCountdown = AIPrototype.instance.reorganizationDelay;
            return;
        }

        reorganizationCountdown -= updateFrequency;
        if (reorganizationCountdown > 0)
        {
            return;
        }

        bool needsReorganization = false;
        foreach (ServerUnit u in units)
        {
            if (!relativeUnitPositions.ContainsKey(u))
            {
                continue;
            }
            if (u.currentDriver == null || !u.currentDriver.CanMove())
            {
                continue;
            }
            if (u.state.isDead || u.state.isSuffering)
            {
                continue;
            }
            if (u.currentCommand != null && u.currentCommand.commandType == UnitCommandType.LoadUnit)
            {
                continue;
            }
            if (u.prototype.subtype == Subtype.Repair || u.prototype.subtype == Subtype.Supply)
            {
                continue;
            }
            if ((basePosition + relativeUnitPositions[u].position - (Vec2)u.ServerPosition).magnitude > 10)
            {
                needsReorganization = true;
                break;
            }
        }

        if (!needsReorganization)
        {
            return;
        }

        foreach (ServerUnit u in units)
        {
            if (!relativeUnitPositions.ContainsKey(u))
            {
                continue;
            }
            RelativePosition rp = relativeUnitPositions[u];
            Vector3 targetPoint = TerrainManager.AlignToGround(basePosition + rp.position);
            UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            cmd.targetPoint = targetPoint;
            cmd.direction = rp.direction;
            u.ExecuteCommand(cmd, true);
        }
        reorganizationCountdown = AIPrototype.instance.reorganizationDelay;
    }

    /// <summary>
    /// Completion handler for group moves. Team-request duty is suspended so the follow-up orders
    /// pass CanAcceptCommands, then restored. A finished retreat hands members within 50 of the new
    /// home to the retreat group, redirects its helpers there and marks this group wiped out. An
    /// attack-move becomes Attack, and a reached defence point runs its delegate and becomes
    /// DefensePoint.
    /// </summary>
    public void OnMovementCompleted(UnitGroup unitGroup)
    {
        if (currentCommand == null)
        {
            return;
        }

        var needsToResetResponsibility = IsRespondingToTeamRequest;
        if (needsToResetResponsibility)
        {
            IsRespondingToTeamRequest = false;
        }

        if (currentCommand.commandType == GroupAICommandType.Retreat)
        {
            // Walks backwards because AddUnit on the retreat group removes each unit from this
            // list.
            for (var i = units.Count - 1; i >= 0; --i)
            {
                float distanceSqr = ((Vec2)units[i].ServerPosition - basePosition).sqrMagnitude;
                if (distanceSqr > Utils.Sqr(50))
                {
                    continue;
                }

                units[i].ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                retreatGroup.AddUnit(units[i], false);
            }

            foreach (UnitGroup g in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
            {
                if (g.helpedGroup == this)
                {
                    g.helpedGroup = retreatGroup;
                }
            }
            isWipedOut = true;
        }
        else if (currentCommand.commandType == GroupAICommandType.AttackMove)
        {
            ExecuteCommand(new GroupAICommand(GroupAICommandType.Attack), false);
        }
        else if (currentCommand.commandType == GroupAICommandType.MoveToDefensePoint)
        {
            if (currentCommand.completionDelegate != null)
            {
                currentCommand.completionDelegate(unitGroup);
            }
            ExecuteCommand(new GroupAICommand(GroupAICommandType.DefensePoint));
        }

        if (needsToResetResponsibility)
        {
            IsRespondingToTeamRequest = true;
        }
    }

    /// <summary>
    /// Sets a new group home position pattern at the end of the given path.
    /// Used at startup with the Base Path and on demand by AI.
    /// </summary>
    internal void SetBasePath(string pathName, bool offensive, MoveMode moveMode = MoveMode.Normal, CommandDelegate completionDelegate = null)
    {
        // The path move is executed, then kept as mainCommand so the group returns to it when
        // idle.
        GroupAICommand cmd = new GroupAICommand(GroupAICommandType.MoveOnPath);
        cmd.targetPathName = pathName;
        cmd.offensive = offensive;
        cmd.moveMode = moveMode;
        cmd.completionDelegate = completionDelegate;
        ExecuteCommand(cmd);
        mainCommand = cmd;
    }

    /// <summary>
    /// Sets a new group home position pattern at the given location.
    /// Used on demand by AI.
    /// </summary>
    internal void SetBaseLocation(Vector3 baseTargetPoint, bool offensive, MoveMode moveMode = MoveMode.Normal, float direction = 0, CommandDelegate completionDelegate = null)
    {
        // Unlike SetBasePath, the home is fixed at the target point straight away.
        GroupAICommand cmd = new GroupAICommand(GroupAICommandType.MoveToDefensePoint);
        cmd.targetPoint = baseTargetPoint;
        cmd.offensive = offensive;
        cmd.moveMode = moveMode;
        cmd.direction = direction;
        cmd.completionDelegate = completionDelegate;
        ExecuteCommand(cmd);
        mainCommand = cmd;
        basePosition = baseTargetPoint;
    }

    /// <summary>
    /// Called when a member is hit. A hit after the memory expired starts the 2-second reaction
    /// delay, and every hit refreshes the 20-second memory and the last source and impact. Close
    /// artillery hits arm spreading, non-Dumb groups unload a hit vehicle's passengers on the next
    /// server update, and targeting is re-enabled.
    /// </summary>
    internal void RegisterDamage(ServerUnit attackerUnit, ServerUnit targetUnit, Vector3 hitPosition, float damageRadius)
    {
        if (damageMemoryTime <= 0)
        {
            damageReactionCountdown = 2;
        }
        damageMemoryTime = 20;
        lastAttackerUnit = attackerUnit;
        lastHitPosition = hitPosition;

        // Spread only against close enough artillery impact
        if (attackerUnit.IsArtillery() && damageRadius > 2.0f)
        {
            artilleryDamageMemoryTime = 5;
        }

        if (type != UnitGroupType.Dumb)
        {
            if (!targetUnit.prototype.IsInfantry() && !targetUnit.IsBuilding() && targetUnit.crewManager.HasPassengers())
            {
                targetUnit.crewManager.unloadPassangersInNextServerUpdate = true;
            }
        }

        EnableTargeting(true);
    }

    /// <summary>
    /// Resets the home to the current centre; becoming a Defender records the present formation.
    /// </summary>
    internal void ChangeType(UnitGroupType groupType)
    {
        this.type = groupType;
        UpdatePositions();
        basePosition = center;
        if (type == UnitGroupType.Defender)
        {
            CalculateRelativePositions();
        }
    }

    /// <summary>
    /// Logs and does nothing without a retreat group; otherwise retreats to that group's
    /// ground-aligned centre.
    /// </summary>
    internal void Retreat()
    {
        if (retreatGroup == null)
        {
            Debug.Log("UnitGroup.Retreat no retreatGroup specified at " + name + " - cannot retreat!");
            return;
        }
        GroupAICommand cmd = new GroupAICommand(GroupAICommandType.Retreat);
        cmd.targetPoint = TerrainManager.AlignToGround(retreatGroup.center);
        ExecuteCommand(cmd);
    }

    /// <summary>
    /// Needs recent artillery damage and an expired cooldown. When the group has an order, no
    /// member may be doing anything but Stop, and no hostile may be visible to this player.
    /// </summary>
    bool ShouldSpread()
    {
        if (spreadingCountdown > 0)
        {
            return false;
        }
        if (artilleryDamageMemoryTime <= 0)
        {
            return false;
        }

        if (currentCommand != null)
        {
            bool busy = false;
            foreach (ServerUnit u in units)
            {
                if (u.currentCommand != null && u.currentCommand.commandType != UnitCommandType.Stop)
                {
                    busy = true;
                    break;
                }
            }
            if (busy)
            {
                return false;
            }
        }

        // No hostile unit is visible
        for (int i = 0, count = hostiles.Count; i < count; ++i)
        {
            if (hostiles[i].unit != null && hostiles[i].unit.IsVisible(GetPlayerID()))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Non-classic skirmish capture orders end in DefensePoint when the flag is missing or dead, or
    /// has capture state 1 or more for the AI's team.
    /// </summary>
    void UpdateCapturing()
    {
        if (currentCommand == null)
        {
            return;
        }
        if (currentCommand.commandType != GroupAICommandType.CaptureFlag && currentCommand.commandType != GroupAICommandType.CaptureFlagWithMove)
        {
            return;
        }
        if (skirmishAI != null && !skirmishAI.IsClassic())
        {
            ServerUnit flagUnit = currentCommand.targetUnit;
            if (flagUnit == null || 
                !flagUnit.IsAlive() ||
                        (flagUnit.state.captureState >= 1 && 
                        flagUnit.team == skirmishAI.Team))
            {
                ExecuteCommand(new GroupAICommand(GroupAICommandType.DefensePoint));
            }
        }
    }

    /// <summary>
    /// Empties the lists without per-unit bookkeeping.
    /// </summary>
    internal void Clear()
    {
        units.Clear();
        joiningUnits.Clear();
        joiningGroups.Clear();
    }

    /// <summary>
    /// By calling this function, the reinforcement unit will be created.
    /// This function is called by the AI in the server.
    /// </summary>
    internal void ServerStartReinforcementGroup()
    {
        if (reinforcement != ReinforcementType.None)
        {
            if (Multiplayer.instance.IsClassicModeMultiplayerGame())
            {
                MonoBehaviourSingleton<GameLogic>.instance.SpawnReinforcement(this);
                // The spawned units are deactivated two server updates later by
                // ServerUpdateReinforcementGroup.
                reinforcementHideDelay = 2;
            }
        }
    }

    /// <summary>
    /// Paused while the game counts down; when the delay reaches zero, every unit in the non-null
    /// reinforcement lists is deactivated.
    /// </summary>
    private void ServerUpdateReinforcementGroup()
    {
        if(MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
        {
            return;
        }

        if (reinforcementHideDelay > 0)
        {
            reinforcementHideDelay--;
            if (reinforcementHideDelay <= 0)
            {
                for (int i = 0; i < 8; ++i)
                {
                    if (reinforcementLists[i] == null)
                    {
                        continue;
                    }
                    else
                    {
                        foreach (ServerUnit unit in reinforcementLists[i])
                        {
                            unit.SetActive(false);
                        }
                    }
                }
            }
        }

    }

    private void OnEnteredCombat()
    {
    }

    /// <summary>
    /// Skirmish only: once the group leaves combat, pending captures of stationary vehicles are
    /// finalised for this player, iterating a copied selection.
    /// </summary>
    private void OnLeftCombat()
    {
        if (skirmishAI == null)
        {
            return;
        }

        var player = GetPlayer();
        var pvcs = player.PendingVehicleCaptures;
        foreach (var pvc in pvcs.Where(pvc => pvc.IsStationary).ToList())
        {
            pvc.Finalize(player.ident);
        }
    }

    private void OnGroupFollowMovementFinished(UnitGroup group)
    {
        isGroupFollowMovementInProgress = false;
    }

    public void OnNormalSupportHelpFinished(UnitGroup supportedGroup)
    {
        var command = new GroupAICommand(GroupAICommandType.AttackMove);
        command.targetPoint = positionBeforeProvidingNormalSupport;
        ExecuteCommand(command);
    }

    private void DebugDraw()
    {
    }

    /// <summary>
    /// The joining count is the active total with joiners minus the total without, with crew
    /// included both times.
    /// </summary>
    public object[] GetSkirmishSummary()
    {
        int activeCount = GetActiveUnitCount(true, false);
        int joiningCount = GetActiveUnitCount(true, true) - activeCount;
        return new object[] { GetPlayerID(), name, activeCount, joiningCount, GetCurrentCommandDescription() };
    }

    /// <summary>
    /// Relies on enum order: Joining and JoiningInGroup both pass the first test, and batch members
    /// then get the second label.
    /// </summary>
    public string GetDebugUnitTooltip(Unit unit)
    {
        string joiningText = string.Empty;
        UnitJoiningState joiningState = GetJoiningState(unit);
        if (joiningState >= UnitJoiningState.Joining)
        {
            joiningText = "_joining";
        }
        if (joiningState == UnitJoiningState.JoiningInGroup)
        {
            joiningText = "ingroup";
        }
        string commandText = currentCommand != null ? currentCommand.commandType.ToString() : "Idle";
        return string.Format("{0}{1} - {2}", name, joiningText, commandText);
    }

    public enum SupportGroupType
    {
        None = 0,
        NormalSupport = 1,
        SkirmishSupport = 2,
    }

    public bool HasIncomingSupport
    {
        get { return incomingSupportUnits.Count > 0; }
    }

    /// <summary>
    /// Only skirmish groups wait.
    /// </summary>
    public bool DoWaitForIncomingSupport
    {
        get { return NeedToWaitWhenIncomingSupport && HasIncomingSupport; }
    }

    public bool NeedToWaitWhenIncomingSupport
    {
        get { return skirmishAI != null; }
    }

    public bool DoesUnitHaveIncomingSkirmishSupport(ServerUnit unit)
    {
        return incomingSupportUnits.Any(su => su.Target == unit);
    }

    /// <summary>
    /// When the group is not already holding a DefensePoint, or is an idle skirmish group, the
    /// current order is saved and replaced by a hold at the centre. This happens before the support
    /// unit is listed, since a listed support unit makes a skirmish group reject commands.
    /// </summary>
    public void AddIncomingSkirmishSupportUnit(SkirmishSupportUnit supportUnit)
    {
        if (NeedToWaitWhenIncomingSupport && currentCommand == null ||
            currentCommand.commandType != GroupAICommandType.DefensePoint)
        {
            commandBeforeWaitingForSupport = currentCommand;
            var command = new GroupAICommand(GroupAICommandType.DefensePoint);
            command.targetPoint = center;
            ExecuteCommand(command);
        }
        incomingSupportUnits.Add(supportUnit);
    }

    /// <summary>
    /// The support unit is removed first so CanAcceptCommands no longer blocks the resumed order;
    /// after the last one leaves, a holding group resumes its saved order. A target vehicle that
    /// still cannot move then has its crew unloaded.
    /// </summary>
    public void RemoveIncomingSkirmishSupportUnit(SkirmishSupportUnit supportUnit)
    {
        incomingSupportUnits.Remove(supportUnit);

        if (NeedToWaitWhenIncomingSupport && incomingSupportUnits.Count == 0 &&
            currentCommand != null && currentCommand.commandType == GroupAICommandType.DefensePoint)
        {
            ExecuteCommand(commandBeforeWaitingForSupport);
            commandBeforeWaitingForSupport = null;
        }

        ServerUnit u = supportUnit.Target;
        if (u != null && !u.CanMove() && !u.isDead && !u.isDestroyed)
        {
            u.CrewManager.UnloadAllUnit();
        }
    }

    bool CanCallSkirmishSupport()
    {
        return SupportType == SupportGroupType.SkirmishSupport &&
            SkirmishSupportGroup != null &&
            (possibleHelpTypes & HelpType.Support) != 0 &&
            GetSkirmishSupportGroupsInRange().Count > 0;
    }

    void CallSkirmishSupportIfNeeded()
    {
        // NOTE: Currently there is only one supply unit and one repair unit per group.
        // So there isn't a very high demand of having a very complicated search algorithm.
        List<ServerUnit> unitsRequireSupport = new List<ServerUnit>();
        // Collects members needing repair, ammo or fuel that have no support already on the way,
        // then asks the best skirmish support group in range, preferring one owned by the same
        // player.
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }

            bool requireSupport =
                Utils.HasAnyFlag(u.GetSupportRequestTypes(), SupportRequestTypes.Repair | SupportRequestTypes.Ammo | SupportRequestTypes.Fuel);

            if (requireSupport && !DoesUnitHaveIncomingSkirmishSupport(u))
            {
                unitsRequireSupport.Add(u);
            }
        }

        if (unitsRequireSupport.Count <= 0)
        {
            return;
        }

        var callForHelpInfo = new CallForHelpInfo(this);
        callForHelpInfo.unitsRequireSupport = unitsRequireSupport;
        var bestSupportGroup = GetBestSupportGroup(callForHelpInfo);
        if (bestSupportGroup == null)
        {
            return;
        }
        
        bestSupportGroup.CallForHelp(callForHelpInfo);
    }

    /// <returns>
    /// Returns the first support group from the skirmishAI.GroupInfoBases at range to call for support prioritizing the own supporters if there are multiple.
    /// -or-
    /// Returns null if there isn't an instance of skirmishAI.
    /// </returns>
    UnitGroup GetBestSupportGroup(CallForHelpInfo callForHelpInfo)
    {
        if (skirmishAI == null)
        {
            return null;
        }

        // OrderByDescending on a bool puts same-player groups first, and LINQ's stable ordering
        // keeps the range list order otherwise.
        return GetSkirmishSupportGroupsInRange()
            .OrderByDescending(g => (g.GetPlayerID() == this.GetPlayerID()))
            .FirstOrDefault();
    }

    /// <summary>
    /// Needs skirmishAI. It keeps skirmish support groups with an available support unit whose
    /// giving radius reaches this centre.
    /// </summary>
    List<UnitGroup> GetSkirmishSupportGroupsInRange()
    {
        return skirmishAI.GroupInfoBases
            .Where(g => g.unitGroup.SupportType == SupportGroupType.SkirmishSupport &&
                   g.unitGroup.SkirmishSupportGroup != null &&
                   g.unitGroup.SkirmishSupportGroup.HasAnyAvailableSupportUnits &&
                   (g.unitGroup.center - this.center).sqrMagnitude <= Utils.Sqr(g.unitGroup.helpGivingRadius))
            .Select(g => g.unitGroup).ToList();
    }

    /// <summary>
    /// A repair or supply vehicle counts as busy when a gunner runs the matching service command
    /// and one of its engineer units has a target.
    /// </summary>
    bool IsAnyUnitCurrentlySupporting()
    {
        foreach (ServerUnit u in this.units)
        {
            if (u.prototype.subtype == Subtype.Repair)
            {
                if (u.gunners.Any(g => g.CurrentCommand.CommandType == UnitCommandType.Repair) &&
                    u.ownedEngineerUnits.Count > 0 && u.ownedEngineerUnits.Any(e => e.currentCommand != null && e.currentCommand.targetUnit != null))
                {
                    return true;
                }
            }
            if (u.prototype.subtype == Subtype.Supply)
            {
                if (u.gunners.Any(g => g.CurrentCommand.CommandType == UnitCommandType.AmmoResupply || g.CurrentCommand.CommandType == UnitCommandType.FuelResupply) &&
                    u.ownedEngineerUnits.Count > 0 && u.ownedEngineerUnits.Any(e => e.currentCommand != null && e.currentCommand.targetUnit != null))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the smaller radius: giving 200 and asking 100 means the centres must be within 100.
    /// </summary>
    public bool CheckSupportRange(UnitGroup otherGroup)
    {
        float range = Mathf.Min(this.helpGivingRadius, otherGroup.helpAskingRadius);
        return (otherGroup.center - this.center).sqrMagnitude < Utils.Sqr(range);
    }

    /// <summary>
    /// Classic support. Missing infantry HP is summed as 1 minus hp per wounded soldier, and
    /// damaged vehicles are counted. Reaching 1 in either asks for a repair helper unless one is
    /// assigned; when neither does, the assigned helper is released. Three soldiers at 0.6 HP lose
    /// 1.2 and trigger a call. Separately, any member out of ammo asks for an ammo supplier.
    /// </summary>
    void CallSupportHelpIfNeeded()
    {
        float totalInfantryHPLoss = 0f;
        float totalVehicleDamage = 0f;

        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u == null)
            {
                continue;
            }

            if (u.GetUnitType() == UnitType.Infantry)
            {
                if (u.state.hp < 1)
                {
                    var infantryHpLoss = 1 - u.state.hp;
                    totalInfantryHPLoss += infantryHpLoss;
                }
            }
            else if (u.state.engineDamaged || u.state.trackDamaged || u.state.gunDamaged)
            {
                totalVehicleDamage++;
            }
        }

        bool needsMaintenance = (totalInfantryHPLoss >= 1 || totalVehicleDamage >= 1);
        
        if(needsMaintenance && currentNormalSupportGroup == null)
        {
            float bestSupportValue = 0;
            UnitGroup bestSupportGroup = null;

            if (enableHelperGroups)
            {
                foreach (UnitGroup helper in helperGroups)
                {
                    CalcSupportValue(helper, ref bestSupportValue, ref bestSupportGroup, true, totalInfantryHPLoss, totalVehicleDamage);
                }
            }

            // Beyond the listed helpers, candidates must share this team and be within mutual
            // support range.
            foreach(UnitGroup candidate in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => !helperGroups.Contains(u) && u.GetPlayer().team == this.GetPlayer().team && u.CheckSupportRange(this)))
            {
                CalcSupportValue(candidate, ref bestSupportValue, ref bestSupportGroup, true, totalInfantryHPLoss, totalVehicleDamage);
            }

            if (bestSupportGroup != null)
            {
                // Returning here skips the ammo check for this pass.
                bestSupportGroup.CallForHelp(this);
                return;
            }
        }
        else if(!needsMaintenance && currentNormalSupportGroup != null)
        {
            this.currentNormalSupportGroup.OnNormalSupportHelpFinished(this);
            this.currentNormalSupportGroup = null;
        }

        // ammo supply - check whether at least one unit needs ammo
        {
            int numberofOutOfAmmo = 0;
            for (int i = 0, count = units.Count; i < count; ++i)
            {
                ServerUnit u = units[i];
                if (u == null)
                {
                    continue;
                }
                if (u.IsOutOfAmmo())
                {
                    ++numberofOutOfAmmo;
                }
            }
            if (numberofOutOfAmmo >= 1)
            {
                float bestSupportValue = 0;
                UnitGroup bestSupportGroup = null;

                if (enableHelperGroups)
                {
                    foreach (UnitGroup helper in helperGroups)
                    {
                        CalcSupportValue(helper, ref bestSupportValue, ref bestSupportGroup, false);
                    }
                }

                // The ammo search considers every group and relies on CalcSupportValue's checks.
                foreach (UnitGroup candidate in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
                {
                    CalcSupportValue(candidate, ref bestSupportValue, ref bestSupportGroup, false);
                }

                if (bestSupportGroup != null)
                {
                    bestSupportGroup.CallForHelp(this);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Scores a normal support group. For repair it is infantry HP loss times its medkits plus
    /// damaged vehicles times its repair units; for ammo it is its ammo suppliers. The score is
    /// divided by distance when positive and must beat the best strictly, so zero never wins.
    /// Example: (1.2 × 2 + 1 × 1) / 50 = 0.068.
    /// </summary>
    void CalcSupportValue(UnitGroup otherGroup, ref float bestSupportValue, ref UnitGroup bestSupportGroup, bool repair, float totalInfantryHPLoss = 0, float totalVehicleDamage = 0)
    {
        if (otherGroup == null)
        {
            return;
        }

        if (otherGroup.SupportType != SupportGroupType.NormalSupport)
        {
            return;
        }

        if (!CheckHelpCandidate(otherGroup, true))
        {
            return;
        }

        float supportValue;
        if (repair)
        {
            supportValue = totalInfantryHPLoss * otherGroup.supportHelpInfo.medkitCount
                + totalVehicleDamage * otherGroup.supportHelpInfo.repairCount;
        }
        else
        {
            supportValue = otherGroup.supportHelpInfo.ammoSupplyCount;
        }

        float distance = (center - otherGroup.center).magnitude;
        if (distance > 0)
        {
            supportValue /= distance;
        }

        if (supportValue > bestSupportValue)
        {
            bestSupportGroup = otherGroup;
            bestSupportValue = supportValue;
        }
    }

    /// <summary>
    /// Every artillery group whose giving radius reaches this centre and that passes
    /// CheckHelpCandidate is called; numberOfCalledHelp is not changed.
    /// </summary>
    void CallArtilleryHelpIfNeeded()
    {
        if (!ShouldCallHelp())
        {
            return;
        }

        foreach (UnitGroup candidate in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (candidate.type != UnitGroupType.Artillery)
            {
                continue;
            }

            if (!CheckHelpCandidate(candidate, true))
            {
                continue;
            }

            if ((candidate.center - center).sqrMagnitude > Utils.Sqr(candidate.helpGivingRadius))
            {
                continue;
            }

            candidate.CallForHelp(this);
        }
    }

    /// <summary>
    /// In combat with hostiles and not retreating or swapping, each ground member or joiner
    /// carrying passengers unloads them. The unloaded soldiers get a slot 4 to 5 from their
    /// carrier's slot with its facing, then take the current order.
    /// </summary>
    void UnloadPassengersIfNeeded()
    {
        if (currentCommand != null)
        {
            if (currentCommand.commandType == GroupAICommandType.Retreat || currentCommand.commandType == GroupAICommandType.SwapPosition)
            {
                return;
            }
        }
        if (hostilePowerInfo.unitCount == 0)
        {
            return;
        }
        if (!isGroupInCombat)
        {
            return;
        }
        List<ServerUnit> unloadingGroup = new List<ServerUnit>();
        foreach (ServerUnit u in units)
        {
            if (u == null || u.IsBuilding() || u.prototype.type == UnitType.Aircraft)
            {
                continue;
            }
            if (u.crewManager.HasPassengers())
            {
                unloadingGroup.Add(u);
            }
        }

        foreach (ServerUnit u in joiningUnits)
        {
            if (u == null || u.IsBuilding() || u.prototype.type == UnitType.Aircraft)
            {
                continue;
            }
            if (u.crewManager.HasPassengers())
            {
                unloadingGroup.Add(u);
            }
        }

        if (unloadingGroup.Count == 0)
        {
            return;
        }
        List<ServerUnit> unLoadedUnits = new List<ServerUnit>();
        foreach (ServerUnit u in unloadingGroup)
        {
            u.crewManager.UnloadPassengers(unLoadedUnits);
            if (unLoadedUnits.Count > 0 && relativeUnitPositions.ContainsKey(u))
            {
                RelativePosition pos = relativeUnitPositions[u];
                foreach (ServerUnit s in unLoadedUnits)
                {
                    if (relativeUnitPositions.ContainsKey(s))
                    {
                        relativeUnitPositions.Remove(s);
                    }
                    RelativePosition rp = new RelativePosition(
                        ServerRandom.PosAround(pos.position, 4,5), pos.direction);
                    relativeUnitPositions.Add(s, rp);
                }
            }
        }
        if (currentCommand != null && unLoadedUnits.Count > 0)
        {
            ExecuteCurrentCommandOnNewUnits(unLoadedUnits);
        }
    }

    private static Profiler.Section profileFindUsefulVehicles = new Profiler.Section("UnitGroup.FindUsefulVehicles",
        Profiler.Frame.Server);

    void FindUsefulVehicles()
    {
        if (skirmishAI == null)
        {
            FindUsefulVehiclesBasic();
        }
        else
        {
            FindUsefulVehiclesSkirmishAI();
        }
    }

    /// <summary>
    /// In combat and not retreating, infantry scan nearby ground vehicles that are usable by the
    /// AI, outside other groups, alive, not repair, supply or civilian, and undamaged with ammo and
    /// fuel. They must also be own or abandoned, have free seats, and lie within defenseRadius of
    /// home. Each vehicle's seats go to infantry ranked by distance × (combat value + 1).
    /// </summary>
    void FindUsefulVehiclesBasic()
    {
        if (!isGroupInCombat)
        {
            return;
        }

        if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Retreat)
        {
            return;
        }

        profileFindUsefulVehicles.Begin();
        List<ServerUnit> availableVehicles = new List<ServerUnit>();
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u.prototype.type != UnitType.Infantry)
            {
                continue;
            }
            if (!IsActiveGroupUnit(u))
            {
                continue;
            }
            for (int j = 0, count2 = u.proximity.proximityUnits.Count; j < count2; ++j)
            {
                ServerUnit v = u.proximity.proximityUnits[j];
                if (v.state.isNonusableByAI)
                {
                    continue;
                }
                if (availableVehicles.Contains(v))
                {
                    continue;
                }
                if (v.unitGroup != null && v.unitGroup != this)
                {
                    continue;
                }
                if (!v.IsGroundVehicle() || !v.IsAlive())
                {
                    continue;
                }
                if (v.prototype.subtype == Subtype.Repair || v.prototype.subtype == Subtype.Supply || v.prototype.subtype == Subtype.CivilCar)
                {
                    continue;
                }
                if (v.IsOutOfAmmo() || v.IsOutOfFuel() || v.state.gunDamaged || v.state.trackDamaged || v.state.engineDamaged)
                {
                    continue;
                }
                if (!v.IsAbandoned() && v.GetUnitAlignment(u.state.player) != Unit.UnitAlignment.Own)
                {
                    continue;
                }
                if (v.crewManager.GetActiveCrewNumber() >= v.prototype.crewNumber)
                {
                    continue;
                }
                if (((Vec2)v.ServerPosition - basePosition).magnitude > this.defenseRadius)
                {
                    continue;
                }
                availableVehicles.Add(v);
            }
        }

        for (int x = 0, count4 = availableVehicles.Count; x < count4; ++x)
        {
            ServerUnit v = availableVehicles[x];
            List<CrewCandidate> crewCandidates = new List<CrewCandidate>();

            for (int i = 0, count = units.Count; i < count; ++i)
            {
                ServerUnit u = units[i];
                if (u.prototype.type != UnitType.Infantry)
                {
                    continue;
                }
                if (!IsActiveGroupUnit(u))
                {
                    continue;
                }
                if (u.currentCommand != null && u.currentCommand.commandType == UnitCommandType.LoadUnit && u.currentCommand.targetUnit != v)
                {
                    continue;
                }

                float distance = Vector3.Distance(u.ServerPosition, v.ServerPosition);
                float combatValue = 0;
                if (unitsWithTarget.ContainsKey(u))
                {
                    combatValue = unitsWithTarget[u].combatValue;
                }
                crewCandidates.Add(new CrewCandidate(u, distance, combatValue, 0));
            }
            crewCandidates.Sort(crewCandidateComparer);
            // At most crewNumber minus active crew orders, e.g. 3 for a four-seat vehicle with one
            // aboard; soldiers already boarding this vehicle keep their order.
            for (int i = 0, loopTo = v.prototype.crewNumber - v.crewManager.GetActiveCrewNumber(); i < loopTo; i++)
            {
                if (i >= crewCandidates.Count)
                {
                    break;
                }
                ServerUnit crew = crewCandidates[i].crewUnit;
                if (!v.crewManager.CanStoreThisUnit(crew, false))
                {
                    continue;
                }
                if (crew.currentCommand != null && crew.currentCommand.commandType == UnitCommandType.LoadUnit && crew.currentCommand.targetUnit == v)
                {
                    continue;
                }
                UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
                cmd.targetUnit = v;
                crew.ExecuteCommand(cmd, true);
            }
        }
        profileFindUsefulVehicles.End();
    }

    /// <summary>
    /// Skirmish variant over members and joiners, with visibility, armed-gunner and pending-capture
    /// checks. Towed or stationary vehicles are skipped when heavy, and must lie within 50 of the
    /// soldier and be towable by a free APC or capturable in combat. Chosen crew leave the group
    /// and are tracked by a VehicleCapture; exceptions are logged.
    /// </summary>
    void FindUsefulVehiclesSkirmishAI()
    {
        try
        {
            if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Retreat)
            {
                return;
            }

            profileFindUsefulVehicles.Begin();

            List<ServerUnit> availableVehicles = new List<ServerUnit>();
            float maxDistance = Utils.Sqr(50);

            var infantryUnits = units.Union(joiningUnits).Where(u => u.prototype.type == UnitType.Infantry && IsActiveGroupUnit(u)).ToList();
            var pendingVehicleCaptures = skirmishAI.PendingTeamVehicleCaptures;

            foreach (ServerUnit u in infantryUnits)
            {
                foreach (ServerUnit v in u.proximity.proximityUnits)
                {
                    if (!v.IsVisible(GetPlayerID()))
                    {
                        continue;
                    }

                    if (v.state.isNonusableByAI)
                    {
                        continue;
                    }
                    if (v.unitGroup != null && v.unitGroup != this)
                    {
                        if (v.unitGroup.HasUnit(v))
                        {
                            continue;
                        }
                        else
                        {
                            Debug.LogWarning(string.Format("Found a unit ({0}) which thinks it has a unit group ({1}), but its unit group thinks otherwise.", v.name, v.unitGroup.name));
                        }
                    }
                    if (!v.IsGroundVehicle() || !v.IsAlive())
                    {
                        continue;
                    }
                    if (v.prototype.subtype == Subtype.Repair || v.prototype.subtype == Subtype.Supply || v.prototype.subtype == Subtype.CivilCar)
                    {
                        continue;
                    }
                    if (availableVehicles.Contains(v))
                    {
                        continue;
                    }
                    if (pendingVehicleCaptures.Any(vc => vc.VehicleToCapture == v))
                    {
                        continue;
                    }
                    if (v.IsOutOfAmmo() || v.IsOutOfFuel() || v.state.gunDamaged || v.state.trackDamaged || v.state.engineDamaged)
                    {
                        continue;
                    }
                    if (!v.IsAbandoned() && v.GetUnitAlignment(u.state.player) != Unit.UnitAlignment.Own)
                    {
                        continue;
                    }
                    if (v.crewManager.GetActiveCrewNumber() >= v.prototype.crewNumber)
                    {
                        continue;
                    }
                    if (!v.HasAttackingGunner())
                    {
                        continue;
                    }
                    bool isStationaryOrAbandoned = ((v.prototype.IsTowed() || v.IsStationaryOrAbandoned()) && !v.IsBuilding());
                    bool isHeavyTowingClass = isStationaryOrAbandoned && v.prototype.towingClass == TowingClass.Heavy;
                    if (isHeavyTowingClass)
                    {
                        continue;
                    }
                    if (isStationaryOrAbandoned)
                    {
                        if (v.prototype.IsTowed() && v.HasMasterUnit() && v.state.masterUnit.GetPlayer() != GetPlayer())
                        {
                            continue;
                        }
                        if ((v.ServerPosition - u.ServerPosition).sqrMagnitude > maxDistance)
                        {
                            continue;
                        }

                        // True when the soldier is within 50 of the group centre.
                        bool isCloseToThisGroupPathStart = ((Vec2)u.ServerPosition - center).sqrMagnitude <= maxDistance;

                        bool canTowStationaryParameter =
                            APCTowing.towingAPCs.Any(ta => ta.CanAPCTow && ServerUnit.CheckTowing(ta.APC, v)) &&
                            !v.CheckIsOnIsland(basePosition, 50f, BlockMap.EBlockFlag.RestrictVehicle);


                        bool captureStationaryParameter = isGroupInCombat && isCloseToThisGroupPathStart;

                        if (!canTowStationaryParameter && !captureStationaryParameter)
                        {
                            continue;
                        }

                        if (!canTowStationaryParameter)
                        {
                            if (((Vec2)v.ServerPosition - basePosition).magnitude > this.defenseRadius)
                            {
                                continue;
                            }
                        }
                    }
                    if (v.GetCrewNumber() >= 2 &&
                        pendingVehicleCaptures.Any(p => p.VehicleToCapture == v))
                    {
                        continue;
                    }
                    availableVehicles.Add(v);
                }
            }

            Player player = GetPlayer();

            foreach (ServerUnit availableUnit in availableVehicles)
            {
                if (player.PendingVehicleCaptures.Any(vc => vc.VehicleToCapture == availableUnit))
                {
                    continue;
                }
                List<CrewCandidate> crewCandidates = new List<CrewCandidate>();

                foreach (ServerUnit infantry in infantryUnits)
                {
                    if (infantry.currentCommand != null && infantry.currentCommand.commandType == UnitCommandType.LoadUnit && infantry.currentCommand.targetUnit != availableUnit)
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(infantry.ServerPosition, availableUnit.ServerPosition);
                    
                    float combatValue = 0;

                    if (infantry.State.isSuffering || infantry.State.isDead || infantry.State.isWalkingDead)
                    {
                        continue;
                    }

                    // Base value by role: 0.2 for rifle, SMG and MG, 1 for mortar, AT rifle and
                    // paratrooper, and 0 otherwise. Snipers and medics are left out.
                    switch(infantry.prototype.subtype)
                    {
                        case Subtype.TankCrew: combatValue += 0; break;
                        case Subtype.Rifle: combatValue += 0.2f; break;
                        case Subtype.SMG: combatValue += 0.2f; break;
                        case Subtype.MG: combatValue += 0.2f; break;
                        case Subtype.Mortar: combatValue += 1; break;
                        case Subtype.ATRifle: combatValue += 1; break;
                        case Subtype.Paratrooper: combatValue += 1; break;
                        case Subtype.Officer: combatValue += 0; break;
                        case Subtype.Sniper: continue;
                        case Subtype.Medic: continue;
                        case Subtype.Panzerschreck:
                            if (infantry.state.resources.GetSpecialAmmoCount() >= 2)
                            {
                                continue;   // Dont waste resources by going individually attacking anything.
                            }
                            else
                            {
                                combatValue += 0;   // Dont waste resources if we're not fully stocked with special ammo.
                                break;
                            }
                        default: combatValue += 0; break;
                    }

                    if (unitsWithTarget.ContainsKey(infantry))
                    {
                        combatValue += unitsWithTarget[infantry].combatValue;
                    }

                    crewCandidates.Add(new CrewCandidate(infantry, distance, combatValue, infantry.state.resources.GetSpecialAmmoCount()));
                }
                // Sorted ascending by a weighted score that grows for nearer soldiers, less
                // special ammo and lower combat value, so the loop below reads from the end.
                crewCandidates.Sort(skirmishCrewCandidateComparer);
        
                // Aims at two crew aboard: none aboard gives 2, one gives 1, and two or more give
                // 0.
                int loadAmount = Mathf.Clamp(2 - availableUnit.crewManager.GetActiveCrewNumber(), 0, 3);

                List<ServerUnit> crewUnits = new List<ServerUnit>();

                for (int candidateIndex = crewCandidates.Count - 1; crewUnits.Count < loadAmount && candidateIndex >= 0; candidateIndex--)
                {
                    ServerUnit crew = crewCandidates[candidateIndex].crewUnit;
                    if (!availableUnit.crewManager.CanStoreThisUnit(crew, false))
                    {
                        continue;
                    }

                    if (crew.currentCommand != null && crew.currentCommand.commandType == UnitCommandType.LoadUnit && crew.currentCommand.targetUnit == availableUnit)
                    {
                        continue;
                    }

                    crewUnits.Add(crew);
                }

                if (crewUnits.Count == 0)
                {
                    continue;
                }

                // Captures are requested on behalf of the player's main group when it has one.
                UnitGroup requestGroup = skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) ?? this;
                VehicleCapture vc = new VehicleCapture(requestGroup, crewUnits, availableUnit);
                if (vc.IsStationary)
                {
                    // A stationary target reached outside combat is planned for towing.
                    vc.IsPlannedToBeTowed = !isGroupInCombat;
                }
                foreach (ServerUnit crew in crewUnits)
                {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
                    cmd.FinalizeDelegate += vc.OnLoadCommandFinalized;
                    cmd.targetUnit = availableUnit;
                    crew.ExecuteCommand(cmd, true);
                    // Crew leave this group once ordered to board.
                    RemoveUnit(crew);
                }
                GetPlayer().PendingVehicleCaptures.Add(vc);
            }

            profileFindUsefulVehicles.End();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("Problem in FindUsefulVehicles for Unit Group {0}. Message: {1}.", name, ex.Message));
        }
    }

    private static Profiler.Section profileFindUsefulBuildings = new Profiler.Section("UnitGroup.FindUsefulBuildings",
        Profiler.Frame.Server);

    /// <summary>
    /// With hostiles present and an order that allows it, infantry scan nearby own, neutral or
    /// abandoned buildings with a building group within defenseRadius of home. Free room is good
    /// positions minus active crew. Each free or targeting soldier boards the nearest building with
    /// room, and with a target only one with positions against it in gunner range. A soldier bound
    /// for a building that no longer qualifies is stopped.
    /// </summary>
    void FindUsefulBuildings()
    {
        if (hostilePowerInfo.unitCount == 0)
        {
            return;
        }

        if (!IsBuildingUsageEnabledByCurrentCommand())
        {
            return;
        }

        profileFindUsefulBuildings.Begin();
        Dictionary<ServerUnit, int> availableBuildings = new Dictionary<ServerUnit, int>();
        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u.prototype.type != UnitType.Infantry)
            {
                continue;
            }
            if (!IsActiveGroupUnit(u))
            {
                continue;
            }
            for (int j = 0, count2 = u.proximity.proximityUnits.Count; j < count2; ++j)
            {
                ServerUnit v = u.proximity.proximityUnits[j];
                if (!v.IsBuilding())
                {
                    continue;
                }
                if (v.state.isNonusableByAI)
                {
                    continue;
                }
                if (availableBuildings.ContainsKey(v))
                {
                    continue;
                }
                if (v.unitGroup != null && v.unitGroup != this)
                {
                    continue;
                }
                if (!v.IsAbandoned() && v.GetUnitAlignment(u.state.player) != Unit.UnitAlignment.Own && v.GetUnitAlignment(u.state.player) != Unit.UnitAlignment.Neutral)
                {
                    continue;
                }
                if (v.ownBuildingGroup == null)
                {
                    continue;
                }
                int positionNum = v.ownBuildingGroup.GetNumOfGoodPositions(null);
                int freeSpace = positionNum - v.crewManager.GetActiveCrewNumber();
                if (freeSpace <= 0)
                {
                    continue;
                }
                if (((Vec2)v.ServerPosition - basePosition).magnitude > this.defenseRadius)
                {
                    continue;
                }
                availableBuildings.Add(v, freeSpace);
            }
        }

        for (int i = 0, count = units.Count; i < count; ++i)
        {
            ServerUnit u = units[i];
            if (u.prototype.type != UnitType.Infantry)
            {
                continue;
            }
            if (!IsActiveGroupUnit(u))
            {
                continue;
            }
            if (u.currentCommand != null && u.currentCommand.commandType == UnitCommandType.LoadUnit && u.currentCommand.targetUnit != null && !u.currentCommand.targetUnit.IsBuilding())
            {
                continue;
            }

            // determine target from TargetInfo
            ServerUnit target = null;
            Gunner bestGunner = null;
            if (unitsWithTarget.ContainsKey(u))
            {
                TargetInfo targetInfo = unitsWithTarget[u];
                target = targetInfo.targetUnit;
                if (!target.IsNeutralTarget())
                {
                    bestGunner = u.GetGunner(unitsWithTarget[u].gunnerIdx);
                }
            }

            if (bestGunner == null && u.currentCommand != null && u.currentCommand.commandType != UnitCommandType.Stop)
            {
                continue;
            }

            float bestDistance = float.MaxValue;
            ServerUnit closestBuilding = null;
            foreach (var entry in availableBuildings)
            {
                if (entry.Value <= 0)
                {
                    continue;
                }
                ServerUnit v = entry.Key;
                if (bestGunner != null)
                {
                    if(!v.ownBuildingGroup.HasFreePositionsAgainstTarget(target, bestGunner.weaponInfo.maxRange))
                    {
                        continue;
                    }
                }

                float dist = (u.ServerPosition - v.ServerPosition).sqrMagnitude;
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    closestBuilding = v;
                }
            }
            if (closestBuilding != null)
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
                cmd.targetUnit = closestBuilding;
                u.ExecuteCommand(cmd, true);
                // Reduces the room so one pass cannot overfill the building.
                availableBuildings[closestBuilding]--;
            }
            else if (u.currentCommand != null && u.currentCommand.commandType == UnitCommandType.LoadUnit && u.currentCommand.targetUnit != null && u.currentCommand.targetUnit.IsBuilding())
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.Stop);
                u.ExecuteCommand(cmd, true);
            }
        }
        profileFindUsefulBuildings.End();
    }

    /// <summary>
    /// Idle, AttackMove, DefensePoint, Attack and MoveToDefensePoint allow garrisoning.
    /// </summary>
    internal bool IsBuildingUsageEnabledByCurrentCommand()
    {
        if (currentCommand == null)
        {
            return true;
        }

        if (currentCommand.commandType == GroupAICommandType.AttackMove
            || currentCommand.commandType == GroupAICommandType.DefensePoint
            || currentCommand.commandType == GroupAICommandType.Attack
            || currentCommand.commandType == GroupAICommandType.MoveToDefensePoint)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Called with a building's group. On MoveToDefensePoint or AttackMove, occupants with no group
    /// assignment and no valid gunner target leave. Holding or idle groups keep everyone, and other
    /// orders empty the building while hostiles are present. Leavers exit toward the top hostile or
    /// the order's target and rejoin this group; the current order then applies to them.
    /// </summary>
    internal void UnloadUnitsFromBuildingIfNeeded(BuildingGroup buildingGroup)
    {
        bool shouldUnloadAfterCompletion = false;
        if (currentCommand != null &&
            (currentCommand.commandType == GroupAICommandType.MoveToDefensePoint || currentCommand.commandType == GroupAICommandType.AttackMove))
        {
            shouldUnloadAfterCompletion = true;
        }
        else if (currentCommand == null || currentCommand.commandType == GroupAICommandType.DefensePoint)
        {
            return;
        }
        else if (hostilePowerInfo.unitCount == 0)
        {
            return;
        }

        List<ServerUnit> unloadingGroup = new List<ServerUnit>();
        for (int i = 0, count = buildingGroup.units.Count; i < count; ++i)
        {
            ServerUnit u = buildingGroup.units[i];

            if (shouldUnloadAfterCompletion)
            {
                if (buildingGroup.unitsWithTarget.ContainsKey(u))
                {
                    continue;
                }

                bool hasValidCommand = false;
                for (int j = 0, countGunner = u.GetGunnerCount(); j < countGunner; j++)
                {
                    var gunner = u.GetGunner(j);
                    if (gunner.CurrentCommand != null && gunner.CurrentCommand.HasValidTarget())
                    {
                        hasValidCommand = true;
                        break;
                    }
                }
                if (hasValidCommand)
                {
                    continue;
                }
            }

            unloadingGroup.Add(u);
        }

        Vector3 highestThreatPosition = Vector3.zero;
        if (buildingGroup.hostiles.Count > 0)
        {
            highestThreatPosition = buildingGroup.hostiles[0].unit.ServerPosition;
        }
        else if (currentCommand != null)
        {
            highestThreatPosition = currentCommand.targetPoint;
        }

        for (int i2 = 0, count2 = unloadingGroup.Count; i2 < count2; ++i2)
        {
            ServerUnit u = unloadingGroup[i2];
            buildingGroup.unit.crewManager.UnloadUnit(u, highestThreatPosition);
            AddUnit(u);
        }

        if (hostilePowerInfo.unitCount == 0)
        {
            for (int i3 = 0, count2 = units.Count; i3 < count2; ++i3)
            {
                ServerUnit u = units[i3];
                if (u.prototype.type != UnitType.Infantry)
                {
                    continue;
                }
                if (!IsActiveGroupUnit(u))
                {
                    continue;
                }
                if (u.currentCommand != null && u.currentCommand.commandType == UnitCommandType.LoadUnit && u.currentCommand.targetUnit != null && u.currentCommand.targetUnit.IsBuilding())
                {
                    unloadingGroup.Add(u);
                }
            }
        }

        ExecuteCurrentCommandOnNewUnits(unloadingGroup);
    }


    static CrewCandidateComparer crewCandidateComparer = new CrewCandidateComparer();
    static SkirmishCrewCandidateComparer skirmishCrewCandidateComparer = new SkirmishCrewCandidateComparer();

    /// <summary>
    /// Takes up to 8 living infantry members out of the group and returns them; removal runs after
    /// the scan so the loop's indices stay valid.
    /// </summary>
    public List<ServerUnit> ExtractDefenderUnits()
    {
        List<ServerUnit> extractedUnits = new List<ServerUnit>();
        for (int i = 0; i < units.Count; i++)
        {
            ServerUnit u = units[i];

            if (!u.IsDeadOrDestroyed && u.IsInfantry())
            {
                extractedUnits.Add(u);
            }

            if (extractedUnits.Count >= 8)
            {
                break;
            }
        }

        foreach (ServerUnit u in extractedUnits)
        {
            RemoveUnit(u);
        }

        return extractedUnits;
    }

    /// <summary>
    /// Both callers fill distanceSqr with the plain distance between soldier and vehicle.
    /// </summary>
    public class CrewCandidate
    {
        public ServerUnit crewUnit;
        public float distanceSqr;
        public float combatValue;
        public int specialAmmoCount;

        public CrewCandidate(ServerUnit crewUnit, float distanceSqr, float combatValue, int specialAmmoCount)
        {
            this.crewUnit = crewUnit;
            this.distanceSqr = distanceSqr;
            this.combatValue = combatValue;
            this.specialAmmoCount = specialAmmoCount;
        }
    }

    /// <summary>
    /// Ascending by distance × (combatValue + 1), so nearby, unengaged soldiers come first: 10 away
    /// with value 0 scores 10, and 6 away with value 1 scores 12.
    /// </summary>
    public class CrewCandidateComparer : IComparer<CrewCandidate>
    {
        static internal int CompareCandidates(CrewCandidate x, CrewCandidate y)
        {
            float distanceValueX = x.distanceSqr * (x.combatValue + 1);
            float distanceValueY = y.distanceSqr * (y.combatValue + 1);
            int result = distanceValueX.CompareTo(distanceValueY);

            return result;
        }

        public int Compare(CrewCandidate x, CrewCandidate y)
        {
            return CompareCandidates(x, y);
        }
    }

    /// <summary>
    /// Sums three terms, each one minus Utils.MapValue over 0..cap: distance with cap 50, special
    /// ammo with cap 5, and combat value with cap 1. Combat value is weighted twice; candidates
    /// sort ascending by the total.
    /// </summary>
    public class SkirmishCrewCandidateComparer : IComparer<CrewCandidate>
    {
        static internal int CompareCandidates(CrewCandidate x, CrewCandidate y)
        {
            float distanceCap = 50; // The capped distance value from initial position to the command position. (0-50m)
            float distanceValueX = 1f - Utils.MapValue(0, distanceCap, x.distanceSqr);
            float distanceValueY = 1f - Utils.MapValue(0, distanceCap, y.distanceSqr);

            float specialAmmoCap = 5; // Max special ammo that the loading process cares about.
            float specialAmmoValueX = 1f - Utils.MapValue(0, specialAmmoCap, x.specialAmmoCount);
            float specialAmmoValueY = 1f - Utils.MapValue(0, specialAmmoCap, y.specialAmmoCount);

            float combatValueCap = 1; // Max combat value which is considered by comparison.
            float combatValueX = 1f - Utils.MapValue(0, combatValueCap, x.combatValue);
            float combatValueY = 1f - Utils.MapValue(0, combatValueCap, y.combatValue);

            float distanceWeight = 1;
            float specialAmmoWeight = 1;
            float combatValueWeight = 2;

            float weightedValueX = distanceValueX * distanceWeight +
                                   specialAmmoValueX * specialAmmoWeight +
                                   combatValueX * combatValueWeight;
            float weightedValueY = distanceValueY * distanceWeight +
                                   specialAmmoValueY * specialAmmoWeight +
                                   combatValueY * combatValueWeight;
            
            int result = weightedValueX.CompareTo(weightedValueY);

            return result;
        }

        public int Compare(CrewCandidate x, CrewCandidate y)
        {
            return CompareCandidates(x, y);
        }
    }

    /// <summary>
    /// Orders helper candidates for TryCallingHelp. Per unit type, a candidate scores 1 when its
    /// power info marks the type invincible, and 1 more if the caller also cannot damage it; the
    /// lower total sorts first. Ties go by defeat time ascending, and within 15% of the larger time
    /// by nearer distance; differences are converted to int.
    /// </summary>
    private class HelperGroupCandidate : System.IComparable<HelperGroupCandidate>
    {
        public UnitGroup group;
        public PowerInfo powerInfo;
        public bool[] callerInvincibleVector;
        public float helpDistance;
        public HelperGroupCandidate(UnitGroup newGroup, PowerInfo newPowerInfo, bool[] newCallerInvincibleVector, float distance)
        {
            group = newGroup;
            powerInfo = newPowerInfo;
            callerInvincibleVector = newCallerInvincibleVector;
            helpDistance = distance;
        }

        public int CompareTo(HelperGroupCandidate otherGroup)
        {
            if (otherGroup == null)
            {
                return 1;
            }
            int compare = 0;
            for (int i = 0; i < unitTypeCount; ++i)
            {
                if (powerInfo.invincibleVector[i])
                {
                    ++compare;
                    if (callerInvincibleVector[i])
                    {
                        ++compare;
                    }
                }
                if (otherGroup.powerInfo.invincibleVector[i])
                {
                    --compare;
                    if (callerInvincibleVector[i])
                    {
                        --compare;
                    }
                }
            }
            if (compare != 0)
            {
                return compare;
            }
            var defeatTimeDiff = powerInfo.defeatTime - otherGroup.powerInfo.defeatTime;
            if (Mathf.Abs(defeatTimeDiff) < 0.15f * Mathf.Max(powerInfo.defeatTime, otherGroup.powerInfo.defeatTime))
            {
                return (int)(helpDistance - otherGroup.helpDistance);
            }
            return (int)defeatTimeDiff;
        }
    }
}
