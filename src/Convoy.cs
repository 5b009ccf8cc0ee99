/*
 * Moves a unit group as a column. The first valid member leads with leaderCommand toward a point
 * or along a spline or path, and each later member follows the member before it with
 * followCommand. The constructor picks this command pair from whether a path is given and the
 * FollowSpline option. Every tick, ServerUpdate syncs members with the container group, assigns or
 * reassigns their commands, sets the wait flags and can send one full-stop notice. Each member
 * command reports completion to OnLeaderArrived.
 */
using UnityEngine;
using Kite;

internal class Convoy : MovementGroup
{
	BlockMap.EBlockFlag blockOverride;
	UnitGroup containerGroup;

	float formUpRange;
	ConvoyOptions options;
	UnitCommand.UnitCommandDelegate leaderArriveDelegate;
	bool fullStopNotified;

	// The command type used for the leader of the convoy.
	UnitCommandType leaderCommand;

	// The command type used for following units while on the convoy.
	UnitCommandType followCommand;

	private Convoy() : base()
	{
	}
	internal Convoy(UnitGroup containerGroup, BlockMap.EBlockFlag blockOverride, Vector3 target, SplineData path, ConvoyOptions options, 
		float followRange, float formUpRange, UnitCommand.UnitCommandDelegate leaderArriveDelegate)
		: base(containerGroup.units, path != null ? UnitCommandType.FollowSpline : UnitCommandType.MoveToPoint, null)
	{
		this.mode = Mode.Convoy;
		this.formUpRange = formUpRange;
		this.blockOverride = blockOverride;
		this.containerGroup = containerGroup;
		this.options = options;
		this.leaderArriveDelegate = leaderArriveDelegate;

		if (path == null)
		{
			CreateConvoyToLocation(target, followRange, options);
		}
		else
		{
			CreateConvoyForPath(path, followRange, options);
		}
	}

	void CreateConvoyToLocation(Vector3 target, float range, ConvoyOptions options)
	{
		command.targetPoint = target;
		command.range = range;
		command.blockOverride = blockOverride;
		command.group = this;

		this.leaderCommand = UnitCommandType.MoveToPoint;
		this.followCommand = UnitCommandType.FollowUnit;
	}

	void CreateConvoyForPath(SplineData spline, float range, ConvoyOptions options)
	{
		command.spline = spline;
		command.range = range;
		command.blockOverride = blockOverride;
		command.group = this;

		// This convoy can follow the spline directly
		if(Utils.HasFlag(options, ConvoyOptions.FollowSpline))
		{
			this.leaderCommand = UnitCommandType.FollowSpline;
			this.followCommand = UnitCommandType.FollowUnitOnSpline;
		}
		else
		{
			// Otherwise move along the path
			this.leaderCommand = UnitCommandType.MoveOnPath;
			this.followCommand = UnitCommandType.FollowUnitOnPath;
		}
	}

	private void SetupMember(MovementGroup.MovementMember member, ServerUnit followUnit)
	{
		// Each member gets its own copy of the shared template command. A null followUnit makes
		// this member the leader.
		UnitCommand cmd = UnitCommand.Duplicate(command);
		cmd.commandType = (followUnit != null) ? followCommand : leaderCommand;
		cmd.targetUnit = followUnit;
		cmd.group = this;

		// Callback for when a command ends
		cmd.CompletionDelegate += OnLeaderArrived;

		member.precalculatedUnitCommand = cmd;
		member.unit.ExecuteCommand(member.precalculatedUnitCommand, true);
		// Both flags invert their options: members are immune to critical damage unless
		// AllowCriticalDamage is set, and auto unload is blocked unless AllowCrewUnload is set.
		member.unit.state.isImmuneToCritical = !Utils.HasFlag(options, ConvoyOptions.AllowCriticalDamage);
		member.unit.state.blockedAutoUnload = !Utils.HasFlag(options, ConvoyOptions.AllowCrewUnload);
	}

