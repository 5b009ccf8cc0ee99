using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

/// <summary>
/// The skirmish AI of Classic games, fought over zeppelins: capturer groups take the zeppelins
/// nobody holds, guards hold the team's own, and each player's main group attacks the enemy's.
/// Reinforcements go to the main and support groups.
/// </summary>
public class ClassicSkirmishAI : SkirmishAI
{
	public enum SkirmishGroupType
	{
		Main,
		Capturer,
		Guard,
		Support
	}

	public class GroupInfo : GroupInfoBase
	{
		public SkirmishGroupType groupType;

		public GroupInfo(UnitGroup unitGroup, SkirmishGroupType groupType) : base(unitGroup)
		{
			this.groupType = groupType;
		}
	}

	public class ZeppelinInfo : CapturableInfo
	{
		public ZeppelinInfo(ServerUnit unit) : base(unit)
		{
		}
	}

	/// <summary>
	/// Scout groups of a player beyond this count guard instead of capturing; set by the mission.
	/// </summary>
	internal static int numberOfCapturerGroups = 4;

	public List<GroupInfo> allGroups = new List<GroupInfo>();
	public List<ZeppelinInfo> zeppelins = new List<ZeppelinInfo>();

	public ClassicSkirmishAI(TeamId team, List<UnitGroup> unitGroups) : base(team, unitGroups)
	{
	}

	public override GameType GameType
	{
		get { return GameType.Classic; }
	}

	protected override IEnumerable<CapturableInfo> Capturables
	{
		get { return zeppelins.Cast<CapturableInfo>(); }
	}

	/// <summary>
	/// Support groups support; a player's first freelancer is its main group; scouts capture up to
	/// numberOfCapturerGroups per player; every other group guards.
	/// </summary>
	protected override GroupInfoBase CreateGroupInfo(UnitGroup unitGroup)
	{
		PlayerId player = unitGroup.GetPlayerID();
		SkirmishGroupType groupType = SkirmishGroupType.Guard;
		if (unitGroup.type == UnitGroup.UnitGroupType.Support)
		{
			groupType = SkirmishGroupType.Support;
		}
		else if (unitGroup.type == UnitGroup.UnitGroupType.Freelancer && !allGroups.Any(g => g.playerId == player && g.groupType == SkirmishGroupType.Main))
		{
			groupType = SkirmishGroupType.Main;
		}
		else if (unitGroup.type == UnitGroup.UnitGroupType.Scout && allGroups.Count(g => g.playerId == player && g.groupType == SkirmishGroupType.Capturer) < numberOfCapturerGroups)
		{
			groupType = SkirmishGroupType.Capturer;
		}
		var groupInfo = new GroupInfo(unitGroup, groupType);
		allGroups.Add(groupInfo);
		return groupInfo;
	}

	protected override bool IsDefenderGroup(GroupInfoBase groupInfo)
	{
		return ((GroupInfo)groupInfo).groupType == SkirmishGroupType.Guard;
	}

	protected override string GetGroupTypeName(GroupInfoBase groupInfo)
	{
		return ((GroupInfo)groupInfo).groupType.ToString();
	}

	public override UnitGroup TryGetMainGroupOfPlayer(Player player)
	{
		if (player == null)
		{
			return null;
		}
		GroupInfo main = allGroups.FirstOrDefault(g => g.playerId == player.ident && g.groupType == SkirmishGroupType.Main);
		return main != null ? main.unitGroup : null;
	}

	/// <summary>
	/// Guards holding an own zeppelin stay there.
	/// </summary>
	public override bool IsHelpPossible(UnitGroup callerGroup, UnitGroup helperGroup)
	{
		GroupInfo helperInfo = allGroups.FirstOrDefault(g => g.unitGroup == helperGroup);
		if (helperInfo != null && helperInfo.groupType == SkirmishGroupType.Guard && helperInfo.targetCapturable != null && helperInfo.targetCapturable.IsOwnedBy(Team))
		{
			return false;
		}
		return base.IsHelpPossible(callerGroup, helperGroup);
	}

