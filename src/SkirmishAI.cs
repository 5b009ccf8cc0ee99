using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

/// <summary>
/// The computer commander of one team in a skirmish game. It owns the team's AI unit groups,
/// answers the team's help requests, dispatches air support for tracked events and leaves the
/// per-mode strategy (flags in Normal games, zeppelins in Classic ones) to its subclasses.
/// </summary>
public abstract class SkirmishAI
{
	/// <summary>
	/// A flag, supply depot or zeppelin the AI fights over.
	/// </summary>
	public class CapturableInfo
	{
		public ServerUnit unit;

		public CapturableInfo(ServerUnit unit)
		{
			this.unit = unit;
		}

		/// <summary>
		/// Owned only when fully captured by the team; one being captured is not owned yet.
		/// </summary>
		public bool IsOwnedBy(TeamId team)
		{
			return unit != null && unit.state.captureState >= 1 && unit.team == team;
		}

		public bool IsValid
		{
			get { return unit != null && !unit.IsDeadOrDestroyed; }
		}
	}

	/// <summary>
	/// What the AI knows of one of its unit groups.
	/// </summary>
	public class GroupInfoBase
	{
		public UnitGroup unitGroup;
		public PlayerId playerId;
		public CapturableInfo targetCapturable;

		public GroupInfoBase(UnitGroup unitGroup)
		{
			this.unitGroup = unitGroup;
			playerId = unitGroup.GetPlayerID();
		}

		public bool IsAlive
		{
			get { return unitGroup != null && !unitGroup.IsWipedOut && unitGroup.GetActiveUnitCount(true, true) > 0; }
		}

		/// <summary>
		/// Free for a new order from the AI: alive, taking commands and not busy with a help request.
		/// </summary>
		public bool IsIdleForAI
		{
			get { return IsAlive && unitGroup.CanAcceptCommands; }
		}
	}

	/// <summary>
	/// An air strike the AI has called and not yet seen finish.
	/// </summary>
	public class AirstrikeInfo
	{
		public AircraftType Type { get; private set; }
		public Vector3 TargetPosition { get; private set; }
		public string DebugDescription { get; private set; }
		public Player Caller { get; private set; }
		public ServerUnit Aircraft { get; set; }
		private readonly float dispatchTime;

		public AirstrikeInfo(Player caller, AircraftType type, Vector3 targetPosition, string debugDescription)
		{
			Caller = caller;
			Type = type;
			TargetPosition = targetPosition;
			DebugDescription = debugDescription;
			dispatchTime = GameLogic.serverTime;
		}

		public float TimeSinceDispatch
		{
			get { return GameLogic.serverTime - dispatchTime; }
		}
	}

	/// <summary>
	/// Server frames between two strategy passes (20 frames a second).
	/// </summary>
	protected const int strategyInterval = 20;
	/// <summary>
	/// A request position within this distance of a capturable is a request for that capturable.
	/// </summary>
	internal const float teamRequestCapturableRadius = 40f;
	/// <summary>
	/// An air strike not finished after this many seconds is forgotten.
	/// </summary>
	internal const float airstrikeTimeout = 120f;

	private int strategyCountdown;

	public List<GroupInfoBase> GroupInfoBases { get; private set; }
	public List<AirstrikeInfo> pendingAirstrikes = new List<AirstrikeInfo>();
	public List<SkirmishTeamRequest> currentTeamRequests = new List<SkirmishTeamRequest>();

	protected SkirmishAI(TeamId team, List<UnitGroup> unitGroups)
	{
		Team = team;
		GroupInfoBases = new List<GroupInfoBase>();
		AddUnitGroups(unitGroups);
	}

	public TeamId Team { get; private set; }

	public abstract GameType GameType { get; }

	public bool IsClassic()
	{
		return GameType == GameType.Classic;
	}

	/// <summary>
	/// The computer players of the team, in player order.
	/// </summary>
	public List<Player> AIPlayers
	{
		get { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayersOfTeam(Team).Where(p => p.control == Player.ControlType.Computer).ToList(); }
	}

	/// <summary>
	/// The strength set for the team's first computer player; Normal without one.
	/// </summary>
	public Player.AIStrength AIStrength
	{
		get
		{
			Player first = AIPlayers.FirstOrDefault();
			return first == null ? Player.AIStrength.Normal : first.aiStrength;
		}
	}

	/// <summary>
	/// Capturables of the mode, known from ServerStart on.
	/// </summary>
	protected abstract IEnumerable<CapturableInfo> Capturables { get; }

