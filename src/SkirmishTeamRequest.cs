/*
 * Tracks one player's request for help from an AI unit group, from the choice of a responding
 * group through the command queue it runs to the cooldown afterwards. A constructor records the
 * target. CanGroupHandleRequest and CheckUnitGroupType vet a candidate group, and ProcessRequest
 * binds the responder, queues commands for the requested action and dispatches the first one
 * through ProceedToNextCommand. Update must then be called every server tick: it hands pending
 * commands to the group, polls for capture completion, runs wait timers, cancels when the
 * responders die, advances a stuck group and counts the cooldown. FinalizeRequest frees the
 * requester and the responder group and reports back through the stored delegate. Static helpers
 * choose helper units and post chat feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicMaps;
using Kite;
using Tactics;
using UnityEngine;
using Object = UnityEngine.Object;

public class SkirmishTeamRequest
{
    /// <summary>
    /// Minor or Major; decides which group kinds and unit mixes qualify, and whether a Major
    /// capture hands extracted defender units over.
    /// </summary>
    public TeamRequestType type;
    /// <summary>
    /// Chooses the command queue built in ProcessRequest and the regroup wait in
    /// GetWaitTimeByRequestType.
    /// </summary>
    public TeamRequestAction action;
    public Vector3 targetPosition;
    public SkirmishAI.CapturableInfo targetCapturable;
    /// <summary>
    /// CancelRequest sets Cancelled; the HelperGroupSent value makes Update watch the helper group
    /// and FinalizeRequest return helpers to sourceGroup.
    /// </summary>
    public TeamRequestResponseType response;
    public Player requester;
    public Player responder;

    /// <summary>
    /// Copied from the requester when the request is built; paratroopers join it in
    /// OnParachutersLanded and RejoinHelperGroup empties it.
    /// </summary>
    public UnitGroup requesterHelperGroup;
    public UnitGroup responderGroup;

    /// <summary>
    /// Commands in order; the head is currentCommand while it runs and is removed only when
    /// ProceedToNextCommand moves past it.
    /// </summary>
    private List<GroupAITeamRequestCommand> queuedCommands = new List<GroupAITeamRequestCommand>();
    private GroupAITeamRequestCommand currentCommand;
    /// <summary>
    /// Invoked once in ProcessRequest with the responder group, after commands are queued and
    /// before the first is dispatched.
    /// </summary>
    public Action<UnitGroup> requestRespondStarted;
    /// <summary>
    /// Set from ProcessRequest's optional argument and called at the end of every FinalizeRequest.
    /// </summary>
    private Action<SkirmishTeamRequest> requestFinalized;

    //for auxiliary tasks, currently relevant to airstrikes only
    private GroupAIAirstrike airstrikeCommand;

    /// <summary>
    /// Set by the flag command's completion delegate; while true, Update polls UpdateCaptureCheck
    /// each tick until the flag belongs to the requester's team.
    /// </summary>
    private bool isWaitingForCaptureFinish = false;

    /// <summary>
    /// RejoinHelperGroup and CanSendHelperUnits read this; while it is null RejoinHelperGroup
    /// returns without moving units.
    /// </summary>
    private UnitGroup sourceGroup;


    /// <summary>
    /// With a null requester the constructor returns at once and every field keeps its default, so
    /// later calls that read requester would fail.
    /// </summary>
    public SkirmishTeamRequest(TeamRequestType type, Player requester, TeamRequestAction action, Vector3 position)
    {
        if (requester == null)
            return;

        this.type = type;
        this.requester = requester;
        this.requesterHelperGroup = requester.skirmishHelperGroup;
        this.action = action;
        targetPosition = position;
    }

    /// <summary>
    /// targetPosition keeps the capturable's position at construction; TargetPosition later reads
    /// the live position instead.
    /// </summary>
    public SkirmishTeamRequest(TeamRequestType type, Player requester, TeamRequestAction action,
        SkirmishAI.CapturableInfo targetCapturable)
    {
        if (requester == null)
            return;

        this.type = type;
        this.requester = requester;
        this.requesterHelperGroup = requester.skirmishHelperGroup;
        this.action = action;
        this.targetCapturable = targetCapturable;
        targetPosition = targetCapturable.unit.ServerPosition;
    }

    /// <summary>
    /// None is idle or cooled down, PendingNextCommandExecution is set by ProceedToNextCommand,
    /// ExecutingCommand follows dispatch in Update, and Finished follows an empty queue or a
    /// cancel.
    /// </summary>
    public State CurrentState { get; set; }

    /// <summary>
    /// Seconds counted in Update while the state is Finished.
    /// </summary>
    private float cooldownProgress;

    public ServerUnit TargetCapturableUnit
    {
        get
        {
            return targetCapturable != null ? targetCapturable.unit : null;
        }
    }

    public Vector3 TargetPosition
    {
        get
        {
            if (TargetCapturableUnit != null)
                return TargetCapturableUnit.ServerPosition;

            return this.targetPosition;
        }
    }

    /// <summary>
    /// Ten seconds make a full cooldown: 4 seconds gives 0.4, and 10 or more clamps to 1, which
    /// makes Update set the state back to None.
    /// </summary>
    public float CooldownNormalized
    {
        get { return Mathf.Clamp(cooldownProgress / 10f, 0, 1); }
    }

    //indicator returned to GUI to know if we need to display countdown
    public bool IsWaiting
    {
        get
        {
            // A waitTimeEnd of -1 means no timer; OnCommandCompleted replaces it with the
            // command's duration.
            return currentCommand != null ? currentCommand.waitTimeEnd != -1 : false;
        }
    }

    //indicator if cooldown variable should provide visuals for local player
    public bool IsLocalTeamRequest
    {
        get
        {
            return GameLogic.instance.GetPlayerTeam(GameLogic.instance.localPlayer) == requester.team;
        }
    }

    /// <summary>
    /// The pending command is dispatched first, so checks later in the same tick see it executing;
    /// the cancel checks come before the cooldown so a cancel this tick already counts toward it.
    /// </summary>
    public void Update()
    {
        //should execute an additional command for helper group in some cases
        if (CurrentState == SkirmishTeamRequest.State.PendingNextCommandExecution && responderGroup != null)
        {
            responderGroup.ExecuteCommand(currentCommand, true, true);
            CurrentState = SkirmishTeamRequest.State.ExecutingCommand;
        }

        if (isWaitingForCaptureFinish)
            UpdateCaptureCheck();

        //cancel current order if all units are dead
        if (CurrentState != State.Finished && CurrentState != State.None && CheckInterruption())
            CancelRequest();

        // Here waitTimeEnd is a length measured against the command's own elapsedWaitTime: a
        // duration of 20 sets waitTimeEnd to 20, and the queue advances on the first tick the
        // elapsed time passes 20.
        if (IsWaiting)
        {
            //still waiting for some time, continue
            currentCommand.elapsedWaitTime += GameLogic.serverFrameTime;
            if (currentCommand.elapsedWaitTime > currentCommand.waitTimeEnd)
            {
                ProceedToNextCommand();
            }
        }
        else if(airstrikeCommand != null && airstrikeCommand.regroupTimerInProgress && airstrikeCommand.waitTimeEnd <= GameLogic.serverTime)
        {
            airstrikeCommand.regroupTimerInProgress = false;
            airstrikeCommand.waitTimeEnd = -1;
            RejoinHelperGroup();
            FinalizeRequest();
        }

        // A sent helper group with no active units left ends the request.
        if (response == TeamRequestResponseType.HelperGroupSent && requesterHelperGroup.GetActiveUnitCount(true, true) == 0)
        {
            CancelRequest();
        }

		// Stricter than CheckInterruption: living units that are all suffering also cancel the
		// request.
		if (CurrentState != State.Finished && CurrentState != State.None && !responderGroup.units.Any(u => !u.IsDeadOrDestroyed && !u.state.isSuffering))
		{
			CancelRequest();
		}	

        if (CurrentState == State.Finished)
        {
            //request is complete, cooldown can be started now
            cooldownProgress += GameLogic.serverFrameTime;
            if (CooldownNormalized >= 1)
                CurrentState = State.None;
        }

        // Runs last on every tick, after any dispatch or cancel above.
        CheckStandingInPlace();
    }

    /// <summary>
    /// Completes a capture only when the group is out of combat and the flag is fully captured
    /// (captureState 1) by the requester's team; otherwise it tries again next tick.
    /// </summary>
    private void UpdateCaptureCheck()
    {
        if (responderGroup.isGroupInCombat)
            return;

        //check if the capturable is ours - it may happen that the capture is interrupted by hostiles, causing flag to be flipped
        if (TargetCapturableUnit.state.captureState != 1 || TargetCapturableUnit.team != requester.team)
            return;

        // A Major request passes the group's extracted defender units; a Minor one uses the
        // overload without them.
        if (type == TeamRequestType.Major)
			responderGroup.skirmishAI.TransferUnitsToDefenderGroup(TargetCapturableUnit, responderGroup, responderGroup.ExtractDefenderUnits());
		else
			responderGroup.skirmishAI.TransferUnitsToDefenderGroup(TargetCapturableUnit, responderGroup);

		// OnCommandCompleted starts the wait or advances the queue; clearing the flag afterwards
		// stops a second transfer on the next tick.
		OnCommandCompleted(responderGroup);
        isWaitingForCaptureFinish = false;
    }

    private float standingInPlaceTimer;
    private Kite.Vec2 lastGroupCenter;
    private const float minStandingInPlaceDuration = 5f;

    /// <summary>
    /// Stuck detection that compares the group centre on x and z between ticks. The limit is the
    /// larger of the command duration and 5 seconds: a duration of 3 advances after 5 seconds
    /// still, a duration of 12 after 12.
    /// </summary>
    private void CheckStandingInPlace()
    {
        if (responderGroup == null || currentCommand == null)
            return;

        //obtain centers, measure if centers change in time
        if (currentCommand.commandType == UnitGroup.GroupAICommandType.CaptureFlag ||
            currentCommand.commandType == UnitGroup.GroupAICommandType.CaptureFlagWithMove)
            return;

        if (!responderGroup.isGroupInCombat && Mathf.Approximately(responderGroup.center.x, lastGroupCenter.x) && Mathf.Approximately(responderGroup.center.z, lastGroupCenter.z))
        {
            standingInPlaceTimer += GameLogic.serverFrameTime;
            if (standingInPlaceTimer > Mathf.Max(currentCommand.duration, minStandingInPlaceDuration))
            {
                ProceedToNextCommand();
                standingInPlaceTimer = 0f;
            }
        }
        else
        {
            standingInPlaceTimer = 0f;
        }
        // Stored every tick, so each tick is compared with the one before it and any movement
        // resets the timer.
        lastGroupCenter = responderGroup.center;
    }

    private bool CheckInterruption()
    {
        bool result = !responderGroup.units.Any(u => !u.IsDeadOrDestroyed);
        return result;
    }

    /// <summary>
    /// Advances only when the current command is a Move and the group is not in combat.
    /// </summary>
    private void UpdateTransferToAttackMove()
    {
        if (responderGroup == null || currentCommand == null)
            return;

        //previous command was moving, wait for move command to end
        if (currentCommand.commandType != UnitGroup.GroupAICommandType.Move)
            return;

        //awaiting move order to complete
        if (responderGroup.isGroupInCombat)
            return;

        ProceedToNextCommand();
    }

    /// <summary>
    /// Maps the response, and for UnitGroupSent also the action, to a localization key and posts it
    /// as an AI chat message from the requester to the given team. For Cancelled and any other
    /// response not listed, loc stays empty and the method returns before posting.
    /// </summary>
    public static void ProvideTeamResponseFeedback(SkirmishTeamRequest request, TeamId team)
    {
        //team refused request or cancelled the order
        if (request == null || !request.IsLocalTeamRequest)
            return;

        string textResponse = string.Empty;
        string loc = string.Empty;

        switch (request.response)
        {
            case TeamRequestResponseType.UnitGroupSent:
                switch (request.action)
                {
                    case TeamRequestAction.DefendLocation:
                        loc = "CoopAI_DefendFeedback";
                        break;
                    case TeamRequestAction.CaptureLocation:
                        loc = "CoopAI_CaptureFeedback";
                        break;
                    case TeamRequestAction.AttackAtLocation:
                        loc = "CoopAI_AttackFeedback";
                        break;
                }
                break;

            case TeamRequestResponseType.InvalidGroupType:
            case TeamRequestResponseType.NoUnits:
                loc = "CoopAI_RefuseFeedback";
                break;

            case TeamRequestResponseType.InvalidRequestPosition:
                loc = "CoopAI_InvalidRequestPosition";
                break;

            default:
                break;
        }

        textResponse = Localization.instance.GetLocalizedText(loc);

        if (string.IsNullOrEmpty(loc))
            return;

        //push message on chat buffer
        Multiplayer.ChatMsgData chatFeedback = new Multiplayer.ChatMsgData
        {
            sender = request.requester.ident,
            text = textResponse,
            type = ChatType.AI,
            team = team,
            target = PlayerId.Invalid
        };

        Multiplayer.instance.chatBuffer.Add(chatFeedback);
    }

    //standard response to helper request
    public TeamRequestResponseType ProcessRequest(UnitGroup responderGroup, Action<SkirmishTeamRequest> completedDelegate = null)
    {
        bool success = false;

        responder = responderGroup.GetPlayer();

        this.responderGroup = responderGroup;
        this.requestFinalized = completedDelegate;
        this.responderGroup.IsRespondingToTeamRequest = true;

        //prepare commands
        switch (action)
        {
            case TeamRequestAction.AttackAtLocation:
                InitializeAttackLocationRequest(targetPosition);
                break;
            case TeamRequestAction.CaptureLocation:
            case TeamRequestAction.DefendLocation:
                InitializeFlagRequest(TargetCapturableUnit, action);
                break;
        }

        if (requestRespondStarted != null)
            requestRespondStarted(responderGroup);
        
        // With currentCommand still null this takes the queue head; an empty queue, as when no
        // flag command was produced, sets Finished and runs FinalizeRequest at once.
        ProceedToNextCommand();
        success = CurrentState != State.Finished;

        //assign after success evaluation - player can only make one request at time
        if (success)
            requester.currentTeamRequest = this;

        return TeamRequestResponseType.UnitGroupSent;
    }

    /// <summary>
    /// Finished here starts the cooldown on the next Update; FinalizeRequest has already freed both
    /// players' state.
    /// </summary>
    public void CancelRequest()
	{
		response = TeamRequestResponseType.Cancelled;
		ProvideTeamResponseFeedback(this, requester.team);
		FinalizeRequest();
		CurrentState = State.Finished;
	}

    //takes next command if exists, dispatches it to group executor
    private void ProceedToNextCommand()
    {
        if (currentCommand != null)
            queuedCommands.Remove(currentCommand);

        currentCommand = null;
        if (queuedCommands.Count > 0)
            currentCommand = queuedCommands.First();

        CurrentState = currentCommand != null ? State.PendingNextCommandExecution : State.Finished;

        if (CurrentState == State.Finished)
            FinalizeRequest();
    }

    /// <summary>
    /// Clearing currentTeamRequest lets the requester make a new request, and the responder group
    /// is released back to its AI.
    /// </summary>
    private void FinalizeRequest()
    {
        requester.currentTeamRequest = null;
        responderGroup.IsRespondingToTeamRequest = false;
        if (response == TeamRequestResponseType.HelperGroupSent)
            RejoinHelperGroup();

        if (requestFinalized != null)
            requestFinalized(this);
    }

	/// <summary>
	/// Returns None when the group can take the request. Checks run in order: group kind
	/// (InvalidGroupType), unit mix (NoUnits), then the infantry-only limit
	/// (InvalidRequestPosition).
	/// </summary>
	public TeamRequestResponseType CanGroupHandleRequest(UnitGroup group, Vec2 targetPosition, bool isInfantryOnly)
	{
		if (!CheckUnitGroupType(group))
			return TeamRequestResponseType.InvalidGroupType;

		bool suitableGroup = false;
		// Starts true unless isInfantryOnly; in that case only a group with no non-infantry units
		// passes.
		bool distanceValid = !isInfantryOnly;

		switch (type)
		{
			case TeamRequestType.Minor:
				// Minor counts only live, non-suffering infantry against
				// requiredMinorHelpInfantryCount; any light tank or recon car also qualifies.
				bool enoughInfantryForMinor = group.units.Count(u => u.IsInfantry() && !u.IsDeadOrDestroyed && !u.state.isSuffering) >= MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount;
				bool hasLightTank = group.units.Any(u => u.Prototype.subtype == Subtype.LightTank || u.Prototype.subtype == Subtype.ReconCar);

				suitableGroup = enoughInfantryForMinor || hasLightTank;

                Debug.Log(string.Format("[SkirmishAI] Minor calc: infantry count {0}, has light tank {1}, infantryOnly {2}, has enough infantry {3}, suitable {4}.", 
                    group.units.Count(u => u.IsInfantry() && !u.IsDeadOrDestroyed && !u.state.isSuffering), 
                    group.units.Any(u=> u.Prototype.subtype == Subtype.LightTank || u.Prototype.subtype == Subtype.ReconCar),
                    isInfantryOnly,
                    enoughInfantryForMinor, 
                    suitableGroup));

                if (suitableGroup)
				{
					if (isInfantryOnly)
						distanceValid = !group.units.Any(u => !u.IsInfantry());
				}
				break;
			case TeamRequestType.Major:
				// Major needs at least one medium or heavy tank, self-propelled anti-tank or
				// self-propelled artillery unit.
				suitableGroup = group.units.Any(u => u.Prototype.subtype == Subtype.MediumTank || u.Prototype.subtype == Subtype.HeavyTank || u.Prototype.subtype == Subtype.SPAntiTank || u.Prototype.subtype == Subtype.SPArtillery);

				if (suitableGroup)
				{
					if (isInfantryOnly)
						distanceValid = !group.units.Any(u => !u.IsInfantry());
				}
				break;
		}

		if (!suitableGroup)
			return TeamRequestResponseType.NoUnits;
		if (!distanceValid)
			return TeamRequestResponseType.InvalidRequestPosition;

		return TeamRequestResponseType.None;
	}

    /// <summary>
    /// In Classic games the group's ClassicSkirmishAI info decides (Minor needs a Capturer, Major a
    /// Main group); otherwise the group's own type does (Scout or Freelancer). Any other request
    /// type gives false.
    /// </summary>
    public bool CheckUnitGroupType(UnitGroup group)
    {
        if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
        {
            ClassicSkirmishAI skirmishAI = group.skirmishAI as ClassicSkirmishAI;
            ClassicSkirmishAI.GroupInfo groupInfo = (ClassicSkirmishAI.GroupInfo)skirmishAI.GroupInfoBases.Find(g => g.unitGroup == group);
            switch (type)
            {
                case TeamRequestType.Minor:
                    return groupInfo.groupType == ClassicSkirmishAI.SkirmishGroupType.Capturer;
                case TeamRequestType.Major:
                    return groupInfo.groupType == ClassicSkirmishAI.SkirmishGroupType.Main;
            }
        }
        else
        {
			switch (type)
            {
                case TeamRequestType.Minor:
                    return group.type == UnitGroup.UnitGroupType.Scout;
                case TeamRequestType.Major:
					return group.type == UnitGroup.UnitGroupType.Freelancer;
            }
        }

        return false;
    }

    /// <summary>
    /// One AttackMove lasting attackWaitTime; its completion starts that wait, after which Update
    /// empties the queue and the request finishes.
    /// </summary>
    private void InitializeAttackLocationRequest(Vector3 position)
    {
        GroupAITeamRequestCommand attackMoveCommand = new GroupAITeamRequestCommand(UnitGroup.GroupAICommandType.AttackMove)
        {
            targetPoint = position,
            duration = MultiplayerPrototype.instance.helpRequest.attackWaitTime
        };
        attackMoveCommand.completionDelegate += OnCommandCompleted;

        queuedCommands.Add(attackMoveCommand);
    }

    /// <summary>
    /// commandType is used only in the Classic branch. In each branch, other groups aimed at the
    /// same capturable (non-Defender groups for the normal AI, Guard groups for Classic) lose that
    /// target so only the responder goes for it.
    /// </summary>
    private void InitializeFlagRequest(ServerUnit capturable, TeamRequestAction requestType)
    {
        UnitGroup.GroupAICommandType commandType = requestType == TeamRequestAction.CaptureLocation ? UnitGroup.GroupAICommandType.CaptureFlagWithMove : UnitGroup.GroupAICommandType.DefensePoint;

        var groupInfoBase = responderGroup.skirmishAI.GroupInfoBases.Find(g => g.unitGroup == responderGroup);
		UnitGroup.GroupAICommand cmd = null;

		if (groupInfoBase is NormalSkirmishAI.GroupInfo)
        {
            NormalSkirmishAI normalSkirmish = responderGroup.skirmishAI as NormalSkirmishAI;
            NormalSkirmishAI.FlagInfo flagInfo = normalSkirmish.flags.Find(f => f.unit == capturable);
            if (flagInfo != null)
                cmd = ((NormalSkirmishAI.GroupInfo)groupInfoBase).IssueFlagCommand(flagInfo, true);

            responderGroup.skirmishAI.GroupInfoBases.Where(
                g => g.unitGroup.type != UnitGroup.UnitGroupType.Defender &&
                g.targetCapturable != null && g.targetCapturable.unit == capturable).ToList().ForEach(
                g => g.targetCapturable = null);
        }
        else if (groupInfoBase is ClassicSkirmishAI.GroupInfo)
        {
            ClassicSkirmishAI classicSkirmish = responderGroup.skirmishAI as ClassicSkirmishAI;
            ClassicSkirmishAI.ZeppelinInfo zepInfo = classicSkirmish.zeppelins.Find(z => z.unit == TargetCapturableUnit);
            var info = (ClassicSkirmishAI.GroupInfo)groupInfoBase;
            cmd = classicSkirmish.ExecuteGroupCommand(info, commandType, zepInfo);
            classicSkirmish.GroupInfoBases.Where(
                g => (g as ClassicSkirmishAI.GroupInfo).groupType == ClassicSkirmishAI.SkirmishGroupType.Guard
                && g.targetCapturable != null && g.targetCapturable.unit == capturable).ToList().ForEach(
                g => g.targetCapturable = null);
        }

        if (cmd != null)
        {
            // Added before wrapping, so the copy made by the wrapper's constructor carries this
            // delegate too.
            cmd.completionDelegate += unitGroup =>
            {
                isWaitingForCaptureFinish = true;
            };
            queuedCommands.Add(new SkirmishTeamRequest.GroupAITeamRequestCommand(cmd));
        }
    }

    /// <summary>
    /// waitTimeEnd is set directly, so IsWaiting is true as soon as this Move becomes current;
    /// completing it also advances the queue.
    /// </summary>
    private GroupAITeamRequestCommand GetMoveOutOfEngagementCommand(Vector3 position)
    {
        GroupAITeamRequestCommand cmd = new GroupAITeamRequestCommand(UnitGroup.GroupAICommandType.Move)
        {
            targetPoint = position,
            waitTimeEnd = MultiplayerPrototype.instance.helpRequest.moveOutOfEngagementTime
        };
        cmd.completionDelegate += unitGroup => ProceedToNextCommand();

        return cmd;
    }

    //state resolvers
    private float GetWaitTimeByRequestType()
    {
        float waitTime = 0f;

        switch (action)
        {
            case TeamRequestAction.DefendLocation:
            case TeamRequestAction.CaptureLocation:
                waitTime = MultiplayerPrototype.instance.helpRequest.defendWaitTime;
                break;
            case TeamRequestAction.AttackAtLocation:
                waitTime = MultiplayerPrototype.instance.helpRequest.attackWaitTime;
                break;
        }

        return waitTime;
    }

    //helper unit allocation & management logic
    private bool CanSendHelperUnits(bool infantryOnly)
    {
        return GetHelperUnits(sourceGroup, infantryOnly) != null;
    }

    public static bool CanSendParatroopers(Player player)
    {
        return player.IsAircraftAvaliable(AircraftType.ParatrooperPlane) &&
            player.CanCallAirSupport(AircraftType.ParatrooperPlane, true);
    }

    /// <summary>
    /// Picks helpers from a group: with requiredMinorHelpInfantryCount 4, infantryOnly asks for
    /// (int)(4 * 1.5) = 6 infantry, otherwise 4 infantry plus one medium tank. Tank crews are never
    /// picked. Returns null if there is no medium tank, too few infantry, or too few units would
    /// stay behind.
    /// </summary>
    public static List<ServerUnit> GetHelperUnits(UnitGroup sourceGroup, bool infantryOnly)
    {
        // Raise the required minimum infantry count by half if we're not including a tank
        int minInfantryCount = infantryOnly ? (int)(MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount * 1.5f) : MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount;

        List<ServerUnit> helperUnits = new List<ServerUnit>();
        ServerUnit tank;
        if (!infantryOnly)
        {
            tank = sourceGroup.units.Find(u => u.prototype.subtype == Subtype.MediumTank);
            if (tank == null)
                return null;
            helperUnits.Add(tank);
        }

        List<ServerUnit> infantry = sourceGroup.units.Where(u => u.IsInfantry() && u.prototype.subtype != Subtype.TankCrew).ToList();
        if (infantry.Count < minInfantryCount)
            return null;

        // Random picks without replacement; a null pick repeats the same slot.
        for (int i = 0; i < minInfantryCount; i++)
        {
            ServerUnit randomInfantry = Utils.RandomElement(infantry);
            if (randomInfantry != null)
            {
                helperUnits.Add(randomInfantry);
                infantry.Remove(randomInfantry);
            }
            else
            {
                i--;
            }
        }

        //last pass to check if group has enough units for request - if the flag is too far away from home, group shouldn't proceed
        if (sourceGroup.GetActiveUnitCount(true, false) - UnitGroup.GetUnitCount(helperUnits) < sourceGroup.GetActiveUnitCount(true, false) * MultiplayerPrototype.instance.helpRequest.mainGroupRemainingUnitRatio)
            return null;

        return helperUnits;
    }
    //send helping units back to source group, where appropriate
    private void RejoinHelperGroup()
    {
        if (sourceGroup == null)
            return;

        //move helping units back to main group
        List<ServerUnit> helperUnits = new List<ServerUnit>();
        for (int i = requesterHelperGroup.units.Count - 1; i > -1; i--)
        {
            ServerUnit u = requesterHelperGroup.units[i];
            helperUnits.Add(u);
            requesterHelperGroup.RemoveUnit(u);
        }
        sourceGroup.BeginAddUnits();
        foreach (var helperUnit in helperUnits)
        {
            if (helperUnit == null || helperUnit.IsDeadOrDestroyed)
                continue;
            sourceGroup.AddUnit(helperUnit, true);
        }
        sourceGroup.EndAddUnits();

        sourceGroup.ExecuteCurrentCommandOnNewUnits(helperUnits);
    }

    /// <summary>
    /// Moves the units picked by GetHelperUnits from the source group into the helper group; false
    /// when none qualify, and nothing is moved in that case.
    /// </summary>
    private bool DetachHelperGroup(UnitGroup sourceGroup, UnitGroup targetHelperGroup, bool infantryOnly)
    {
        List<ServerUnit> helperUnits = GetHelperUnits(sourceGroup, infantryOnly);

        if (helperUnits == null)
            return false;

        foreach(var u in helperUnits)
            sourceGroup.RemoveUnit(u);

        targetHelperGroup.BeginAddUnits();
        foreach (var u in helperUnits)
            targetHelperGroup.AddUnit(u, true);
        targetHelperGroup.EndAddUnits();

        return true;
    }

    /// <summary>
    /// A command with a non-zero duration starts its wait here, and Update advances the queue once
    /// the wait ends. With an airstrike pending, an absolute regroup time is set instead; otherwise
    /// the queue advances at once unless a wait is already running.
    /// </summary>
    public void OnCommandCompleted(UnitGroup unitGroup)
    {
        //mark timer
        if (currentCommand != null && currentCommand.duration != 0)
            currentCommand.waitTimeEnd = currentCommand.duration;

        if (airstrikeCommand != null)
        {
            airstrikeCommand.waitTimeEnd = (float)(GameLogic.serverTime + GetWaitTimeByRequestType());
            airstrikeCommand.regroupTimerInProgress = true;
        }
        else if (!IsWaiting)
        {
            //next command in order
            ProceedToNextCommand();
        }
    }

    //post-drop airstrikes logic
    public void OnParachutersLanded(ServerUnit arrivingUnit, UnitCommand command)
    {
        if (!arrivingUnit.prototype.IsInfantry() || !airstrikeCommand.arrivingParachuters.Contains(arrivingUnit))
            return;

        //if unit group is empty, create DefensePoint order to escort qreinforcements to the rendezvous position
        if (requesterHelperGroup.units.Count == 0)
        {
            UnitGroup.GroupAICommand helpOrder = new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint)
            {
                targetPoint = airstrikeCommand.airstrikePosition
            };
            requesterHelperGroup.ExecuteCommand(helpOrder, true, false);
        }

        requesterHelperGroup.AddUnit(arrivingUnit, false);
        requesterHelperGroup.ExecuteCurrentCommandOnNewUnit(arrivingUnit);
    }

    //may contain auxiliary information for particular AI request
    private class GroupAITeamRequestCommand : UnitGroup.GroupAICommand
    {
        public float duration;
        public float elapsedWaitTime;
        public float waitTimeEnd = -1;
        public GroupAITeamRequestCommand(UnitGroup.GroupAICommandType commandType) : base(commandType) {}

        /// <summary>
        /// Copies the listed fields, including the completion delegate reference, so handlers
        /// attached before wrapping still fire.
        /// </summary>
        public GroupAITeamRequestCommand(UnitGroup.GroupAICommand groupAICommand)
        {
            this.commandType = groupAICommand.commandType;
            this.targetPoint = groupAICommand.targetPoint;
            this.targetUnit = groupAICommand.targetUnit;
            this.targetUnitGroup = groupAICommand.targetUnitGroup;
            this.direction = groupAICommand.direction;
            this.targetPathName = groupAICommand.targetPathName;
            this.completionDelegate = groupAICommand.completionDelegate;

            this.offensive = groupAICommand.offensive;
            this.moveMode = groupAICommand.moveMode;
        }

        public GroupAITeamRequestCommand(UnitGroup.GroupAICommandType commandType, float duration) : this(commandType)
        {
            this.duration = duration;
        }
    }

    /// <summary>
    /// airstrikeType defaults to COUNT until set; waitTimeEnd is an absolute server time once
    /// regroupTimerInProgress is set.
    /// </summary>
    private class GroupAIAirstrike
	{
		public AircraftType airstrikeType = AircraftType.COUNT;
		public Vector3 airstrikePosition;
		public List<ServerUnit> arrivingParachuters = new List<ServerUnit>();

		public float waitTimeEnd = -1;
		public bool regroupTimerInProgress;

		public GroupAIAirstrike(AircraftType airstrikeType, Vector3 airstrikePosition)
		{
			this.airstrikeType = airstrikeType;
			this.airstrikePosition = airstrikePosition;
		}
	}

    public enum State
    {
        None,
        ExecutingCommand,
        PendingNextCommandExecution,
        Finished
    }
}