	public override void ServerStart()
	{
		zeppelins = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u => u.IsZeppelin()).Select(u => new ZeppelinInfo(u)).ToList();
		base.ServerStart();
	}

	protected override void UpdateStrategy()
	{
		foreach (GroupInfo groupInfo in allGroups.Where(g => g.IsIdleForAI).ToList())
		{
			ZeppelinInfo target = groupInfo.targetCapturable as ZeppelinInfo;
			UnitGroup group = groupInfo.unitGroup;
			switch (groupInfo.groupType)
			{
				case SkirmishGroupType.Capturer:
					if (target == null || target.IsOwnedBy(Team))
					{
						ZeppelinInfo next = GetNearestCapturable(zeppelins, group, z => !z.IsOwnedBy(Team) && z.unit.state.captureState < 1)
							?? GetNearestCapturable(zeppelins, group, z => !z.IsOwnedBy(Team));
						if (next != null)
						{
							ExecuteGroupCommand(groupInfo, UnitGroup.GroupAICommandType.CaptureFlagWithMove, next);
						}
					}
					break;
				case SkirmishGroupType.Main:
					if ((target == null || target.IsOwnedBy(Team)) && group.IsFreeForSkirmishCommand())
					{
						ZeppelinInfo next = GetNearestCapturable(zeppelins, group, z => !z.IsOwnedBy(Team));
						if (next != null)
						{
							ExecuteGroupCommand(groupInfo, UnitGroup.GroupAICommandType.CaptureFlagWithMove, next);
						}
					}
					break;
				case SkirmishGroupType.Guard:
					if (target == null || !target.IsOwnedBy(Team))
					{
						// Guards spread over the own zeppelins, the least guarded first.
						ZeppelinInfo next = zeppelins.Where(z => z.IsValid && z.IsOwnedBy(Team))
							.OrderBy(z => allGroups.Count(g => g != groupInfo && g.groupType == SkirmishGroupType.Guard && g.targetCapturable == z))
							.ThenBy(z => ((Vec2)z.unit.ServerPosition - group.center).sqrMagnitude).FirstOrDefault();
						if (next != null)
						{
							ExecuteGroupCommand(groupInfo, UnitGroup.GroupAICommandType.DefendFlagWithMove, next);
						}
					}
					break;
			}
		}
	}

	/// <summary>
	/// Orders the group to the zeppelin (or, without one, to its current place) and makes the
	/// zeppelin its target. Holding a zeppelin means walking to it first.
	/// </summary>
	public UnitGroup.GroupAICommand ExecuteGroupCommand(GroupInfo groupInfo, UnitGroup.GroupAICommandType commandType, ZeppelinInfo zeppelin)
	{
		if (zeppelin != null && commandType == UnitGroup.GroupAICommandType.DefensePoint)
		{
			commandType = UnitGroup.GroupAICommandType.DefendFlagWithMove;
		}
		var command = new UnitGroup.GroupAICommand(commandType)
		{
			targetUnit = zeppelin != null ? zeppelin.unit : null,
			targetPoint = zeppelin != null ? zeppelin.unit.ServerPosition : (Vector3)groupInfo.unitGroup.center,
			offensive = true
		};
		groupInfo.targetCapturable = zeppelin;
		groupInfo.unitGroup.ExecuteCommand(command);
		return command;
	}

	/// <summary>
	/// Called for the AI of the capturing team. Groups aiming at the zeppelin drop it as a target;
	/// a zeppelin taken from nobody gets the nearest free guard.
	/// </summary>
	public void OnCaptureZeppelin(ServerUnit zeppelinUnit, bool wasNeutralBefore)
	{
		ZeppelinInfo zeppelin = zeppelins.FirstOrDefault(z => z.unit == zeppelinUnit);
		if (zeppelin == null)
		{
			return;
		}
		foreach (GroupInfo groupInfo in allGroups.Where(g => g.groupType != SkirmishGroupType.Guard && g.targetCapturable == zeppelin))
		{
			groupInfo.targetCapturable = null;
		}
		if (wasNeutralBefore)
		{
			GroupInfo guard = allGroups.Where(g => g.groupType == SkirmishGroupType.Guard && g.IsIdleForAI && (g.targetCapturable == null || !g.targetCapturable.IsOwnedBy(Team)))
				.OrderBy(g => (g.unitGroup.center - (Vec2)zeppelinUnit.ServerPosition).sqrMagnitude).FirstOrDefault();
			if (guard != null)
			{
				ExecuteGroupCommand(guard, UnitGroup.GroupAICommandType.DefendFlagWithMove, zeppelin);
			}
		}
	}

	/// <summary>
	/// The player's main group, or while it is wiped out the player's group with the most units
	/// that is no support group.
	/// </summary>
	public UnitGroup GetMainGroupToReinforce(Player player)
	{
		GroupInfo main = allGroups.FirstOrDefault(g => g.playerId == player.ident && g.groupType == SkirmishGroupType.Main && g.IsAlive)
			?? allGroups.Where(g => g.playerId == player.ident && g.groupType != SkirmishGroupType.Support).OrderByDescending(g => g.unitGroup.GetActiveUnitCount(true, true)).FirstOrDefault();
		return main != null ? main.unitGroup : null;
	}

	public UnitGroup GetSupportGroupToReinforce(Player player)
	{
		GroupInfo support = allGroups.FirstOrDefault(g => g.playerId == player.ident && g.groupType == SkirmishGroupType.Support);
		return support != null ? support.unitGroup : null;
	}
}
