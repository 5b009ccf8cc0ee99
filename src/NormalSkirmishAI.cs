using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

/// <summary>
/// The skirmish AI of Normal (domination) games: scouts take the flags nobody holds, the main
/// (freelancer) group attacks the enemy's flags, defenders hold ours, and every computer player
/// spends its prestige on the units its current purchase tier prefers.
/// </summary>
public class NormalSkirmishAI : SkirmishAI
{
	public class FlagInfo : CapturableInfo
	{
		public FlagInfo(ServerUnit unit) : base(unit)
		{
		}

		/// <summary>
		/// A flag proper, as opposed to a supply depot.
		/// </summary>
		public bool IsRealFlag
		{
			get { return unit.prototype.subtype == Subtype.Captureable; }
		}
	}

	public class GroupInfo : GroupInfoBase
	{
		private readonly NormalSkirmishAI skirmishAI;

		public GroupInfo(UnitGroup unitGroup, NormalSkirmishAI skirmishAI) : base(unitGroup)
		{
			this.skirmishAI = skirmishAI;
		}

		/// <summary>
		/// Within this distance of its flag a defender holds it where it stands.
		/// </summary>
		internal const float holdRadius = 30f;

		public bool IsAtFlag(FlagInfo flag)
		{
			return ((Vec2)flag.unit.ServerPosition - unitGroup.center).sqrMagnitude <= Utils.Sqr(holdRadius);
		}