	internal override bool ServerUpdate()
	{
		if (containerGroup != null)
		{
			for(int i = 0, imax = containerGroup.units.Count; i < imax; ++i)
			{
				// Units that are in the container group but not in the member list leave their
				// current movement group and join this one.
				if(memberList.FindIndex(m => m.unit == containerGroup.units[i]) < 0)
				{
					containerGroup.units[i].LeaveMovementGroup();
					containerGroup.units[i].JoinMovementGroup(this);
				}
			}

			// Remove members that are no longer in the container group
			if(Utils.HasFlag(options, ConvoyOptions.ValidateContainerGroup))
			{
				// Iterating backwards keeps RemoveAt from skipping the next entry.
				for(int i = memberList.Count-1; i >= 0; --i)
				{
					if (containerGroup.units.FindIndex(u => u == memberList[i].unit) < 0)
					{
						memberList.RemoveAt(i);
					}
				}
			}
		}

		if (memberList.Count <= 0)
		{
			return false;
		}

        bool allMembersHaveArrived = true;
		ServerUnit followUnit = null;

		UpdateStanceAndMaxSpeed();

		// followUnit chains the column: each processed member becomes the target of the next one.
		// Invalid members, and arrived members without KeepArrived, are skipped and never become a
		// target.
		for(int i = 0, imax = memberList.Count; i < imax; ++i)
		{
			if (!IsValidMovementMember(memberList[i]))
			{
				continue;
			}

			// If not continuous, skip the already arrived ones.
			if (memberList[i].hasArrived && !Utils.HasFlag(options, ConvoyOptions.KeepArrived)) 
			{
				continue;
			}

			UnitCommandType expectedCmdType = (followUnit != null) ? followCommand : leaderCommand;

			// Setup a new command if this is the first time.
			if (memberList[i].precalculatedUnitCommand == null) 
			{
				SetupMember(memberList[i], followUnit);
			}
			else if (memberList[i].precalculatedUnitCommand.commandType != expectedCmdType 
				|| memberList[i].precalculatedUnitCommand.targetUnit != followUnit)
			{
				UnitCommand updatedCmd = UnitCommand.Clone(memberList[i].precalculatedUnitCommand);
				updatedCmd.commandType = (followUnit != null) ? followCommand : leaderCommand;
				updatedCmd.targetUnit = followUnit;

				memberList[i].precalculatedUnitCommand = updatedCmd;
				memberList[i].unit.ExecuteCommand(
					memberList[i].precalculatedUnitCommand, 
					true
				);
			}

			if (followUnit != null) 
			{
				// Waiting applies when the followed unit is waiting, is stopped, or the convoy
				// follows on a spline.
				bool shouldWaitForUnit = followUnit.isWaitingForGroup || 
					followUnit.state.currentDriverState.movementSpeed <= 0.0f ||
					followCommand == UnitCommandType.FollowUnitOnSpline;
                
				ServerUnit unit = memberList[i].unit;
			
				if (shouldWaitForUnit)
				{
					// Only wait while close enough to the followed unit
					float followDistance = formUpRange > 0.0f ? Utils.Sqr(formUpRange) : 
                        Utils.Sqr(1.3f * (unit.prototype.avoidMinRange + followUnit.prototype.avoidMinRange));
					float sqrDistance = ((Vec2)(unit.ServerPosition - followUnit.ServerPosition)).sqrMagnitude;
					shouldWaitForUnit = sqrDistance < followDistance;
				
					unit.waitForConvoy = shouldWaitForUnit;
					// A waiting member counts as arrived only if it is within range and not
					// moving.
					if (!shouldWaitForUnit || unit.state.currentDriverState.movementSpeed > 0.0f)
					{
                        allMembersHaveArrived = false;
					}
				}
				else
				{
					unit.waitForConvoy = shouldWaitForUnit;
                    allMembersHaveArrived = false;
                }
			}
			else
			{
                if (!memberList[i].hasArrived)
				{
                    allMembersHaveArrived = false;
                }
            }
			followUnit = memberList[i].unit;
		}

        // when arrived, need to notify with full stop
        if (allMembersHaveArrived)
        {
            // fullStopNotified makes this fire at most once, with a null executor.
            if (!fullStopNotified && leaderArriveDelegate != null && Utils.HasFlag(options, ConvoyOptions.NotifyFullStop))
            {
                fullStopNotified = true;
                leaderArriveDelegate(null, command);
            }
        }

        // Both return paths give false.
        return false;
	}

	internal void OnLeaderArrived(ServerUnit executor, UnitCommand command)
	{
		for (int i = 0, imax = memberList.Count; i < imax; ++i)
		{
			if (memberList[i].unit == executor)
			{
				// Only notify when the member's own convoy command has completed without a unit target
				if (command == memberList[i].precalculatedUnitCommand && !command.IncludesUnitTarget())
				{
					memberList[i].hasArrived = true;
					// With NotifyFullStop set, arrivals are reported once from ServerUpdate
					// instead of per member.
					if (leaderArriveDelegate != null && !Utils.HasFlag(options, ConvoyOptions.NotifyFullStop))
					{
						leaderArriveDelegate(executor, command);
					}
				}
				break;
			}
		}
	}

	internal override void Disband()
	{
		base.Disband();

		// With the container reference dropped, ServerUpdate no longer pulls units in or validates
		// against that group.
		containerGroup = null;
	}
}