	public List<VehicleCapture> PendingTeamVehicleCaptures
	{
		get { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayersOfTeam(Team).SelectMany(p => p.PendingVehicleCaptures).ToList(); }
	}

	public SkirmishTeamRequest CurrentMinorTeamRequest
	{
		get { return currentTeamRequests.FirstOrDefault(r => r.type == TeamRequestType.Minor); }
	}

	public SkirmishTeamRequest CurrentMajorTeamRequest
	{
		get { return currentTeamRequests.FirstOrDefault(r => r.type == TeamRequestType.Major); }
	}

	/// <summary>
	/// Groups already known are skipped, so a group is never listed twice.
	/// </summary>
	public void AddUnitGroups(List<UnitGroup> unitGroups)
	{
		foreach (UnitGroup unitGroup in unitGroups)
		{
			if (unitGroup == null || GroupInfoBases.Any(g => g.unitGroup == unitGroup))
			{
				continue;
			}
			unitGroup.InitializeForSkirmishAI(this);
			GroupInfoBases.Add(CreateGroupInfo(unitGroup));
		}
	}

	protected abstract GroupInfoBase CreateGroupInfo(UnitGroup unitGroup);

	public abstract UnitGroup TryGetMainGroupOfPlayer(Player player);

	/// <summary>
	/// Hands the team's computer players not yet led by an AI to this one, with the AI behaviour of
	/// their commander, and gives the first orders.
	/// </summary>
	public virtual void ServerStart()
	{
		foreach (Player player in AIPlayers)
		{
			if (player.SkirmishAI == null)
			{
				player.InitMultiplayer(MultiplayerPrototype.instance.generals[player.safeGeneralIndex].skirmishAI, this);
			}
		}
		UpdateStrategy();
		strategyCountdown = strategyInterval;
	}

	public void ServerUpdate()
	{
		for (int i = currentTeamRequests.Count - 1; i >= 0; i--)
		{
			SkirmishTeamRequest request = currentTeamRequests[i];
			request.Update();
			// A request leaves the list once its cooldown after finishing has run out.
			if (request.CurrentState == SkirmishTeamRequest.State.None && request.CooldownNormalized >= 1)
			{
				currentTeamRequests.RemoveAt(i);
			}
		}

		pendingAirstrikes.RemoveAll(a => a.TimeSinceDispatch > airstrikeTimeout || (a.Aircraft != null && a.Aircraft.IsDeadOrDestroyed));

		if (--strategyCountdown > 0)
		{
			return;
		}
		strategyCountdown = strategyInterval;
		UpdateStrategy();
		foreach (Player player in AIPlayers)
		{
			UpdateAirSupport(player);
		}
	}

	/// <summary>
	/// One pass of the mode's strategy, once a second.
	/// </summary>
	protected abstract void UpdateStrategy();

	/// <summary>
	/// Calls an air strike on one of the player's tracked events that it weighs at least at its
	/// event list's threshold, if the player can pay for it and has no strike of that type under way.
	/// </summary>
	protected void UpdateAirSupport(Player player)
	{
		List<AircraftType> aircrafts = player.GetAvailableAircrafts();
		if (aircrafts.Count == 0)
		{
			return;
		}
		SkirmishEvent skirmishEvent = player.GetRandomAircraftEvent(aircrafts);
		if (skirmishEvent == null)
		{
			return;
		}
		// An event the player weighs below its event list's threshold gets no air support.
		TrackedSkirmishEvent trackedEvent = player.TrackedSkirmishEvents.FirstOrDefault(t => t.Event == skirmishEvent);
		if (trackedEvent == null || trackedEvent.CurrentWeight < player.SkirmishAIBehaviour.eventList.airSupportTreshold)
		{
			return;
		}
		AircraftType type = skirmishEvent.HandledByAircraftType;
		Vector3 position = skirmishEvent.Position;
		var airstrike = new AirstrikeInfo(player, type, position, skirmishEvent.EventType.ToString());
		airstrike.Aircraft = player.CallAirStrike(type, position, player.GetDefaultAirstrikeDirection((Vec2)position),
			(executor, command) => pendingAirstrikes.Remove(airstrike));
		if (airstrike.Aircraft != null)
		{
			skirmishEvent.IsBeingHandled = true;
			pendingAirstrikes.Add(airstrike);
		}
	}

	/// <summary>
	/// True when the player has an aircraft of the type, may call it now, and none of the type
	/// called by this player is still under way.
	/// </summary>
	public bool CheckAirSupportAvailability(Player player, AircraftType type)
	{
		return player.IsAircraftAvaliable(type) && player.CanCallAirSupport(type)
			&& !pendingAirstrikes.Any(a => a.Caller == player && a.Type == type);
	}