		/// <summary>
		/// Defenders at an own flag hold it where they stand; other groups capture a flag the team
		/// does not own and defend (moving there first) one it owns.
		/// </summary>
		public UnitGroup.GroupAICommand IssueFlagCommand(FlagInfo flag, bool withMove)
		{
			if (unitGroup.type == UnitGroup.UnitGroupType.Defender && flag.IsOwnedBy(skirmishAI.Team) && IsAtFlag(flag))
			{
				targetCapturable = flag;
				var command = new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint) { targetUnit = flag.unit, targetPoint = flag.unit.ServerPosition };
				unitGroup.ExecuteCommand(command);
				return command;
			}
			return skirmishAI.IssueCapturableCommand(this, flag, withMove);
		}
	}

	/// <summary>
	/// One purchase the player has in mind: a unit preference and the kind of group it is for.
	/// </summary>
	public class BuyingCandidate
	{
		public DominationUnitPreference unitPreference;
		public UnitGroup.UnitGroupType targetGroupType;

		public BuyingCandidate(DominationUnitPreference unitPreference, UnitGroup.UnitGroupType targetGroupType)
		{
			this.unitPreference = unitPreference;
			this.targetGroupType = targetGroupType;
		}
	}

	/// <summary>
	/// What a player wants to buy next. The candidate is drawn by weight from the current tier's
	/// preferences and kept until it is bought, so prestige is saved up for it.
	/// </summary>
	public class BuyingPreferenceInfo
	{
		private readonly List<BuyingCandidate> tierCandidates = new List<BuyingCandidate>();
		private DominationAIBehaviour.PurchaseTierAIDescriptor tier;

		public BuyingCandidate CurrentCandidate { get; private set; }
		public string CurrentCandidateTargetGroupName { get; set; }

		/// <summary>
		/// A new tier replaces the candidates and draws a new current one.
		/// </summary>
		public void SetTier(DominationAIBehaviour.PurchaseTierAIDescriptor newTier)
		{
			if (newTier == tier)
			{
				return;
			}
			tier = newTier;
			tierCandidates.Clear();
			if (tier != null)
			{
				tierCandidates.AddRange(tier.mainGroupPreferences.Select(p => new BuyingCandidate(p, UnitGroup.UnitGroupType.Freelancer)));
				tierCandidates.AddRange(tier.defenderGroupPreferences.Select(p => new BuyingCandidate(p, UnitGroup.UnitGroupType.Defender)));
				tierCandidates.AddRange(tier.scoutGroupPreferences.Select(p => new BuyingCandidate(p, UnitGroup.UnitGroupType.Scout)));
				tierCandidates.AddRange(tier.supportGroupPreferences.Select(p => new BuyingCandidate(p, UnitGroup.UnitGroupType.Support)));
			}
			DrawCandidate();
		}

		/// <summary>
		/// Draws by weight; weight 0 is never drawn, and with no weight at all there is no candidate.
		/// </summary>
		public void DrawCandidate()
		{
			CurrentCandidate = null;
			CurrentCandidateTargetGroupName = "-";
			int weightSum = tierCandidates.Sum(c => c.unitPreference.weight);
			if (weightSum <= 0)
			{
				return;
			}
			// Range can return its upper bound, which would match no candidate.
			int pick = Mathf.Min(ServerRandom.Range(0, weightSum), weightSum - 1);
			foreach (BuyingCandidate candidate in tierCandidates)
			{
				pick -= candidate.unitPreference.weight;
				if (pick < 0)
				{
					CurrentCandidate = candidate;
					candidate.unitPreference.RandomizeScoutType();
					break;
				}
			}
		}

		public override string ToString()
		{
			return string.Join(", ", tierCandidates.Select(c => string.Format("{0} {1} {2} x{3}", c.targetGroupType, c.unitPreference.GetUnitType(), c.unitPreference.quality, c.unitPreference.weight)).ToArray());
		}
	}

	private const int maxLogEntries = 200;

	public List<FlagInfo> flags = new List<FlagInfo>();
	public Dictionary<Player, BuyingPreferenceInfo> buyingPreferenceInfos = new Dictionary<Player, BuyingPreferenceInfo>();
	public List<string> logEntries = new List<string>();
	private int lastOwnedRealFlagCount;

	public NormalSkirmishAI(TeamId team, List<UnitGroup> unitGroups) : base(team, unitGroups)
	{
	}

	public override GameType GameType
	{
		get { return GameType.Normal; }
	}

	protected override IEnumerable<CapturableInfo> Capturables
	{
		get { return flags.Cast<CapturableInfo>(); }
	}

	public int NumOfOwnedRealFlags
	{
		get { return flags.Count(f => f.IsRealFlag && f.IsOwnedBy(Team)); }
	}

	protected override GroupInfoBase CreateGroupInfo(UnitGroup unitGroup)
	{
		return new GroupInfo(unitGroup, this);
	}

	protected override bool IsDefenderGroup(GroupInfoBase groupInfo)
	{
		return groupInfo.unitGroup.type == UnitGroup.UnitGroupType.Defender;
	}

	protected override string GetGroupTypeName(GroupInfoBase groupInfo)
	{
		return groupInfo.unitGroup.type.ToString();
	}

	/// <summary>
	/// The player's first living freelancer group.
	/// </summary>
	public override UnitGroup TryGetMainGroupOfPlayer(Player player)
	{
		if (player == null)
		{
			return null;
		}
		GroupInfoBase main = GroupInfoBases.FirstOrDefault(g => g.playerId == player.ident && g.unitGroup.type == UnitGroup.UnitGroupType.Freelancer && g.IsAlive);
		return main != null ? main.unitGroup : null;
	}

	/// <summary>
	/// Defenders stay at their flag while it is theirs.
	/// </summary>
	public override bool IsHelpPossible(UnitGroup callerGroup, UnitGroup helperGroup)
	{
		GroupInfoBase helperInfo = GroupInfoBases.FirstOrDefault(g => g.unitGroup == helperGroup);
		if (helperInfo != null && IsDefenderGroup(helperInfo) && helperInfo.targetCapturable != null && helperInfo.targetCapturable.IsOwnedBy(Team))
		{
			return false;
		}
		return base.IsHelpPossible(callerGroup, helperGroup);
	}

	public override void ServerStart()
	{
		flags = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u => u.IsCaptureableInCurrentGameMode()).Select(u => new FlagInfo(u)).ToList();
		lastOwnedRealFlagCount = NumOfOwnedRealFlags;
		base.ServerStart();
	}

	protected override void UpdateStrategy()
	{
		int ownedRealFlags = NumOfOwnedRealFlags;
		if (ownedRealFlags != lastOwnedRealFlagCount)
		{
			lastOwnedRealFlagCount = ownedRealFlags;
			foreach (Player player in AIPlayers.Where(p => p.dominationAirSupport != null))
			{
				player.dominationAirSupport.OnFlagCountChanged();
			}
		}

		foreach (GroupInfo groupInfo in GroupInfoBases.Cast<GroupInfo>().Where(g => g.IsIdleForAI).ToList())
		{
			UpdateGroup(groupInfo);
		}

		foreach (Player player in AIPlayers.Where(p => p.DominationAIBehaviour != null))
		{
			UpdateBuying(player);
		}
	}

	/// <summary>
	/// A group keeps a target until it is reached: a scout's and a freelancer's until the team owns
	/// it, a defender's for good.
	/// </summary>
	private void UpdateGroup(GroupInfo groupInfo)
	{
		UnitGroup group = groupInfo.unitGroup;
		FlagInfo target = groupInfo.targetCapturable as FlagInfo;
		switch (group.type)
		{
			case UnitGroup.UnitGroupType.Scout:
				if (target == null || !target.IsValid || target.IsOwnedBy(Team))
				{
					// Scouts spread: a flag another scout is heading for is left to it.
					FlagInfo next = GetNearestCapturable(flags, group, f => !f.IsOwnedBy(Team) && !GroupInfoBases.Any(g => g != groupInfo && g.unitGroup.type == UnitGroup.UnitGroupType.Scout && g.targetCapturable == f));
					if (next != null)
					{
						groupInfo.IssueFlagCommand(next, true);
					}
				}
				break;
			case UnitGroup.UnitGroupType.Freelancer:
				if ((target == null || !target.IsValid || target.IsOwnedBy(Team)) && group.IsFreeForSkirmishCommand())
				{
					// Enemy flags first, then neutral ones, then the nearest own flag to hold.
					FlagInfo next = GetNearestCapturable(flags, group, f => !f.IsOwnedBy(Team) && f.unit.state.captureState >= 1)
						?? GetNearestCapturable(flags, group, f => !f.IsOwnedBy(Team))
						?? GetNearestCapturable(flags, group, f => true);
					if (next != null && next != target)
					{
						groupInfo.IssueFlagCommand(next, true);
					}
				}
				break;
			case UnitGroup.UnitGroupType.Defender:
				if (target == null || !target.IsValid)
				{
					// A defender without a flag takes the own flag with the fewest defenders.
					FlagInfo next = flags.Where(f => f.IsValid && f.IsOwnedBy(Team))
						.OrderBy(f => GroupInfoBases.Count(g => g != groupInfo && IsDefenderGroup(g) && g.targetCapturable == f))
						.ThenBy(f => ((Vec2)f.unit.ServerPosition - group.center).sqrMagnitude).FirstOrDefault();
					if (next != null)
					{
						groupInfo.IssueFlagCommand(next, true);
					}
				}
				else if (!group.isGroupInCombat && group.IsFreeForSkirmishCommand())
				{
					// A lost flag is taken back; an own one is walked to, then held.
					UnitGroup.GroupAICommandType commandType = group.GetCurrentCommandType();
					bool holding = commandType == UnitGroup.GroupAICommandType.DefensePoint;
					bool walking = (commandType == UnitGroup.GroupAICommandType.DefendFlag || commandType == UnitGroup.GroupAICommandType.DefendFlagWithMove) && !groupInfo.IsAtFlag(target);
					if (!target.IsOwnedBy(Team) || (!holding && !walking))
					{
						groupInfo.IssueFlagCommand(target, true);
					}
				}
				break;
		}
	}

	/// <summary>
	/// Buys the player's current candidate at the first factory of the team open to the player,
	/// for the player's group of the candidate's kind, then draws the next candidate.
	/// </summary>
	private void UpdateBuying(Player player)
	{
		BuyingPreferenceInfo buyingInfo;
		if (!buyingPreferenceInfos.TryGetValue(player, out buyingInfo))
		{
			buyingInfo = new BuyingPreferenceInfo();
			buyingPreferenceInfos.Add(player, buyingInfo);
		}
		buyingInfo.SetTier(GetCurrentTierForPlayer(player));
		BuyingCandidate candidate = buyingInfo.CurrentCandidate;
		if (candidate == null)
		{
			return;
		}

		GroupInfoBase targetGroup = GroupInfoBases.FirstOrDefault(g => g.playerId == player.ident && g.unitGroup.type == candidate.targetGroupType && g.IsAlive)
			?? GroupInfoBases.FirstOrDefault(g => g.playerId == player.ident && g.unitGroup.type == candidate.targetGroupType);
		UnitGroup destination = targetGroup != null ? targetGroup.unitGroup : TryGetMainGroupOfPlayer(player);
		buyingInfo.CurrentCandidateTargetGroupName = destination != null ? destination.name : "-";
		if (destination == null)
		{
			return;
		}

		List<MultiplayerPrototype.FactoryItem> shop = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
		List<MultiplayerPrototype.FactoryItem> items = SkirmishOrderPrototype.GetMatchingItems(shop, candidate.unitPreference.GetUnitType(), candidate.unitPreference.quality);
		if (items.Count == 0)
		{
			buyingInfo.DrawCandidate();
			return;
		}
		MultiplayerPrototype.FactoryItem item = items[Mathf.Min(ServerRandom.Range(0, items.Count), items.Count - 1)];
		if (item.price > player.PrestigeAvailable)
		{
			return;
		}

		ServerUnit factory = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.FirstOrDefault(u => u.prototype.factoryType != FactoryType.None
			&& u.state.captureState >= 1 && u.team == Team && u.IsBuyingPossible(player.ident));
		if (factory == null || !factory.PrepareItemToBuy(player, item))
		{
			return;
		}
		factory.ConfirmBuying(player.ident, destination);
		Log(string.Format("{0} bought {1} ({2}) for {3} at {4}.", player.ident, item.prototype.prototypeName, item.price, destination.name, factory.name));
		buyingInfo.DrawCandidate();
	}

	public DominationAIBehaviour.PurchaseTierAIDescriptor GetCurrentTierForPlayer(Player player)
	{
		return player.DominationAIBehaviour.GetCurrentTier(NumOfOwnedRealFlags, flags.Count(f => f.IsRealFlag), player.PrestigeAvailable, player.GetAllUnitCount());
	}

	public int GetCurrentTierIndexForPlayer(Player player)
	{
		return player.DominationAIBehaviour == null ? -1 : player.DominationAIBehaviour.purchaseTiers.IndexOf(GetCurrentTierForPlayer(player));
	}

	public string GetCurrentTierCalculationString(Player player, bool multiLine)
	{
		return player.DominationAIBehaviour.GetCurrentTierDescription(NumOfOwnedRealFlags, flags.Count(f => f.IsRealFlag), player.PrestigeAvailable, player.GetAllUnitCount(), multiLine);
	}

	/// <summary>
	/// Deliveries under way from the factories for players of this team.
	/// </summary>
	internal List<ServerUnit.DeliveryInfo> GetPendingDeliveries()
	{
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		return logic.activeServerUnits.Where(u => u.prototype.factoryType != FactoryType.None)
			.SelectMany(u => u.unitDeliveries.Values)
			.Where(d => logic.GetPlayerTeam(d.playerId) == Team).Distinct().ToList();
	}

	/// <summary>
	/// Keeps the newest maxLogEntries lines, each stamped with the game time.
	/// </summary>
	internal void Log(string message)
	{
		logEntries.Add(string.Format("[{0:0.0}] {1}", GameLogic.serverTime, message));
		if (logEntries.Count > maxLogEntries)
		{
			logEntries.RemoveAt(0);
		}
	}
}