	/// <summary>
	/// A capturable within teamRequestCapturableRadius of the position asks for defending when the
	/// team owns it and for capturing otherwise; any other place asks for an attack. None when the
	/// team has no group that could answer.
	/// </summary>
	public TeamRequestAction GetTeamRequestDestinationByPosition(Vector3 position, out CapturableInfo capturableInfo)
	{
		capturableInfo = null;
		if (!GroupInfoBases.Any(g => g.IsAlive))
		{
			return TeamRequestAction.None;
		}
		float bestDistance = Utils.Sqr(teamRequestCapturableRadius);
		foreach (CapturableInfo capturable in Capturables.Where(c => c.IsValid))
		{
			float distance = ((Vec2)capturable.unit.ServerPosition - (Vec2)position).sqrMagnitude;
			if (distance <= bestDistance)
			{
				bestDistance = distance;
				capturableInfo = capturable;
			}
		}
		if (capturableInfo == null)
		{
			return TeamRequestAction.AttackAtLocation;
		}
		return capturableInfo.IsOwnedBy(Team) ? TeamRequestAction.DefendLocation : TeamRequestAction.CaptureLocation;
	}

	/// <summary>
	/// A player's request for help at a position. Only one request of each kind runs at a time; a
	/// second one while the first runs or cools down gets null. The nearest computer group able to
	/// handle it answers; without one the request comes back with the reason in its response.
	/// </summary>
	public SkirmishTeamRequest IssueTeamRequest(TeamRequestType requestType, Player requester, Vector3 position)
	{
		TeamRequestType type = (requestType == TeamRequestType.AiMinor) ? TeamRequestType.Minor : (requestType == TeamRequestType.AiMajor) ? TeamRequestType.Major : requestType;
		if (currentTeamRequests.Any(r => r.type == type))
		{
			return null;
		}

		CapturableInfo capturable;
		TeamRequestAction action = GetTeamRequestDestinationByPosition(position, out capturable);
		SkirmishTeamRequest request = capturable != null
			? new SkirmishTeamRequest(type, requester, action, capturable)
			: new SkirmishTeamRequest(type, requester, action, position);
		if (action == TeamRequestAction.None)
		{
			request.response = TeamRequestResponseType.InvalidRequestPosition;
			return request;
		}

		UnitGroup responderGroup = null;
		TeamRequestResponseType refusal = TeamRequestResponseType.NoUnits;
		float bestDistance = float.MaxValue;
		foreach (GroupInfoBase groupInfo in GroupInfoBases.Where(g => g.IsIdleForAI && g.unitGroup.GetPlayer() != null && g.unitGroup.GetPlayer().control == Player.ControlType.Computer))
		{
			TeamRequestResponseType check = request.CanGroupHandleRequest(groupInfo.unitGroup, (Vec2)position, false);
			if (check != TeamRequestResponseType.None)
			{
				// A group of the right kind without the units outranks a group of the wrong kind.
				if (check != TeamRequestResponseType.InvalidGroupType)
				{
					refusal = check;
				}
				continue;
			}
			float distance = (groupInfo.unitGroup.center - (Vec2)position).sqrMagnitude;
			if (distance < bestDistance)
			{
				bestDistance = distance;
				responderGroup = groupInfo.unitGroup;
			}
		}

		if (responderGroup == null)
		{
			request.response = refusal;
			return request;
		}

		request.response = request.ProcessRequest(responderGroup);
		currentTeamRequests.Add(request);
		return request;
	}

	/// <summary>
	/// Cancels the running request of the kind; one already finished is left to cool down.
	/// </summary>
	public void CancelTeamRequest(TeamRequestType requestType)
	{
		TeamRequestType type = (requestType == TeamRequestType.AiMinor) ? TeamRequestType.Minor : (requestType == TeamRequestType.AiMajor) ? TeamRequestType.Major : requestType;
		SkirmishTeamRequest request = currentTeamRequests.FirstOrDefault(r => r.type == type);
		if (request != null && (request.CurrentState == SkirmishTeamRequest.State.PendingNextCommandExecution || request.CurrentState == SkirmishTeamRequest.State.ExecutingCommand))
		{
			request.CancelRequest();
		}
	}

	/// <summary>
	/// A group may help only one of the same player, and not while it answers a team request or
	/// supports; the modes add their own limits.
	/// </summary>
	public virtual bool IsHelpPossible(UnitGroup callerGroup, UnitGroup helperGroup)
	{
		return callerGroup.GetPlayerID() == helperGroup.GetPlayerID()
			&& helperGroup.CanAcceptCommands
			&& helperGroup.type != UnitGroup.UnitGroupType.Support;
	}

	/// <summary>
	/// A capturing group called away leaves its infantry (up to 8) at the capturable to finish the
	/// capture and hold it.
	/// </summary>
	public void LeaveUnitsAtCapturableUnit(UnitGroup unitGroup, ServerUnit capturableUnit)
	{
		List<ServerUnit> leftUnits = unitGroup.ExtractDefenderUnits();
		if (leftUnits.Count > 0)
		{
			TransferUnitsToDefenderGroup(capturableUnit, unitGroup, leftUnits);
		}
	}

	/// <summary>
	/// Moves units into the group that holds the capturable for the source group's player, ordered
	/// to defend it; without a unit list the whole source group is moved.
	/// </summary>
	public void TransferUnitsToDefenderGroup(ServerUnit capturableUnit, UnitGroup sourceGroup, List<ServerUnit> units = null)
	{
		CapturableInfo capturable = Capturables.FirstOrDefault(c => c.unit == capturableUnit);
		if (capturable == null)
		{
			return;
		}
		List<ServerUnit> movedUnits = (units ?? sourceGroup.units.Concat(sourceGroup.joiningUnits).ToList()).Where(u => !u.IsDeadOrDestroyed).ToList();
		if (movedUnits.Count == 0)
		{
			return;
		}
		UnitGroup defenderGroup = GetOrCreateDefenderGroup(capturable, sourceGroup.GetPlayer());
		if (defenderGroup == sourceGroup)
		{
			return;
		}
		// The order comes first: it makes the capturable the group's base, where joining units go.
		GroupInfoBase defenderInfo = GroupInfoBases.First(g => g.unitGroup == defenderGroup);
		defenderInfo.targetCapturable = capturable;
		defenderGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefendFlag) { targetPoint = capturableUnit.ServerPosition, targetUnit = capturableUnit });
		foreach (ServerUnit unit in movedUnits.Where(u => sourceGroup.HasUnit(u)))
		{
			sourceGroup.RemoveUnit(unit);
		}
		defenderGroup.BeginAddUnits();
		foreach (ServerUnit unit in movedUnits)
		{
			defenderGroup.AddUnit(unit, true);
		}
		defenderGroup.EndAddUnits();
	}

	/// <summary>
	/// The player's group already guarding the capturable, else a new one named after the player
	/// and the capturable.
	/// </summary>
	protected UnitGroup GetOrCreateDefenderGroup(CapturableInfo capturable, Player player)
	{
		GroupInfoBase existing = GroupInfoBases.FirstOrDefault(g => g.playerId == player.ident && g.targetCapturable == capturable && IsDefenderGroup(g) && g.IsAlive);
		if (existing != null)
		{
			return existing.unitGroup;
		}
		UnitGroup group = MonoBehaviourSingleton<Mission>.instance.GetOrCreateUnitGroup(player.ident + "_Defender_" + capturable.unit.name, player.ident);
		group.ChangeType(UnitGroup.UnitGroupType.Defender);
		AddUnitGroups(new List<UnitGroup> { group });
		return group;
	}

	protected abstract bool IsDefenderGroup(GroupInfoBase groupInfo);

	/// <summary>
	/// The empty transport goes on with the player's main group.
	/// </summary>
	public void OnTransportAutoUnloadFinished(ServerUnit transport)
	{
		UnitGroup mainGroup = TryGetMainGroupOfPlayer(transport.GetPlayer());
		if (mainGroup != null && transport.IsAlive() && transport.unitGroup != mainGroup)
		{
			mainGroup.AddUnit(transport, true);
		}
	}

	/// <summary>
	/// A towing unit with its gun joins its group at once, without the joining phase.
	/// </summary>
	public void OnTowingUnitArrived(ServerUnit towingUnit)
	{
		UnitGroup group = towingUnit.unitGroup;
		if (group == null || group.units.Contains(towingUnit))
		{
			return;
		}
		group.joiningUnits.Remove(towingUnit);
		group.units.Add(towingUnit);
		group.ExecuteCurrentCommandOnNewUnit(towingUnit);
	}

	/// <summary>
	/// Called for every AI when a capture finishes. Groups of this team aiming at a capturable the
	/// team now owns get a new target on the next pass.
	/// </summary>
	public virtual void OnUnitCaptured(ServerUnit capturedUnit, UnitGroup capturingGroup, Player capturingPlayer, bool wasNeutralBefore)
	{
		if (capturingPlayer == null || capturingPlayer.team != Team)
		{
			return;
		}
		foreach (GroupInfoBase groupInfo in GroupInfoBases.Where(g => !IsDefenderGroup(g) && g.targetCapturable != null && g.targetCapturable.unit == capturedUnit))
		{
			groupInfo.targetCapturable = null;
		}
	}

	/// <summary>
	/// When another team starts to capture one of ours, the nearest free group of ours that is no
	/// defender goes to defend it.
	/// </summary>
	public virtual void OnUnitCaptureStarted(ServerUnit capturedUnit, UnitGroup capturingGroup, Player capturingPlayer, bool wasNeutralBefore)
	{
		if (capturingPlayer == null || capturingPlayer.team == Team || capturedUnit.team != Team)
		{
			return;
		}
		CapturableInfo capturable = Capturables.FirstOrDefault(c => c.unit == capturedUnit);
		GroupInfoBase defender = GroupInfoBases.Where(g => g.IsIdleForAI && !IsDefenderGroup(g) && g.unitGroup.type != UnitGroup.UnitGroupType.Support && g.unitGroup.IsFreeForSkirmishCommand())
			.OrderBy(g => (g.unitGroup.center - (Vec2)capturedUnit.ServerPosition).sqrMagnitude).FirstOrDefault();
		if (capturable == null || defender == null)
		{
			return;
		}
		defender.targetCapturable = capturable;
		defender.unitGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefendFlagWithMove) { targetUnit = capturedUnit, targetPoint = capturedUnit.ServerPosition });
	}

	/// <summary>
	/// Orders the group to capture the capturable, or to defend it when the team already owns it.
	/// </summary>
	protected UnitGroup.GroupAICommand IssueCapturableCommand(GroupInfoBase groupInfo, CapturableInfo capturable, bool withMove)
	{
		UnitGroup.GroupAICommandType type = capturable.IsOwnedBy(Team)
			? (withMove ? UnitGroup.GroupAICommandType.DefendFlagWithMove : UnitGroup.GroupAICommandType.DefendFlag)
			: (withMove ? UnitGroup.GroupAICommandType.CaptureFlagWithMove : UnitGroup.GroupAICommandType.CaptureFlag);
		var command = new UnitGroup.GroupAICommand(type) { targetUnit = capturable.unit, targetPoint = capturable.unit.ServerPosition, offensive = true };
		groupInfo.targetCapturable = capturable;
		groupInfo.unitGroup.ExecuteCommand(command);
		return command;
	}

	/// <summary>
	/// The valid capturable nearest to the group that passes the filter, or null.
	/// </summary>
	protected T GetNearestCapturable<T>(IEnumerable<T> capturables, UnitGroup group, System.Func<T, bool> filter) where T : CapturableInfo
	{
		return capturables.Where(c => c.IsValid && filter(c)).OrderBy(c => ((Vec2)c.unit.ServerPosition - group.center).sqrMagnitude).FirstOrDefault();
	}

	public int GetGroupCount()
	{
		return GroupInfoBases.Count;
	}

	public void GetGroupInfoText(int groupIndex, out string groupName, out string mainOrder, out string additionalOrder, out string unitCounts, out string helpInformation)
	{
		GroupInfoBase groupInfo = GroupInfoBases[groupIndex];
		UnitGroup group = groupInfo.unitGroup;
		groupName = group.name + " (" + GetGroupTypeName(groupInfo) + ")";
		mainOrder = group.GetCurrentCommandName();
		additionalOrder = groupInfo.targetCapturable != null && groupInfo.targetCapturable.unit != null ? groupInfo.targetCapturable.unit.name : "-";
		int active = group.GetActiveUnitCount(true, false);
		unitCounts = string.Format("{0} active, {1} joining", active, group.GetActiveUnitCount(true, true) - active);
		helpInformation = group.GetHelpedGroupName();
	}

	protected abstract string GetGroupTypeName(GroupInfoBase groupInfo);

	/// <summary>
	/// One line per computer player of the team.
	/// </summary>
	public string GetSkirmishInfoText()
	{
		var text = new System.Text.StringBuilder();
		foreach (Player player in AIPlayers)
		{
			text.AppendFormat("{0} ({1}), prestige {2}, groups {3}, capturables {4}/{5}\n", player.playerName, player.ident, player.PrestigeAvailable,
				GroupInfoBases.Count(g => g.playerId == player.ident && g.IsAlive), Capturables.Count(c => c.IsOwnedBy(Team)), Capturables.Count());
		}
		return text.ToString();
	}
}
