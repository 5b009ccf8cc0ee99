/*
 * Moves a set of units as one group under a single command. It filters the units into members,
 * computes the group's center and each member's offset from it, and turns those offsets into
 * per-member target points. The targets may first be laid out as rows sorted by unit role. Targets
 * are spread apart by temporarily reserving blockmap cells, then one shared path is searched for
 * and widened around obstacles, and each member is sent its own command whose completion marks it
 * as arrived. ServerUpdate later removes members that can no longer move, rebuilds the commands
 * when a followed target moves, recalculates the speed limit and fires the arrival delegates. The
 * same state also drives ghost previews with naval Dubins path meshes, scatter moves, and distance
 * measurement along the group path or a spline.
 */
using System;
using System.Collections.Generic;
using GameDatabase.Enums;
using Kite;
using KiteExternal;
using UnityEngine;

/// <summary>
/// Groups are built through the static Create* factories, which set mode, command and flags before
/// filling members; the protected constructors alone leave command and mode at their defaults.
/// </summary>
internal class MovementGroup
{
	/// <summary>
	/// Per-unit working record; pos, offset and distSqr are refreshed by UpdateGroupCenter and
	/// offset is later overwritten by formation layout or spline rotation.
	/// </summary>
	internal class MovementMember
	{
		internal ServerUnit unit;

		/// <summary>
		/// Server position captured at the last UpdateGroupCenter; scatter uses it as the start
		/// point and to measure displacement.
		/// </summary>
		internal Vec2 pos;

		/// <summary>
		/// Position relative to groupCenter, possibly clamped to the compression radius;
		/// OrganizeLine replaces it with a rotated formation slot, and scatter uses its direction
		/// to push units apart.
		/// </summary>
		internal Vec2 offset;

		/// <summary>
		/// Squared length of offset; the sort key of movementComparer and formationOffsetComparer,
		/// so members nearer the center are handled first.
		/// </summary>
		internal float distSqr;

		internal float distToTargetSqr;

		/// <summary>
		/// Set by OnMemberArrived and read by ServerUpdate to decide whether any member is still
		/// moving.
		/// </summary>
		internal bool hasArrived;

		/// <summary>
		/// Command built for this member by PrepareMember or CreatePath; ghost drawing,
		/// InitFormation and IsInFrontOfGroupFighters read its target, direction and offset.
		/// </summary>
		internal UnitCommand precalculatedUnitCommand;

		/// <summary>
		/// Set for every member in CreateMoveCommand; gates which members receive the group path
		/// command and count toward formation width.
		/// </summary>
		internal bool shouldReceiveCommonPath;

		/// <summary>
		/// Member's lateral coordinate along the arrival heading's right axis, computed in
		/// CreateLineFormation.
		/// </summary>
		internal float formationPositionX;

		/// <summary>
		/// Member's coordinate along the arrival heading; DistributeUnitsToLines sorts by it so the
		/// foremost units fill the first row.
		/// </summary>
		internal float formationPositionZ;

		private MovementMember()
		{
		}

		internal MovementMember(ServerUnit u)
		{
			this.unit = u;
		}
	}

	/// <summary>
	/// Orders members by formationPositionZ descending, so the member furthest forward comes first;
	/// equal values return 0 and List.Sort may reorder them.
	/// </summary>
	private class FormationPositionZComparer : IComparer<MovementMember>
	{
		public int Compare(MovementMember x, MovementMember y)
		{
			int result = -x.formationPositionZ.CompareTo(y.formationPositionZ);
			if (result != 0)
			{
				return result;
			}
			return 0;
		}
	}

	/// <summary>
	/// Orders members by offset.z ascending, or descending when inverse is set; the one instance is
	/// shared, so OrganizeLine sets inverse before every sort.
	/// </summary>
	private class OffsetZComparer : IComparer<MovementMember>
	{
		public bool inverse;

		public int Compare(MovementMember x, MovementMember y)
		{
			int result = x.offset.z.CompareTo(y.offset.z);
			if (this.inverse)
			{
				result *= -1;
			}
			if (result != 0)
			{
				return result;
			}
			return 0;
		}
	}

	/// <summary>
	/// Same as OffsetZComparer but on offset.x; OrganizeLine picks between the two by which axis
	/// the row spreads along most.
	/// </summary>
	private class OffsetXComparer : IComparer<MovementMember>
	{
		public bool inverse;

		public int Compare(MovementMember x, MovementMember y)
		{
			int result = x.offset.x.CompareTo(y.offset.x);
			if (this.inverse)
			{
				result *= -1;
			}
			if (result != 0)
			{
				return result;
			}
			return 0;
		}
	}

	/// <summary>
	/// Orders members by distSqr ascending; CreateMoveCommand sorts memberList with it so members
	/// closest to the center reserve their targets before outer members.
	/// </summary>
	protected class MovementMemberComparer : IComparer<MovementMember>
	{
		public int Compare(MovementMember x, MovementMember y)
		{
			int result = x.distSqr.CompareTo(y.distSqr);
			if (result != 0)
			{
				return result;
			}
			return 0;
		}
	}

	/// <summary>
	/// One Dubins path to draw as a line mesh; the maneuver index and parameter are filled only
	/// when the unit's live path is shown and otherwise stay 0.
	/// </summary>
	internal class NavalPath
	{
		internal OneDubinsPath path;

		internal int currentManeuver;

		internal float currentManeuverParameter;

		internal Vector3 currentPos;
	}

	/// <summary>
	/// Same ascending distSqr order as MovementMemberComparer written with explicit comparisons;
	/// CreateScatter sorts with it.
	/// </summary>
	private class FormationOffsetComparer : IComparer<MovementMember>
	{
		public int Compare(MovementMember x, MovementMember y)
		{
			if (x.distSqr < y.distSqr)
			{
				return -1;
			}
			if (x.distSqr > y.distSqr)
			{
				return 1;
			}
			return 0;
		}
	}

	/// <summary>
	/// Shape of the last line formation, chosen in CreateLineFormation from its width-to-depth
	/// ratio; stays None when no line formation has been built.
	/// </summary>
	internal enum FormationMode
	{
		None = -1,
		Line,
		Square,
		Row
	}

	/// <summary>
	/// Movement style; the shown factories set Normal, Spline and Ghost, and
	/// UpdateStanceAndMaxSpeed limits Convoy groups to the slowest effective speed.
	/// </summary>
	protected enum Mode
	{
		Normal,
		Spline,
		Action,
		Convoy,
		Ghost,
		Follow
	}

	/// <summary>
	/// Returns the route point with the given index, letting ProjectPointToRoute work on either
	/// groupPath points or spline vertebra points.
	/// </summary>
	internal delegate Vec2 RoutePointRequester(int index);

	/// <summary>
	/// Membership test on a member; IsValidMember and IsValidMovementMember hold the active pair of
	/// these.
	/// </summary>
	protected delegate bool MemberValidator(MovementMember mm);

	/// <summary>
	/// Called from ServerUpdate with unitGroup on every update in which no member is still moving;
	/// it is not cleared after being called.
	/// </summary>
	internal UnitGroup.CommandDelegate CompletionDelegate;

	/// <summary>
	/// Called from ServerUpdate once, on the first update in which any member has arrived, then set
	/// to null.
	/// </summary>
	internal UnitGroup.CommandDelegate FirstArrivedDelegate;

	/// <summary>
	/// Passed to the delegates; only CreateAIMovement and CreateAISplineMovement set it, so player
	/// groups pass null.
	/// </summary>
	private UnitGroup unitGroup;

	protected UnitCommand command;

	/// <summary>
	/// Group speed limit, recomputed by UpdateStanceAndMaxSpeed; positive infinity means no member
	/// supplied a usable speed.
	/// </summary>
	internal float maxSpeed = float.PositiveInfinity;

	/// <summary>
	/// Lowest positive member acceleration found by UpdateStanceAndMaxSpeed, or positive infinity
	/// when none.
	/// </summary>
	internal float acceleration = float.PositiveInfinity;

	protected List<MovementMember> memberList = new List<MovementMember>();

	/// <summary>
	/// Number of valid moving members averaged into groupCenter by the last UpdateGroupCenter.
	/// </summary>
	protected int unitCount;

	protected Vec2 groupCenter;

	/// <summary>
	/// Heading of the whole formation at the destination; Zero when formation rotation is not
	/// applied.
	/// </summary>
	protected Angle arriveGroupHeading;

	/// <summary>
	/// Heading each member is told to face on arrival, added to every member command as an
	/// alignment.
	/// </summary>
	protected Angle arriveMemberHeading;

	/// <summary>
	/// Average turn in degrees from the members' current yaw to the arrival heading; PrepareMember
	/// rotates non-line offsets by it and GetPathDir subtracts it for the start node.
	/// </summary>
	protected float groupTurn;

	/// <summary>
	/// Set when formation rotation is not applied; GetPathDir then returns arriveGroupHeading for
	/// every node.
	/// </summary>
	protected bool expliciteGroupAlignment;

	private FormationMode formationMode = FormationMode.None;

	private FormationPositionZComparer formationPositionZComparer = new FormationPositionZComparer();

	private OffsetZComparer offsetZComparer = new OffsetZComparer();

	private OffsetXComparer offsetXComparer = new OffsetXComparer();

	protected MovementMemberComparer movementComparer = new MovementMemberComparer();

	protected Mode mode;

	/// <summary>
	/// Enables compression of spread groups, larger target reservations and path widening;
	/// UpdateGroupCenter recomputes it from ownership, skirmish AI and level type.
	/// </summary>
	protected bool actAsHuman;

	/// <summary>
	/// True when the travel direction points against the arrival heading; GetPathDir then negates
	/// interior headings.
	/// </summary>
	protected bool mirroredMovement;

	/// <summary>
	/// Largest squared member distance from the center seen by UpdateGroupCenter; CreateCommand
	/// compares the distance to the target against it.
	/// </summary>
	protected float radiusSqr;

	/// <summary>
	/// When set, members are added with Join and no unit commands are issued, so units keep their
	/// real movement groups; used by previews and scatter.
	/// </summary>
	protected bool isUsedOnlyForPrecalculation;

	/// <summary>
	/// Block map used for target reservations instead of the surface block map; when set, the
	/// Dynamic flag is dropped from member movement flags and the map is passed to the
	/// nearest-valid-point search.
	/// </summary>
	protected BlockMap dynamicBlockMapToCheck;

	/// <summary>
	/// Shared route points from the last path search, subdivided and recentered for human-like
	/// groups.
	/// </summary>
	internal List<Vec2> groupPath;

	[KiteSerializer.Obsolete(OriginalName = "groupPath")]
	private Path groupPathOld;

	/// <summary>
	/// Spline followed by spline-mode groups; when set, projections and distances use its vertebrae
	/// instead of groupPath.
	/// </summary>
	private SplineData groupSpline;

	/// <summary>
	/// Largest lateral member offset from the path end direction, then multiplied by
	/// formationScanFactor to give the sideways probe length.
	/// </summary>
	internal float formationWidth;

	/// <summary>
	/// One factor per groupPath point in the range 0.5 to 1, telling how much of the formation
	/// width fits at that point.
	/// </summary>
	internal float[] pathWidthScale;

	/// <summary>
	/// Mean position of fighters (or of fighting fighters during attack moves);
	/// IsInFrontOfGroupFighters overwrites it with its projection onto the path.
	/// </summary>
	private Vec2 fightersCenter = Vec2.zero;

	/// <summary>
	/// Set around the loop in CreateMoveCommand that executes member commands; while set, Leave
	/// only logs an error, so memberList keeps its entries for that loop.
	/// </summary>
	private bool leaveLock;

	/// <summary>
	/// Meshes and buffers reused by DrawNavalPaths; there is one mesh per path index, grown on
	/// demand and not shrunk.
	/// </summary>
	private List<Mesh> navalPathMeshes = new List<Mesh>();

	private List<Vector3> navalPathVertices = new List<Vector3>();

	private List<Vector2> navalPathUVs = new List<Vector2>();

	private List<Color32> navalPathColors = new List<Color32>();

	private List<int> navalPathIndices = new List<int>();

	/// <summary>
	/// Largest allowed distance between consecutive refined path points in FindGroupPath.
	/// </summary>
	private const float routeResolution = 13.500001f;

	/// <summary>
	/// Sideways probes reach 25% beyond the widest member offset.
	/// </summary>
	private const float formationScanFactor = 1.25f;

	private const float minFormationScale = 0.5f;

	private static Profiler.Section profileFindPath = new Profiler.Section("MovementGroup.Path.FindPath", Profiler.Frame.Server);

	private static Profiler.Section profileShowGhost = new Profiler.Section("MovementGroup.ShowGhostMembers", Profiler.Frame.Client);

	/// <summary>
	/// Tests whether a member can move at all; members that pass but fail IsValidMovementMember
	/// still reserve their current spot.
	/// </summary>
	protected MemberValidator IsValidMember;

	/// <summary>
	/// Tests whether a member should actually travel to a new target rather than stay put.
	/// </summary>
	protected MemberValidator IsValidMovementMember;

	private MemberValidator defaultIsValidMember;

	private MemberValidator defaultIsValidMovementMember;

	private bool isFighting;

	private bool hasFighters;

	/// <summary>
	/// Reset by UpdateStanceAndMaxSpeed; IsInFrontOfGroupFighters projects fightersCenter onto the
	/// path on its first call after each reset and caches the result in fightersNode and
	/// fightersParam.
	/// </summary>
	private bool fighterCenterValid;

	private int fightersNode;

	private float fightersParam;

	private MaterialPropertyBlock navalPathMaterialProperties;

	private FormationOffsetComparer formationOffsetComparer = new FormationOffsetComparer();

	/// <summary>
	/// Delegates created on first use and kept, so later projections reuse the same instance.
	/// </summary>
	private RoutePointRequester getRoutePoint;

	private RoutePointRequester getSplinePoint;

	private const float infantryScatterDistance = 4f;

	/// <summary>
	/// Upper bound on the outward steps CalcScatteredPos takes looking for a free spot.
	/// </summary>
	private const int maxScatterTries = 10;

	/// <summary>
	/// Current command types that receive an internal Stop before a scatter command is issued.
	/// </summary>
	private UnitCommandType[] cancellableCommands = new UnitCommandType[1] { UnitCommandType.FollowUnit };

	/// <summary>
	/// Uses the server-side validators.
	/// </summary>
	protected MovementGroup()
	{
		this.InitDefaultMemberValidators(client: false);
	}

	/// <summary>
	/// Passing true selects the client-side validators, as CreateGhosts does.
	/// </summary>
	protected MovementGroup(bool client)
	{
		this.InitDefaultMemberValidators(client);
	}

	/// <summary>
	/// Fills members and computes speed immediately but builds no member commands; the group
	/// command is created from the type alone.
	/// </summary>
	protected MovementGroup(List<ServerUnit> members, UnitCommandType command, UnitGroup.CommandDelegate completionDelegate = null)
	{
		this.command = new UnitCommand(command);
		this.isUsedOnlyForPrecalculation = false;
		this.dynamicBlockMapToCheck = null;
		this.InitDefaultMemberValidators(client: false);
		this.Create(members);
		this.CompletionDelegate = completionDelegate;
	}

	internal FormationMode GetFormationMode()
	{
		return this.formationMode;
	}

	/// <summary>
	/// Adds without any check, so joining the same unit twice gives two entries.
	/// </summary>
	internal void Join(ServerUnit u)
	{
		this.memberList.Add(new MovementMember(u));
	}

	/// <summary>
	/// Removes every entry for the unit; while leaveLock is set it logs instead and removes
	/// nothing.
	/// </summary>
	internal void Leave(ServerUnit u)
	{
		if (this.leaveLock)
		{
			Debug.LogError("LEAVING LOCKED MOVEMENT GROUP: " + u.name);
		}
		else
		{
			this.memberList.RemoveAll((MovementMember m) => m.unit == u);
		}
	}

	/// <summary>
	/// actAsHuman starts true only off naval levels; UpdateGroupCenter further requires a human
	/// owner or skirmish AI. The delegates are copied from the command after CreateCommand has
	/// issued the member commands.
	/// </summary>
	internal static MovementGroup CreatePlayerMovement(List<ServerUnit> members, UnitCommand command)
	{
		MovementGroup movementGroup = new MovementGroup();
		movementGroup.mode = Mode.Normal;
		movementGroup.command = command;
		movementGroup.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		movementGroup.Create(members);
		movementGroup.CreateCommand();
		movementGroup.CompletionDelegate = command.GroupCompletionDelegate;
		movementGroup.FirstArrivedDelegate = command.GroupFirstArrivedDelegate;
		return movementGroup;
	}

	/// <summary>
	/// Builds a preview-only group and lets CreateScatter send scatter commands straight to the
	/// units; no group command or path is built.
	/// </summary>
	internal static MovementGroup CreatePlayerScatter(List<ServerUnit> members, UnitCommand command)
	{
		MovementGroup movementGroup = new MovementGroup();
		movementGroup.mode = Mode.Normal;
		movementGroup.command = command;
		movementGroup.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		movementGroup.isUsedOnlyForPrecalculation = true;
		movementGroup.Create(members);
		movementGroup.CreateScatter(movementGroup.memberList);
		return movementGroup;
	}

	/// <summary>
	/// IDs that do not resolve, or resolve to null, are skipped.
	/// </summary>
	internal static MovementGroup CreateGhosts(List<int> memberIDs, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		List<ServerUnit> list = new List<ServerUnit>();
		int i = 0;
		for (int count = memberIDs.Count; i < count; i++)
		{
			if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(memberIDs[i], out var value) && value != null)
			{
				list.Add(value);
			}
		}
		return MovementGroup.CreateGhosts(list, command, dynamicBlockMapToCheck);
	}

	/// <summary>
	/// Client validators, ghost mode and preview-only flags; FillMembers is used instead of Create,
	/// so speed limits are not computed.
	/// </summary>
	internal static MovementGroup CreateGhosts(List<ServerUnit> members, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		MovementGroup movementGroup = new MovementGroup(client: true);
		movementGroup.mode = Mode.Ghost;
		movementGroup.command = command;
		movementGroup.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		movementGroup.isUsedOnlyForPrecalculation = true;
		movementGroup.dynamicBlockMapToCheck = dynamicBlockMapToCheck;
		movementGroup.FillMembers(members);
		movementGroup.CreateCommand();
		return movementGroup;
	}

	/// <summary>
	/// Same as CreateGhosts but with server-side validators.
	/// </summary>
	internal static MovementGroup CreateMultiplayerGroup(List<ServerUnit> members, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		MovementGroup movementGroup = new MovementGroup();
		movementGroup.mode = Mode.Ghost;
		movementGroup.command = command;
		movementGroup.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		movementGroup.isUsedOnlyForPrecalculation = true;
		movementGroup.dynamicBlockMapToCheck = dynamicBlockMapToCheck;
		movementGroup.FillMembers(members);
		movementGroup.CreateCommand();
		return movementGroup;
	}

	/// <summary>
	/// actAsHuman stays false here, yet UpdateGroupCenter still turns it on when the first member
	/// belongs to a skirmish AI group on a land level.
	/// </summary>
	internal static MovementGroup CreateAIMovement(List<ServerUnit> members, UnitCommand command, UnitGroup.CommandDelegate completionDelegate = null, UnitGroup unitGroup = null)
	{
		MovementGroup movementGroup = new MovementGroup();
		movementGroup.mode = Mode.Normal;
		movementGroup.command = command;
		movementGroup.Create(members);
		movementGroup.CreateCommand();
		movementGroup.CompletionDelegate = completionDelegate;
		movementGroup.unitGroup = unitGroup;
		return movementGroup;
	}

	/// <summary>
	/// Members follow the given spline; CreatePath issues their commands immediately, so no target
	/// formation or group path search takes place.
	/// </summary>
	internal static MovementGroup CreateAISplineMovement(List<ServerUnit> members, UnitCommandType command, SplineData path, MoveMode moveMode, UnitGroup.CommandDelegate completionDelegate, UnitGroup unitGroup)
	{
		MovementGroup movementGroup = new MovementGroup();
		movementGroup.mode = Mode.Spline;
		movementGroup.command = new UnitCommand(command);
		movementGroup.groupSpline = path;
		movementGroup.Create(members);
		movementGroup.CreatePath(command, moveMode);
		movementGroup.CompletionDelegate = completionDelegate;
		movementGroup.unitGroup = unitGroup;
		return movementGroup;
	}

	/// <summary>
	/// Stores the default validator pair for the side and installs it as the active pair.
	/// </summary>
	protected void InitDefaultMemberValidators(bool client)
	{
		this.defaultIsValidMember = (client ? new MemberValidator(IsValidMemberClientImpl) : new MemberValidator(IsValidMemberImpl));
		this.defaultIsValidMovementMember = (client ? new MemberValidator(IsValidMovementMemberClientImpl) : new MemberValidator(IsValidMovementMemberImpl));
		this.SetDefaultMemberValidators();
	}

	/// <summary>
	/// Restores the active validators to the defaults stored by InitDefaultMemberValidators.
	/// </summary>
	protected void SetDefaultMemberValidators()
	{
		this.IsValidMember = defaultIsValidMember;
		this.IsValidMovementMember = defaultIsValidMovementMember;
	}

	/// <summary>
	/// Makes two passes over the units. The first counts valid units: water vehicles count as
	/// water, and water vehicles that are not watercraft also count as land, while other units
	/// count as land. The second pass admits either water vehicles only or everything except
	/// watercraft, and then adds each valid admitted unit. It returns false when UpdateGroupCenter
	/// finds no valid member.
	/// </summary>
	protected bool FillMembers(List<ServerUnit> members)
	{
		// One scratch member is reused to run the validators; the group gets fresh entries through
		// Join or JoinMovementGroup.
		MovementMember movementMember = new MovementMember(null);
		int waterCount = 0;
		int landCount = 0;
		for (int i = 0; i < members.Count; i++)
		{
			movementMember.unit = members[i];
			if (this.IsValidMember(movementMember))
			{
				if (movementMember.unit.IsWaterVehicle())
				{
					waterCount++;
					if (!movementMember.unit.IsWatercraft())
					{
						landCount++;
					}
				}
				else
				{
					landCount++;
				}
			}
		}
		// Ties go to water: with 2 ships, 1 amphibious vehicle and 1 tank, water is 3 and land is
		// 2, so the ships and the amphibious vehicle join and the tank is left out; with no valid
		// units both counts are 0 and only water vehicles are considered.
		bool useWaterUnits = landCount <= waterCount;
		for (int j = 0; j < members.Count; j++)
		{
			movementMember.unit = members[j];
			if (useWaterUnits)
			{
				if (!movementMember.unit.IsWaterVehicle())
				{
					continue;
				}
			}
			else if (movementMember.unit.IsWatercraft())
			{
				continue;
			}
			if (!this.IsValidMember(movementMember))
			{
				continue;
			}
			// Real groups take the unit out of its previous group and into this one through the
			// unit's methods; preview groups only add entries and leave the unit's group as it is.
			if (!this.isUsedOnlyForPrecalculation)
			{
				movementMember.unit.LeaveMovementGroup();
				movementMember.unit.JoinMovementGroup(this);
			}
			else
			{
				this.Join(movementMember.unit);
			}
		}
		if (!this.UpdateGroupCenter(allowCompression: true))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Speed limits are computed only when at least one member is valid.
	/// </summary>
	protected bool Create(List<ServerUnit> members)
	{
		if (!this.FillMembers(members))
		{
			return false;
		}
		this.UpdateStanceAndMaxSpeed();
		return true;
	}

	/// <summary>
	/// Fewer units per row for longer drags: with initialMaxUnitPerFormationRow 8,
	/// formationDragScaleFactor 0.5 and a minimum drag length of 10, a drag of 14 gives 8 - (int)2
	/// = 6, floored at minimumUnitPerFormationRow; shorter drags give 0, meaning no line formation.
	/// </summary>
	private int GetMaxUnitPerFormationRow(float dragLength)
	{
		FeedbackPrototype.FormationParams formationParams = (TerrainManager.Instance.isNavalLevel ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams);
		if (dragLength < formationParams.minimumDragLengthForFormations)
		{
			return 0;
		}
		int unitsPerRow = formationParams.initialMaxUnitPerFormationRow - (int)(formationParams.formationDragScaleFactor * (dragLength - formationParams.minimumDragLengthForFormations));
		return Mathf.Max(formationParams.minimumUnitPerFormationRow, unitsPerRow);
	}

	/// <summary>
	/// Drag length at which the row size reaches its minimum: with 8 initial, 2 minimum, factor 0.5
	/// and minimum length 10 this is 6 / 0.5 + 10 = 22.
	/// </summary>
	internal static float GetMaximumFormationDragLength()
	{
		FeedbackPrototype.FormationParams formationParams = (TerrainManager.Instance.isNavalLevel ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams);
		return (float)(formationParams.initialMaxUnitPerFormationRow - formationParams.minimumUnitPerFormationRow) / formationParams.formationDragScaleFactor + formationParams.minimumDragLengthForFormations;
	}

	/// <summary>
	/// Refreshes the target point, then picks the row size in priority order: none for a single
	/// member, 6 when formation is forced, the command's intParam when positive, otherwise a size
	/// from a human player's drag gesture. A positive row size builds a line formation; otherwise
	/// offsets are kept, shrunk for short human moves.
	/// </summary>
	protected void CreateCommand()
	{
		// For unit-target commands this may call Disband, which empties memberList.
		this.UpdateCommandTargetPoint(ref command.targetPoint);
		PlayerId player = PlayerId.Player1;
		if (this.memberList.Count > 0 && this.memberList[0].unit != null)
		{
			player = this.memberList[0].unit.state.player;
		}
		int maxUnitPerRow = 0;
		float dragLength = 0f;
		bool forceFormation = Utils.HasFlag(command.flags, CommandFlags.ForceGroupFormation);
		if (this.memberList.Count <= 1)
		{
			maxUnitPerRow = 0;
		}
		else if (forceFormation)
		{
			maxUnitPerRow = 6;
		}
		else if (command.intParam > 0)
		{
			maxUnitPerRow = command.intParam;
		}
		else if (DebugSettings.lineFormationsEnabled && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(player) && command.inputReleasePoint != Vector3.zero)
		{
			// The drag runs from the target point to the point where input was released.
			Vec2 dragVector = command.inputReleasePoint - command.targetPoint;
			dragLength = dragVector.magnitude;
			FeedbackPrototype.FormationParams formationParams = (TerrainManager.Instance.isNavalLevel ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams);
			if (dragLength > formationParams.minimumDragLengthForFormations)
			{
				maxUnitPerRow = this.GetMaxUnitPerFormationRow(dragLength);
			}
		}
		if (maxUnitPerRow > 0)
		{
			float scalingFactor = 1f;
			command.useLineFormation = true;
			// Offsets are recomputed without clamping to the compression radius before rows are
			// laid out.
			this.UpdateGroupCenter(allowCompression: false);
			this.CreateMoveCommand(command, scalingFactor, maxUnitPerRow, dragLength);
			return;
		}
		// A human move whose target lies within the group's radius, or a group with zero radius,
		// shrinks offsets to 35%: an offset of (10, 0) becomes (3.5, 0), tightening the group
		// around the target.
		Vec2 toTarget = (Vec2)command.targetPoint - groupCenter;
		if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(player) && ((toTarget.sqrMagnitude < this.radiusSqr && memberList.Count > 1) || this.radiusSqr == 0f))
		{
			this.CreateMoveCommand(command, 0.35f);
		}
		else
		{
			this.CreateMoveCommand(command);
		}
	}

	/// <summary>
	/// Getters below return neutral values when there is no command.
	/// </summary>
	internal Vector3 GetCommandPosition()
	{
		if (command != null)
		{
			return command.targetPoint;
		}
		return Vector3.zero;
	}

	internal CommandFlags GetCommandFlags()
	{
		if (command == null)
		{
			return CommandFlags.None;
		}
		return command.flags;
	}

	internal UnitCommandType GetCommandType()
	{
		if (command != null)
		{
			return command.commandType;
		}
		return UnitCommandType.Stop;
	}

	internal bool IsQueueOriginatedCommand()
	{
		if (command == null)
		{
			return false;
		}
		return Utils.HasFlag(command.flags, CommandFlags.GroupQueueOriginated);
	}

	/// <summary>
	/// True for the four attack-move command types.
	/// </summary>
	internal bool IsAttackMoveCommand()
	{
		if (command.commandType != UnitCommandType.AttackMoveOnPath && command.commandType != UnitCommandType.AttackMoveToPoint && command.commandType != UnitCommandType.AttackMoveToPointWithDir)
		{
			return command.commandType == UnitCommandType.AttackMoveWithBanzaiCharge;
		}
		return true;
	}

	/// <summary>
	/// Mirrors the group command's flags and target into each unit's state, or clears them when
	/// there is no command; entries without a unit are skipped.
	/// </summary>
	internal void UpdateCommandQueueStateForMembers()
	{
		foreach (MovementMember member in this.memberList)
		{
			if (!(member.unit == null))
			{
				if (command != null)
				{
					member.unit.state.movementGroupCommandFlags = command.flags;
					member.unit.state.movementGroupTargetPoint = command.targetPoint;
				}
				else
				{
					member.unit.state.movementGroupCommandFlags = CommandFlags.None;
					member.unit.state.movementGroupTargetPoint = Vector3.zero;
				}
			}
		}
	}

	/// <summary>
	/// ServerUpdate posts OnRemoveQueuedGroupCommandEvent for queue-originated commands once no
	/// member is moving.
	/// </summary>
	internal void SetCommandToQueueOriginated()
	{
		if (command != null)
		{
			command.flags |= CommandFlags.GroupQueueOriginated;
			UpdateCommandQueueStateForMembers();
		}
	}

	/// <summary>
	/// Re-evaluates a followed target and rebuilds the whole move only when
	/// DriverBase.CheckTargetChangeThreshold reports a large enough change; the rebuilt commands
	/// carry SuppressVoice.
	/// </summary>
	private void UpdateCommand()
	{
		Vector3 newTargetPoint = command.targetPoint;
		UpdateCommandTargetPoint(ref newTargetPoint);
		if (DriverBase.CheckTargetChangeThreshold(this.groupCenter, command.targetPoint, newTargetPoint))
		{
			// Compression is allowed again only for groups not in line formation, keeping
			// formation offsets unclamped.
			this.UpdateGroupCenter(allowCompression: !command.useLineFormation);
			if (command != null)
			{
				command.flags |= CommandFlags.SuppressVoice;
			}
			this.CreateCommand();
		}
	}

	/// <summary>
	/// Applies only to unit-target or range-interval commands. A lost target without a range
	/// interval disbands the group and leaves the point unchanged, and a range interval without a
	/// unit also keeps the point.
	/// </summary>
	protected void UpdateCommandTargetPoint(ref Vector3 targetPoint)
	{
		if (command.IncludesUnitTarget() || command.IsRangeInterval())
		{
			ServerUnit serverUnit = command.targetUnit;
			if (serverUnit == null && !command.IsRangeInterval())
			{
				Disband();
				return;
			}
			if (serverUnit != null)
			{
				targetPoint = serverUnit.ServerPosition;
			}
		}
	}

	/// <summary>
	/// Averages moving members into groupCenter, falling back to the average of stationary members,
	/// and returns false when no member is valid. It then refreshes every member's pos, offset and
	/// distSqr. Human-like groups recenter on the members within the compression radius, and when
	/// allowCompression is set they pull outliers in to that radius.
	/// </summary>
	protected bool UpdateGroupCenter(bool allowCompression)
	{
		unitCount = 0;
		groupCenter = Vec2.zero;
		int stationaryCount = 0;
		Vec2 stationaryCenter = Vec2.zero;
		float totalUnitSize = 0f;
		PlayerId player = PlayerId.Player1;
		bool isSkirmishAI = false;
		// Owner and skirmish-AI status are taken from the first member.
		if (memberList.Count > 0 && memberList[0] != null)
		{
			player = memberList[0].unit.state.player;
			isSkirmishAI = ((memberList[0].unit.unitGroup != null) ? memberList[0].unit.unitGroup.IsSkirmishAI() : false);
		}
		// Human-like behavior needs a human owner with actAsHuman already set, or a skirmish AI
		// group, and is off on naval levels.
		actAsHuman = ((MonoBehaviourSingleton<GameLogic>.instance.IsHuman(player) && actAsHuman) || isSkirmishAI) && !TerrainManager.Instance.isNavalLevel;
		for (int i = 0; i < memberList.Count; i++)
		{
			MovementMember movementMember = memberList[i];
			if (!this.IsValidMember(memberList[i]))
			{
				continue;
			}
			if (this.IsValidMovementMember(memberList[i]))
			{
				groupCenter += movementMember.unit.ServerPosition;
				unitCount++;
			}
			else
			{
				stationaryCenter += movementMember.unit.ServerPosition;
				stationaryCount++;
			}
			totalUnitSize += movementMember.unit.prototype.unitSize;
		}
		if (unitCount <= 0 && stationaryCount <= 0)
		{
			return false;
		}
		if (unitCount > 0)
		{
			groupCenter /= (float)unitCount;
		}
		else
		{
			groupCenter = stationaryCenter / (float)stationaryCount;
		}
		Vec2 compactCenter = Vec2.zero;
		int compactCount = 0;
		// At least 17, or 30% of the summed unit sizes: sizes totalling 40 give max(17, 12) = 17.
		float compressionRadius = Mathf.Max(17f, totalUnitSize * 0.3f);
		float compressionRadiusSqr = Utils.Sqr(compressionRadius);
		for (int j = 0; j < memberList.Count; j++)
		{
			MovementMember movementMember2 = memberList[j];
			movementMember2.pos = movementMember2.unit.ServerPosition;
			movementMember2.offset = movementMember2.pos - groupCenter;
			movementMember2.distSqr = movementMember2.offset.sqrMagnitude;
			if (actAsHuman)
			{
				if (movementMember2.distSqr <= compressionRadiusSqr)
				{
					if (movementMember2.distSqr > radiusSqr)
					{
						radiusSqr = movementMember2.distSqr;
					}
					compactCenter += movementMember2.unit.ServerPosition;
					compactCount++;
				}
			}
			else if (movementMember2.distSqr > radiusSqr)
			{
				radiusSqr = movementMember2.distSqr;
			}
		}
		// Only members within the radius define the recentered center, so one distant unit no
		// longer drags the group's target layout.
		if (actAsHuman)
		{
			if (compactCount > 0)
			{
				groupCenter = compactCenter / (float)compactCount;
			}
			for (int k = 0; k < memberList.Count; k++)
			{
				MovementMember movementMember3 = memberList[k];
				movementMember3.offset = movementMember3.pos - groupCenter;
				movementMember3.distSqr = movementMember3.offset.sqrMagnitude;
				// A member 30 away is moved to the same direction at distance 17, keeping its
				// bearing but losing the extra spread.
				if (movementMember3.distSqr > compressionRadiusSqr && allowCompression)
				{
					movementMember3.offset = movementMember3.offset.normalized * compressionRadius;
					movementMember3.distSqr = movementMember3.offset.sqrMagnitude;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Compares the direction to the target with the arithmetic mean of member yaws in degrees; a
	/// difference over 90 degrees with the target closer than 15 asks for reversing. Units facing 0
	/// with the target 10 behind reverse, but with the target 20 behind they turn.
	/// </summary>
	private bool ShouldAutoReverse(UnitCommand unitCommand)
	{
		Vec2 toTarget = (Vec2)unitCommand.targetPoint - groupCenter;
		Vec2 direction = toTarget.normalized;
		float averageYaw = 0f;
		for (int i = 0; i < memberList.Count; i++)
		{
			ServerUnit unit = memberList[i].unit;
			averageYaw += unit.ServerYaw.degrees;
		}
		averageYaw /= (float)memberList.Count;
		if (Angle.Abs(Angle.FromDir(direction) - Angle.FromDegrees(averageYaw)).degrees > 90f)
		{
			float maxReverseDistance = 15f;
			if (toTarget.magnitude < maxReverseDistance)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Copies the command, adds the arrival heading, and places the target at the scaled offset.
	/// Line formation offsets are already rotated by OrganizeLine; other offsets are turned by
	/// groupTurn about the vertical. Moving members then snap to the nearest valid free point and
	/// reserve it, and stationary members reserve their current spot, so members prepared later
	/// avoid both.
	/// </summary>
	private void PrepareMember(MovementMember mm, UnitCommand command, BlockMap blockMapToMarkDynamic, float scalingFactor = 1f)
	{
		UnitCommand unitCommand = UnitCommand.Duplicate(command);
		unitCommand.AddAlignment(arriveMemberHeading.degrees);
		Vector3 vector = scalingFactor * mm.offset;
		if (command.useLineFormation)
		{
			unitCommand.targetPoint += vector;
		}
		else
		{
			unitCommand.targetPoint += Quaternion.AngleAxis(groupTurn, Vector3.up) * vector;
		}
		float movementAllocationSize = GetMovementAllocationSize(mm.unit);
		if (this.IsValidMovementMember(mm))
		{
			BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(mm.unit, unitCommand.blockOverride);
			if (this.dynamicBlockMapToCheck != null)
			{
				movementFlags &= ~BlockMap.EBlockFlag.Dynamic;
			}
			unitCommand.targetPoint = FindNearestValidFormationPoint(command.targetPoint, unitCommand.targetPoint, mm.unit.prototype.unitSize, movementAllocationSize, movementFlags);
			// This reservation is temporary; UnmarkTemporaryBlockmapAllocations removes it at the
			// same point and size, which needs IsValidMovementMember to give the same answer in
			// both places.
			blockMapToMarkDynamic.MarkBlockmap(unitCommand.targetPoint, movementAllocationSize, BlockMap.EBlockFlag.Dynamic);
		}
		else
		{
			blockMapToMarkDynamic.MarkBlockmap(mm.unit.ServerPosition, movementAllocationSize, BlockMap.EBlockFlag.Dynamic);
		}
		// Elite ground vehicles are switched to ForceReverse when the command asks for that.
		if (command.reverseMode == ReverseMode.ForceReverseForEliteMembers && mm.unit.state.elite && mm.unit.IsGroundVehicle())
		{
			unitCommand.reverseMode = ReverseMode.ForceReverse;
		}
		mm.precalculatedUnitCommand = unitCommand;
	}

	/// <summary>
	/// Human-like groups reserve the unit size plus 1.5, capped at 8: size 3 gives 4.5 and size 7
	/// gives 8.
	/// </summary>
	private float GetMovementAllocationSize(ServerUnit unit)
	{
		if (actAsHuman)
		{
			return Mathf.Min(8f, unit.prototype.unitSize + 1.5f);
		}
		return unit.prototype.unitSize;
	}

	/// <summary>
	/// Formation is rotated for aligned line formations, or for groups that are not human-like on
	/// land levels.
	/// </summary>
	private bool ApplyFormationRotation(UnitCommand command)
	{
		return (command.IncludesAlignment() && command.useLineFormation) || (!actAsHuman && !TerrainManager.Instance.isNavalLevel);
	}

	/// <summary>
	/// Frontline vehicles and cruisers lead line formations.
	/// </summary>
	private static bool IsUnitFrontLiner(UnitPrototype up)
	{
		if (!up.IsFrontlineVehicle())
		{
			return up.watercraftType == WatercraftType.Cruiser;
		}
		return true;
	}

	/// <summary>
	/// Support vehicles and aircraft carriers go to the rear rows.
	/// </summary>
	private static bool IsUnitBackLiner(UnitPrototype up)
	{
		if (!up.IsSupportVehicle())
		{
			return up.watercraftType == WatercraftType.AircraftCarrier;
		}
		return true;
	}

	/// <summary>
	/// Expresses each member's offset, turned by groupTurn, in the arrival heading's right and
	/// forward axes. Members are then split into front, middle and back vehicles, infantry and
	/// medics, and vehicle rows are laid out front to back. Infantry restarts near the front and
	/// fills the gaps between vehicle rows before stacking further back. The width-to-depth ratio
	/// of the result sets formationMode.
	/// </summary>
	private void CreateLineFormation(float groupYaw, int maxUnitPerRow)
	{
		FeedbackPrototype.FormationParams formationParams = (TerrainManager.Instance.isNavalLevel ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams);
		Vec2 rightDir = Quaternion.AngleAxis(arriveGroupHeading.degrees + 90f, Vector3.up) * Vec2.forward;
		Vec2 forwardDir = Quaternion.AngleAxis(arriveGroupHeading.degrees, Vector3.up) * Vec2.forward;
		List<MovementMember> frontLiners = new List<MovementMember>();
		List<MovementMember> midLiners = new List<MovementMember>();
		List<MovementMember> backLiners = new List<MovementMember>();
		List<MovementMember> infantry = new List<MovementMember>();
		List<MovementMember> medics = new List<MovementMember>();
		for (int i = 0; i < memberList.Count; i++)
		{
			MovementMember movementMember = memberList[i];
			Vec2 rotatedOffset = Vec2.Rotate(movementMember.offset, groupTurn);
			// Dot products with the right and forward axes give each member's lateral and forward
			// coordinates in the arrival frame.
			movementMember.formationPositionX = rightDir.x * rotatedOffset.x + rightDir.z * rotatedOffset.z;
			movementMember.formationPositionZ = forwardDir.x * rotatedOffset.x + forwardDir.z * rotatedOffset.z;
			if (movementMember.unit.IsInfantry())
			{
				if (movementMember.unit.prototype.subtype == Subtype.Medic)
				{
					medics.Add(movementMember);
				}
				else
				{
					infantry.Add(movementMember);
				}
			}
			else if (IsUnitFrontLiner(movementMember.unit.prototype))
			{
				frontLiners.Add(movementMember);
			}
			else if (IsUnitBackLiner(movementMember.unit.prototype))
			{
				backLiners.Add(movementMember);
			}
			else
			{
				midLiners.Add(movementMember);
			}
		}
		float currentFormationZ = 0f;
		int numOfVehicleLines = 0;
		Vec2 size = Vec2.zero;
		float lineGap = formationParams.combatVerticalGapDistance;
		float infantryLineGap = formationParams.infantryGapDistance;
		// The gap passed with each role is the one used after that role's rows: combat gap after
		// front rows, vertical gap after middle rows, support gap after back rows.
		DistributeUnitsToLines(frontLiners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry: false, infantryLineGap, lineGap);
		lineGap = formationParams.verticalGapDistance;
		DistributeUnitsToLines(midLiners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry: false, infantryLineGap, lineGap);
		lineGap = formationParams.supportVerticalGapDistance;
		DistributeUnitsToLines(backLiners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry: false, infantryLineGap, lineGap);
		if (numOfVehicleLines > 0)
		{
			// With a vertical gap of 10, infantry starts at -5.5, halfway between the first two
			// vehicle rows, and OrganizeLine then steps it by one vehicle gap per vehicle row.
			currentFormationZ = (0f - formationParams.verticalGapDistance) / 2f - 0.5f;
		}
		else
		{
			currentFormationZ = 0f;
		}
		lineGap = formationParams.verticalGapDistance;
		// Infantry and medic rows hold three times as many units as vehicle rows.
		DistributeUnitsToLines(infantry, 3 * maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry: true, infantryLineGap, lineGap);
		DistributeUnitsToLines(medics, 3 * maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry: true, infantryLineGap, lineGap);
		// size holds the largest half-width and depth: half-width 10 and depth 10 give aspect 2,
		// which is Square because only values above 2 count as Line.
		if (size.z > 0f)
		{
			float aspect = size.x * 2f / size.z;
			if (aspect < 0.55f)
			{
				formationMode = FormationMode.Row;
			}
			else if (aspect > 2f)
			{
				formationMode = FormationMode.Line;
			}
			else
			{
				formationMode = FormationMode.Square;
			}
		}
		else
		{
			formationMode = FormationMode.Line;
		}
	}

	/// <summary>
	/// Sorts front to back and cuts the list into rows of maxUnitsPerRow, with a final partial row:
	/// 7 vehicles at 3 per row form rows of 3, 3 and 1 and raise numOfVehicleLines by 3.
	/// </summary>
	private void DistributeUnitsToLines(List<MovementMember> units, int maxUnitsPerRow, ref float currentFormationZ, ref int numOfVehicleLines, ref Vec2 size, bool isInfantry, float infantryLineGap, float lineGap)
	{
		units.Sort(formationPositionZComparer);
		List<MovementMember> currentLine = new List<MovementMember>();
		for (int i = 0; i < units.Count; i++)
		{
			MovementMember member = units[i];
			currentLine.Add(member);
			if (currentLine.Count != maxUnitsPerRow)
			{
				continue;
			}
			OrganizeLine(currentLine, maxUnitsPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry, infantryLineGap, lineGap);
			currentLine = new List<MovementMember>();
			if (!isInfantry)
			{
				numOfVehicleLines++;
			}
		}
		if (currentLine.Count > 0)
		{
			OrganizeLine(currentLine, maxUnitsPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry, infantryLineGap, lineGap);
			if (!isInfantry)
			{
				numOfVehicleLines++;
			}
		}
	}

	/// <summary>
	/// Orders the row along the axis its current offsets spread most on, so units keep their
	/// side-to-side order. Each then gets a slot centered on zero at the current depth, rotated by
	/// the arrival heading, and the depth advances for the next row.
	/// </summary>
	private void OrganizeLine(List<MovementMember> currentLine, int maxUnitsPerRow, ref float currentFormationZ, ref int numOfVehicleLines, ref Vec2 size, bool isInfantry, float infantryLineGap, float lineGap)
	{
		FeedbackPrototype.FormationParams formationParams = FeedbackPrototype.instance.formationParams;
		if (TerrainManager.Instance.isNavalLevel)
		{
			formationParams = FeedbackPrototype.instance.navalFormationParams;
			if (numOfVehicleLines > 0)
			{
				// On naval levels an extra gap is taken before each row once a vehicle row exists,
				// in addition to the gap after it.
				currentFormationZ -= lineGap;
			}
		}
		Vec2 extent = Vec2.zero;
		for (int i = 0; i < currentLine.Count; i++)
		{
			MovementMember movementMember = currentLine[i];
			extent.x += Mathf.Abs(movementMember.offset.x);
			extent.z += Mathf.Abs(movementMember.offset.z);
		}
		if (extent.z > extent.x)
		{
			// The sort direction flips with the arrival heading so slot order matches the units'
			// positions from the heading's point of view.
			offsetZComparer.inverse = arriveGroupHeading.degrees > 0f;
			currentLine.Sort(offsetZComparer);
		}
		else
		{
			offsetXComparer.inverse = arriveGroupHeading.degrees < -90f || arriveGroupHeading.degrees > 90f;
			currentLine.Sort(offsetXComparer);
		}
		for (int j = 0; j < currentLine.Count; j++)
		{
			MovementMember movementMember2 = currentLine[j];
			if (isInfantry)
			{
				// Infantry slots start half a row to the left: 4 soldiers with gap 2 get x = -4,
				// -2, 0, 2; odd slots sit 1 unit further forward, staggering the row.
				movementMember2.offset = new Vec2((float)j * formationParams.infantryGapDistance - 0.5f * (float)currentLine.Count * formationParams.infantryGapDistance, currentFormationZ);
				if (j % 2 == 1)
				{
					movementMember2.offset.z += 1f;
				}
			}
			else
			{
				// Vehicle slots are symmetric: 3 vehicles with gap 10 get x = -10, 0, 10.
				movementMember2.offset = new Vec2((float)j * formationParams.horizontalGapDistance - 0.5f * (float)(currentLine.Count - 1) * formationParams.horizontalGapDistance, currentFormationZ);
			}
			// Extents are measured before rotation, so formationMode describes the formation's own
			// shape.
			size.x = Mathf.Max(size.x, Mathf.Abs(movementMember2.offset.x));
			size.z = Mathf.Max(size.z, Mathf.Abs(movementMember2.offset.z));
			movementMember2.offset = Vec2.Rotate(movementMember2.offset, arriveGroupHeading.degrees);
		}
		if (isInfantry)
		{
			// Each infantry row placed while vehicle rows remain consumes one of them and steps by
			// the vehicle gap; once none remain, rows step by the infantry gap.
			if (numOfVehicleLines > 0)
			{
				currentFormationZ -= lineGap;
				numOfVehicleLines--;
			}
			else
			{
				currentFormationZ -= infantryLineGap;
			}
		}
		else
		{
			currentFormationZ -= lineGap;
		}
	}

	/// <summary>
	/// Chooses arrival headings, applying auto-reverse, and averages the turn needed from
	/// non-infantry yaws. It optionally builds a line formation, then prepares stationary members
	/// before moving ones so the fixed spots are reserved first. Movement flags are combined for
	/// one path search, the temporary reservations are removed, and unless this is a preview the
	/// group path is found and every member command is issued with OnMemberArrived attached.
	/// </summary>
	protected virtual void CreateMoveCommand(UnitCommand command, float scalingFactor = 1f, int maxUnitPerRow = 3, float dragVectorLength = 0f)
	{
		groupTurn = 0f;
		arriveMemberHeading = (command.IncludesAlignment() ? Angle.FromDegrees(command.direction) : Angle.FromDir((Vec2)command.targetPoint - groupCenter));
		// Sorting nearest-first gives central members first choice of target cells.
		memberList.Sort(movementComparer);
		if (!command.IncludesAlignment() && (this.ShouldAutoReverse(command) || command.reverseMode == ReverseMode.ForceReverse))
		{
			// This writes ForceReverse into the shared command, which PrepareMember then copies to
			// every member.
			command.reverseMode = ReverseMode.ForceReverse;
			arriveMemberHeading += Angle.FromDegrees(180f);
		}
		float averageYaw = 0f;
		if (this.ApplyFormationRotation(command))
		{
			int rotatingCount = 0;
			for (int i = 0; i < memberList.Count; i++)
			{
				MovementMember movementMember = memberList[i];
				if (this.IsValidMember(movementMember) && movementMember.unit.prototype.type != UnitType.Infantry)
				{
					groupTurn += (arriveMemberHeading - movementMember.unit.ServerYaw).degrees;
					averageYaw += movementMember.unit.ServerYaw.degrees;
					rotatingCount++;
				}
			}
			if (rotatingCount > 0)
			{
				groupTurn /= (float)rotatingCount;
				averageYaw /= (float)rotatingCount;
			}
			else if (memberList.Count > 0)
			{
				for (int j = 0; j < memberList.Count; j++)
				{
					ServerUnit unit = memberList[j].unit;
					groupTurn += arriveMemberHeading.degrees - unit.ServerYaw.degrees;
				}
				groupTurn /= (float)memberList.Count;
			}
			arriveGroupHeading = arriveMemberHeading;
		}
		else
		{
			groupTurn = 0f;
			arriveGroupHeading = Angle.Zero;
			expliciteGroupAlignment = true;
		}
		BlockMap blockMap = ((dynamicBlockMapToCheck == null) ? TerrainManager.Instance.surfaceMap.blockMap : dynamicBlockMapToCheck);
		// MapEdge starts in the mask, so the group path avoids it unless the command's
		// blockOverride clears it.
		BlockMap.EBlockFlag movementMask = BlockMap.EBlockFlag.MapEdge;
		BlockMap.EBlockFlag movingFlags = BlockMap.EBlockFlag.None;
		float size = 1f;
		if (command.useLineFormation)
		{
			this.CreateLineFormation(averageYaw, maxUnitPerRow);
		}
		for (int k = 0; k < memberList.Count; k++)
		{
			MovementMember movementMember2 = memberList[k];
			if (!this.IsValidMovementMember(movementMember2))
			{
				PrepareMember(movementMember2, command, blockMap, scalingFactor);
			}
		}
		for (int l = 0; l < memberList.Count; l++)
		{
			MovementMember movementMember3 = memberList[l];
			bool isMoving = false;
			if (this.IsValidMovementMember(movementMember3))
			{
				PrepareMember(movementMember3, command, blockMap, scalingFactor);
				isMoving = true;
			}
			movementMember3.shouldReceiveCommonPath = true;
			BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(movementMember3.unit, command.blockOverride);
			movementMask |= movementFlags;
			if (isMoving)
			{
				movingFlags |= movementFlags;
			}
			// Path width is the largest member size, at least 1.
			size = Mathf.Max(size, movementMember3.unit.prototype.unitSize);
		}
		if (actAsHuman)
		{
			// Restrictions present on moving members decide which other restriction flags are
			// dropped from the shared path mask.
			if ((movingFlags & BlockMap.EBlockFlag.RestrictInfantry) != 0)
			{
				movementMask &= ~(BlockMap.EBlockFlag.RestrictVehicle | BlockMap.EBlockFlag.RestrictWatercraft);
			}
			else if ((movingFlags & BlockMap.EBlockFlag.RestrictWatercraft) != 0)
			{
				movementMask &= ~BlockMap.EBlockFlag.RestrictVehicle;
			}
		}
		// Reservations only spaced targets during this computation and are removed before
		// pathfinding and before units get their commands.
		this.UnmarkTemporaryBlockmapAllocations(blockMap);
		if (!isUsedOnlyForPrecalculation)
		{
			Path path = new Path();
			FindGroupPath(path, groupCenter, (Vec2)command.targetPoint, size, movementMask & ~command.blockOverride);
			int count = groupPath.Count;
			// With fewer than two path points no member command is issued.
			if (count >= 2)
			{
				leaveLock = true;
				for (int m = 0; m < memberList.Count; m++)
				{
					MovementMember movementMember4 = memberList[m];
					if (!movementMember4.shouldReceiveCommonPath)
					{
						continue;
					}
					if (this.IsValidMovementMember(movementMember4))
					{
						// The member's offset from the group target is turned back by the arrival
						// heading, giving it in the formation's own frame.
						Vec2 memberOffset = movementMember4.precalculatedUnitCommand.targetPoint - command.targetPoint;
						memberOffset = Vec2.Rotate(memberOffset, 0f - arriveGroupHeading.degrees);
						movementMember4.precalculatedUnitCommand.group = this;
						movementMember4.precalculatedUnitCommand.offset = memberOffset;
					}
					movementMember4.precalculatedUnitCommand.CompletionDelegate += OnMemberArrived;
					movementMember4.unit.ExecuteCommand(movementMember4.precalculatedUnitCommand, true);
				}
				leaveLock = false;
			}
		}
	}

	/// <summary>
	/// Runs the path search and, for human-like groups with at least two points, widens it for the
	/// formation. Formation width is the largest sideways member offset relative to the final
	/// direction. Long segments are subdivided, and at each point sideways probes clipped by the
	/// block map recenter the point and set how much of the width fits.
	/// </summary>
	protected void FindGroupPath(Path path, Vec2 from, Vec2 to, float size, BlockMap.EBlockFlag blockFlags)
	{
		profileFindPath.Begin();
		path.FindPath(from, to, size, -1f, blockFlags);
		groupPath = path.vectorPath;
		int count = groupPath.Count;
		if (actAsHuman && count > 1)
		{
			Vec2 moveDir = to - from;
			Vec2 headingDir = arriveGroupHeading.ToDir();
			// Movement against the arrival heading, for example backing into place, sets
			// mirroredMovement.
			mirroredMovement = Vec2.Dot(moveDir, headingDir) < 0f;
			formationWidth = 0f;
			Vec2 endDir = GetPathDir(count - 1).ToDir();
			endDir.Normalize();
			Vec2 side = Vec2.Perpendicular(endDir);
			for (int i = 0; i < memberList.Count; i++)
			{
				MovementMember movementMember = memberList[i];
				if (movementMember.shouldReceiveCommonPath && this.IsValidMovementMember(movementMember))
				{
					float lateral = Mathf.Abs(Vec2.Dot(movementMember.offset, side));
					formationWidth = Mathf.Max(formationWidth, lateral);
				}
			}
			if (formationWidth > 0f)
			{
				Vec2 previous = groupPath[0];
				List<Vec2> refinedPath = new List<Vec2>();
				refinedPath.Add(previous);
				for (int j = 1; j < count; j++)
				{
					Vec2 next = groupPath[j];
					Vec2 segment = next - previous;
					float magnitude = segment.magnitude;
					if (magnitude > routeResolution)
					{
						// A 30-long segment gives floor(30 / 13.5) = 2 inserted points at 10 and
						// 20.
						int subdivisions = Mathf.FloorToInt(magnitude / routeResolution);
						float step = 1f / (float)(subdivisions + 1);
						Vec2 delta = next - previous;
						for (int k = 0; k < subdivisions; k++)
						{
							refinedPath.Add(previous + (float)(k + 1) * step * delta);
						}
					}
					previous = next;
					refinedPath.Add(previous);
				}
				groupPath = refinedPath;
				pathWidthScale = new float[groupPath.Count];
				// The inverse is taken before the 1.25 scale, so an open path measures 2.5 width
				// spans and clamps to 1.
				float inverseWidth = 1f / formationWidth;
				formationWidth *= formationScanFactor;
				for (int l = 0; l < groupPath.Count; l++)
				{
					Vec2 heading = GetPathHeading(l);
					heading.Normalize();
					Vec2 sideDir = Vec2.Perpendicular(heading);
					Vec2 center = groupPath[l];
					Vec2 leftPoint = center + sideDir * formationWidth;
					Vec2 rightPoint = center - sideDir * formationWidth;
					leftPoint = TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(center, leftPoint, size, blockFlags);
					rightPoint = TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(center, rightPoint, size, blockFlags);
					groupPath[l] = (leftPoint + rightPoint) * 0.5f;
					// With width 8 the probes reach 10 per side; if the left is clipped at 4 and
					// the right stays at 10, the point moves 3 toward the open side and the scale
					// is 0.5 * 14 / 8 = 0.875.
					pathWidthScale[l] = Mathf.Clamp(0.5f * (rightPoint - leftPoint).magnitude * inverseWidth, 0.5f, 1f);
				}
			}
		}
		profileFindPath.End();
	}

	/// <summary>
	/// Heading wanted at a path node: the arrival heading for explicit alignment and the last node,
	/// the heading minus groupTurn at the start, otherwise the averaged segment direction, negated
	/// when mirrored; below two points it is Zero.
	/// </summary>
	internal Angle GetPathDir(int at)
	{
		if (expliciteGroupAlignment)
		{
			return arriveGroupHeading;
		}
		int count = groupPath.Count;
		if (count < 2)
		{
			return Angle.Zero;
		}
		if (at == 0)
		{
			return Angle.FromDegrees(arriveGroupHeading.degrees - groupTurn);
		}
		if (at >= count - 1)
		{
			return arriveGroupHeading;
		}
		return Angle.FromDir(GetSegmentHeading(at) * (mirroredMovement ? (-1f) : 1f));
	}

	/// <summary>
	/// End nodes return the unnormalized first or last segment vector; interior nodes return the
	/// averaged unit direction from GetSegmentHeading.
	/// </summary>
	internal Vec2 GetPathHeading(int at)
	{
		int count = groupPath.Count;
		if (count < 2)
		{
			return Vec2.forward;
		}
		if (at == 0)
		{
			return groupPath[at + 1] - groupPath[at];
		}
		if (at >= count - 1)
		{
			return groupPath[at] - groupPath[at - 1];
		}
		return GetSegmentHeading(at);
	}

	/// <summary>
	/// Returns 1 when no scale array exists or the index is out of range.
	/// </summary>
	internal float GetPathWidthScale(int at)
	{
		if (pathWidthScale == null)
		{
			return 1f;
		}
		if (at >= 0 && at < pathWidthScale.Length)
		{
			return pathWidthScale[at];
		}
		return 1f;
	}

	/// <summary>
	/// Averages the unit directions of the segments before and after node at, so at must have
	/// neighbors on both sides; a right-angle bend gives length about 0.707 and a full reversal
	/// gives zero.
	/// </summary>
	private Vec2 GetSegmentHeading(int at)
	{
		Vec2 result = groupPath[at] - groupPath[at - 1];
		result.Normalize();
		Vec2 result2 = groupPath[at + 1] - groupPath[at];
		result2.Normalize();
		return 0.5f * (result + result2);
	}

	private Vec2 GetRoutePoint(int index)
	{
		return groupPath[index];
	}

	private Vec2 GetSplinePoint(int index)
	{
		return groupSpline.GetVertebra(index).point;
	}

	/// <summary>
	/// Works in two steps: first it clips the line from the group target to the desired point at
	/// static blocks, ignoring Dynamic, then it searches near that point for a spot of allocation
	/// size clear of reservations. The result is then set at ground height.
	/// </summary>
	private Vector3 FindNearestValidFormationPoint(Vector3 from, Vector3 to, float unitSize, float allocationSize, BlockMap.EBlockFlag movementMask)
	{
		Path path = new Path();
		Vec2 point = path.ProjectToNearestValidPoint(from, to, unitSize, movementMask & ~BlockMap.EBlockFlag.Dynamic);
		point = path.FindNearestValidPoint(point, allocationSize, movementMask, dynamicBlockMapToCheck);
		return TerrainManager.AlignToGround(point);
	}

	/// <summary>
	/// Undoes the reservations made by PrepareMember at the same points and sizes.
	/// </summary>
	protected void UnmarkTemporaryBlockmapAllocations(BlockMap blockMap)
	{
		for (int i = 0; i < memberList.Count; i++)
		{
			MovementMember movementMember = memberList[i];
			float movementAllocationSize = GetMovementAllocationSize(movementMember.unit);
			if (this.IsValidMovementMember(movementMember))
			{
				blockMap.UnmarkBlockmap(movementMember.precalculatedUnitCommand.targetPoint, movementAllocationSize, BlockMap.EBlockFlag.Dynamic);
			}
			else
			{
				blockMap.UnmarkBlockmap(movementMember.unit.ServerPosition, movementAllocationSize, BlockMap.EBlockFlag.Dynamic);
			}
		}
	}

	/// <summary>
	/// Rotates offsets into the frame of the first vertebra's rib normal, then gives each member a
	/// command carrying the spline, its offset, the move mode's block override and flags, this
	/// group and the arrival callback. A spline without vertebrae issues nothing.
	/// </summary>
	private void CreatePath(UnitCommandType command, MoveMode moveMode)
	{
		if (groupSpline.GetVertebraCount() < 1)
		{
			return;
		}
		Vec2 ribNormal = Vec2.Perpendicular(groupSpline.GetVertebra(0).rib);
		Angle angle = Angle.FromDir(ribNormal);
		for (int i = 0; i < memberList.Count; i++)
		{
			memberList[i].offset = Vec2.Rotate(memberList[i].offset, 0f - angle.degrees);
			UnitCommand unitCommand = new UnitCommand(command);
			unitCommand.spline = groupSpline;
			unitCommand.offset = memberList[i].offset;
			unitCommand.blockOverride = UnitGroup.GetBlockOverride(moveMode);
			unitCommand.flags |= UnitGroup.GetCommandFlags(moveMode);
			unitCommand.group = this;
			unitCommand.CompletionDelegate += OnMemberArrived;
			memberList[i].precalculatedUnitCommand = unitCommand;
			memberList[i].unit.ExecuteCommand(memberList[i].precalculatedUnitCommand, true);
		}
	}

	/// <summary>
	/// Active means alive, not destroyed and not attached to a master unit.
	/// </summary>
	protected static bool IsActiveMemberImpl(MovementMember mm)
	{
		if (mm.unit != null && !mm.unit.isDestroyed && !mm.unit.isDead)
		{
			return !mm.unit.HasMasterUnit();
		}
		return false;
	}

	/// <summary>
	/// Valid also needs a driver that reports it can move.
	/// </summary>
	protected static bool IsValidMemberImpl(MovementMember mm)
	{
		if (IsActiveMemberImpl(mm) && mm.unit.currentDriver != null)
		{
			return mm.unit.currentDriver.CanMove();
		}
		return false;
	}

	/// <summary>
	/// Moving members must also not be independently stationary.
	/// </summary>
	protected static bool IsValidMovementMemberImpl(MovementMember mm)
	{
		if (IsValidMemberImpl(mm))
		{
			return !mm.unit.currentDriver.IsIndependentlyStationary();
		}
		return false;
	}

	/// <summary>
	/// Client variant reads the master unit from the unit state.
	/// </summary>
	protected static bool IsActiveMemberClientImpl(MovementMember mm)
	{
		if (mm.unit != null && !mm.unit.isDestroyed && !mm.unit.isDead)
		{
			return mm.unit.state.masterUnit == null;
		}
		return false;
	}

	/// <summary>
	/// Runs IsActiveMemberImpl, then asks the client unit whether it can move.
	/// </summary>
	protected static bool IsValidMemberClientImpl(MovementMember mm)
	{
		if (IsActiveMemberImpl(mm))
		{
			return mm.unit.clientUnit.CanMove();
		}
		return false;
	}

	/// <summary>
	/// Runs IsValidMemberImpl, then asks the client unit whether it can move independently.
	/// </summary>
	protected static bool IsValidMovementMemberClientImpl(MovementMember mm)
	{
		if (IsValidMemberImpl(mm))
		{
			return mm.unit.clientUnit.CanIndependentlyMove();
		}
		return false;
	}

	/// <summary>
	/// Empties the member list; unit-side references are not changed here.
	/// </summary>
	internal virtual void Disband()
	{
		memberList.Clear();
	}

	/// <summary>
	/// Only answers true when fighters exist and, if checkCombat is set, are fighting. The unit is
	/// projected onto the path from its start and the signed path distance from the fighters to the
	/// unit is compared with the unit's threshold. A skirmish tank with threshold 10 counts as in
	/// front only when more than 10 path units ahead.
	/// </summary>
	internal bool IsInFrontOfGroupFighters(ServerUnit u, bool checkCombat)
	{
		if (!hasFighters)
		{
			return false;
		}
		if (checkCombat && !isFighting)
		{
			return false;
		}
		if (!fighterCenterValid)
		{
			fighterCenterValid = true;
			fightersNode = 0;
			fightersParam = 0f;
			// The projection overwrites fightersCenter with its point on the path and caches node
			// and parameter until the next speed update.
			ProjectToPath(ref fightersCenter, ref fightersNode, ref fightersParam);
		}
		MovementMember movementMember = memberList.Find((MovementMember me) => me.unit == u);
		if (movementMember == null)
		{
			return false;
		}
		Vec2 point = u.ServerPosition;
		int nodeIndex = 0;
		float parameter = 0f;
		float groupOffset = ((movementMember.precalculatedUnitCommand != null) ? movementMember.precalculatedUnitCommand.offset.z : 0f);
		float memberOffsetOnPath = GetMemberOffsetOnPath(u, groupOffset);
		ProjectToPath(ref point, ref nodeIndex, ref parameter);
		float distance = DistanceOnPath(fightersNode, fightersParam, nodeIndex, parameter);
		return distance > memberOffsetOnPath;
	}

	/// <summary>
	/// Skirmish AI units use fixed distances by subtype; other units use their formation depth
	/// offset, kept non-negative for fighters and non-positive for others.
	/// </summary>
	private float GetMemberOffsetOnPath(ServerUnit unit, float groupOffset)
	{
		float result = 0f;
		if (unit.GetPlayer().SkirmishAIBehaviour != null)
		{
			switch (unit.prototype.subtype)
			{
			case Subtype.MediumTank:
			case Subtype.HeavyTank:
				result = 10f;
				break;
			case Subtype.SPAntiTank:
			case Subtype.SPArtillery:
			case Subtype.SPAA:
			case Subtype.TowedAntiTank:
			case Subtype.TowedArtillery:
				result = 5f;
				break;
			case Subtype.LightTank:
			case Subtype.AA:
			case Subtype.Transporter:
				result = 0f;
				break;
			case Subtype.Repair:
			case Subtype.Supply:
				result = -10f;
				break;
			default:
				if (unit.IsInfantry())
				{
					result = 5f;
				}
				else
				{
					result = -10f;
				}
				break;
			}
		}
		else
		{
			result = ((!unit.IsFighter()) ? Mathf.Min(0f, groupOffset) : Mathf.Max(0f, groupOffset));
		}
		return result;
	}

	/// <summary>
	/// Skips scatter commands. The first pass over moving members records whether all lie or all
	/// have damaged engines and gathers fighter positions, preferring fighting ones during attack
	/// moves. The second pass takes speed from members with towingMode 0 that are not lying, or not
	/// engine-damaged, unless all are. Convoys use the slowest effective speed; other groups use
	/// the slowest top speed times the average modifier.
	/// </summary>
	protected void UpdateStanceAndMaxSpeed()
	{
		if (command.commandType == UnitCommandType.Scatter)
		{
			return;
		}
		maxSpeed = float.PositiveInfinity;
		acceleration = float.PositiveInfinity;
		float minTopSpeed = float.PositiveInfinity;
		float minEffectiveSpeed = float.PositiveInfinity;
		float modifierSum = 0f;
		int speedCount = 0;
		bool allLying = true;
		bool allEngineDamaged = true;
		int fighterCount = 0;
		int fightingCount = 0;
		Vec2 fightingCenter = Vec2.zero;
		fightersCenter = Vec2.zero;
		hasFighters = false;
		isFighting = false;
		fighterCenterValid = false;
		for (int i = 0; i < memberList.Count; i++)
		{
			MovementMember movementMember = memberList[i];
			if (!this.IsValidMovementMember(movementMember))
			{
				continue;
			}
			if (movementMember.unit.GetStance() != UnitState.Stance.Lying)
			{
				allLying = false;
			}
			if (!movementMember.unit.state.engineDamaged)
			{
				allEngineDamaged = false;
			}
			if (movementMember.unit.IsFighter())
			{
				fighterCount++;
				fightersCenter += movementMember.unit.ServerPosition;
				if (movementMember.unit.IsFighting())
				{
					fightingCount++;
					fightingCenter += movementMember.unit.ServerPosition;
				}
			}
		}
		if (this.command.IsAttackMove())
		{
			if (fightingCount > 0)
			{
				isFighting = true;
				fighterCount = fightingCount;
				fightersCenter = fightingCenter;
			}
			// hasFighters is only set for attack moves, so IsInFrontOfGroupFighters answers false
			// otherwise.
			if (fighterCount > 0)
			{
				hasFighters = true;
				fightersCenter /= (float)fighterCount;
			}
		}
		for (int j = 0; j < memberList.Count; j++)
		{
			MovementMember movementMember2 = memberList[j];
			if (!this.IsValidMovementMember(movementMember2) || movementMember2.unit.prototype.towingMode != 0)
			{
				continue;
			}
			if ((movementMember2.unit.GetStance() != UnitState.Stance.Lying || allLying) && (!movementMember2.unit.state.engineDamaged || allEngineDamaged))
			{
				float topSpeed = float.PositiveInfinity;
				float memberAcceleration = float.PositiveInfinity;
				float speedModifier = 1f;
				DriverBase currentDriver = movementMember2.unit.currentDriver;
				if (currentDriver != null)
				{
					topSpeed = currentDriver.GetNaturalTopSpeed();
					speedModifier = currentDriver.GetSpeedModifiers(movementMember2.unit.ServerPosition, topSpeed);
					memberAcceleration = currentDriver.GetAcceleration(true);
				}
				if (speedModifier > 0f && topSpeed > 0f)
				{
					minTopSpeed = Mathf.Min(minTopSpeed, topSpeed);
					minEffectiveSpeed = Mathf.Min(minEffectiveSpeed, topSpeed * speedModifier);
					modifierSum += speedModifier;
					speedCount++;
					if (memberAcceleration > 0f)
					{
						acceleration = Mathf.Min(acceleration, memberAcceleration);
					}
				}
			}
		}
		if (speedCount > 0)
		{
			if (mode == Mode.Convoy)
			{
				maxSpeed = minEffectiveSpeed;
			}
			else
			{
				// Speeds 10 and 6 with modifiers 1 and 0.5 give 6 * 1.5 / 2 = 4.5; a convoy would
				// get min(10, 3) = 3.
				maxSpeed = minTopSpeed * modifierSum / (float)speedCount;
			}
		}
	}

	/// <summary>
	/// Draws a ghost for each member at its prepared target, or at its current position when it
	/// stays put. For naval-driver units it also collects a path: the live path from driver state
	/// while alt is held without dragging, otherwise the first Dubins path from current to target
	/// pose. All collected paths are drawn at the end.
	/// </summary>
	internal void ShowGhostMembers(float alpha = 1f)
	{
		profileShowGhost.Begin();
		Material ghostMaterial = MetaGameSingleton<InGameUI>.instance.ghostMaterial;
		MaterialPropertyBlock ghostMaterialProperties = MetaGameSingleton<InGameUI>.instance.ghostMaterialProperties;
		ghostMaterialProperties.SetFloat("_Alpha", alpha);
		List<NavalPath> navalPaths = new List<NavalPath>();
		bool altKeyPressed = MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
		for (int i = 0; i < memberList.Count; i++)
		{
			MovementMember movementMember = memberList[i];
			// Members without a prepared command have no ghost and no path.
			if (movementMember == null || movementMember.unit == null || movementMember.precalculatedUnitCommand == null)
			{
				continue;
			}
			Vector3 targetPos = (this.IsValidMovementMember(movementMember) ? movementMember.precalculatedUnitCommand.targetPoint : movementMember.unit.ServerPosition);
			Ghost.DrawGhost(movementMember.unit, targetPos, movementMember.precalculatedUnitCommand.direction, ghostMaterial, ghostMaterialProperties);
			if (movementMember.unit.currentDriver.prototype.type != DriverType.NavalDriver)
			{
				continue;
			}
			NavalPath navalPath = new NavalPath();
			if (altKeyPressed && (GameInput.DragModes)MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragModes.NONE)
			{
				if (movementMember.unit.currentDriver.currentCommand != null)
				{
					navalPath.path = movementMember.unit.state.currentDriverState.currentPath;
					navalPath.currentManeuver = movementMember.unit.state.currentDriverState.currentManeuver;
					navalPath.currentManeuverParameter = movementMember.unit.state.currentDriverState.currentManeuverParameter;
					navalPath.currentPos = movementMember.unit.ServerPosition;
					navalPaths.Add(navalPath);
				}
				continue;
			}
			Angle angle = movementMember.unit.ServerYaw;
			// A reversing ship is planned with both headings turned 180 degrees, so the curve is
			// laid out as if driving stern first.
			if (movementMember.precalculatedUnitCommand.reverseMode == ReverseMode.ForceReverse)
			{
				angle += Angle.FromDegrees(180f);
			}
			Angle to = Angle.FromDegrees(movementMember.precalculatedUnitCommand.direction);
			if (movementMember.precalculatedUnitCommand.reverseMode == ReverseMode.ForceReverse)
			{
				to += Angle.FromDegrees(180f);
			}
			List<OneDubinsPath> dubinsPaths = new DubinsGeneratePaths().GetAllDubinsPaths(movementMember.unit.ServerPosition, angle, targetPos, to, movementMember.unit.currentDriver.prototype.turnRadius);
			if (dubinsPaths != null && dubinsPaths.Count > 0)
			{
				navalPath.path = dubinsPaths[0];
				navalPaths.Add(navalPath);
			}
		}
		DrawNavalPaths(navalPaths, alpha);
		profileShowGhost.End();
	}

	/// <summary>
	/// Ensures one mesh per path and rebuilds each from the three Dubins segments, sampling turning
	/// segments 20 times and straight or drifting ones 100 times. The goal is appended, with UV v
	/// as running arc length, and consecutive vertices are joined as line pairs. Opacity comes from
	/// the vertex colors, while the material property stays at 1.
	/// </summary>
	private void DrawNavalPaths(List<NavalPath> paths, float alpha)
	{
		Profiler.BeginSample("MovementGroup.DrawNavalPaths");
		while (navalPathMeshes.Count < paths.Count)
		{
			navalPathMeshes.Add(new Mesh
			{
				name = "NavalPathMesh_" + navalPathMeshes.Count
			});
		}
		for (int i = 0; i < paths.Count; i++)
		{
			OneDubinsPath path = paths[i].path;
			int currentManeuver = paths[i].currentManeuver;
			float currentManeuverParameter = paths[i].currentManeuverParameter;
			navalPathVertices.Clear();
			navalPathUVs.Clear();
			navalPathColors.Clear();
			navalPathIndices.Clear();
			Vec2 sourceBegin = path.startPos;
			float arclen = 0f;
			Angle heading;
			float startAngle;
			// A drifting first segment starts on the straight heading toward the goal instead of
			// the start heading.
			if (path.pathType == DubinsPathType.Drift)
			{
				heading = Angle.FromDir(path.goalPos - path.startPos);
				startAngle = heading.radian;
			}
			else
			{
				startAngle = path.startHeading;
			}
			float sourceAngle = startAngle;
			float segmentCount;
			float segmentStep;
			if (path.pathType != DubinsPathType.Drift)
			{
				segmentCount = 20f;
				segmentStep = path.length1 / segmentCount;
			}
			else
			{
				segmentCount = 100f;
				segmentStep = path.length1 / segmentCount;
			}
			DubinsMath.AddCoordinatesToPath(ref sourceBegin, ref arclen, ref sourceAngle, path.turningRadius, navalPathVertices, navalPathUVs, segmentStep, segmentCount, 0, currentManeuver, currentManeuverParameter, path.pathType != DubinsPathType.Drift, path.segment1TurningRight);
			if (path.segment2Turning)
			{
				segmentCount = 20f;
				segmentStep = path.length2 / segmentCount;
			}
			else
			{
				segmentCount = 100f;
				segmentStep = path.length2 / segmentCount;
			}
			DubinsMath.AddCoordinatesToPath(ref sourceBegin, ref arclen, ref sourceAngle, path.turningRadius, navalPathVertices, navalPathUVs, segmentStep, segmentCount, 1, currentManeuver, currentManeuverParameter, path.segment2Turning, path.segment2TurningRight);
			segmentCount = 20f;
			segmentStep = path.length3 / segmentCount;
			DubinsMath.AddCoordinatesToPath(ref sourceBegin, ref arclen, ref sourceAngle, path.turningRadius, navalPathVertices, navalPathUVs, segmentStep, segmentCount, 2, currentManeuver, currentManeuverParameter, sourceTurning: true, path.segment3TurningRight);
			navalPathVertices.Add(new Vec2(path.goalPos.x, path.goalPos.z));
			arclen += Vector3.Distance(navalPathVertices[navalPathVertices.Count - 1], path.goalPos);
			navalPathUVs.Add(new Vector2(0.5f, arclen));
			Color32 color = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(alpha * 255f));
			int j = 0;
			for (int count = navalPathVertices.Count; j < count; j++)
			{
				navalPathColors.Add(color);
				// Five vertices give index pairs 0-1, 1-2, 2-3 and 3-4.
				if (j > 0)
				{
					navalPathIndices.Add(j - 1);
					navalPathIndices.Add(j);
				}
			}
			Mesh mesh = navalPathMeshes[i];
			mesh.Clear();
			mesh.SetVertices(navalPathVertices);
			mesh.SetUVs(0, navalPathUVs);
			mesh.SetColors(navalPathColors);
			mesh.SetIndices(navalPathIndices.ToArray(), MeshTopology.Lines, 0);
			mesh.UploadMeshData(markNoLongerReadable: false);
			if (navalPathMaterialProperties == null)
			{
				navalPathMaterialProperties = new MaterialPropertyBlock();
			}
			navalPathMaterialProperties.SetFloat("_Alpha", 1f);
			// Graphics.DrawMesh renders only for the current frame, so this runs each frame the
			// preview is shown.
			Graphics.DrawMesh(mesh, Matrix4x4.identity, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterial, 0, null, 0, navalPathMaterialProperties);
		}
		Profiler.EndSample();
	}

	/// <summary>
	/// Places every member at its prepared target and direction; each member needs a prepared
	/// command.
	/// </summary>
	internal void InitFormation()
	{
		for (int i = 0; i < memberList.Count; i++)
		{
			memberList[i].unit.ServerPosition = memberList[i].precalculatedUnitCommand.targetPoint;
			memberList[i].unit.ServerYaw = Angle.FromDegrees(memberList[i].precalculatedUnitCommand.direction);
		}
	}

	/// <summary>
	/// Returns true when the group has finished. Members that can no longer move leave, the command
	/// and speed limits are refreshed, and arrival states are scanned. An empty group counts as
	/// finished.
	/// </summary>
	internal virtual bool ServerUpdate()
	{
		if (memberList.Count <= 0)
		{
			return true;
		}
		// Iterating from the end keeps the remaining indices valid if leaving removes the entry.
		for (int i = memberList.Count - 1; i >= 0; i--)
		{
			if (!this.IsValidMovementMember(memberList[i]))
			{
				memberList[i].unit.LeaveMovementGroup();
			}
		}
		UpdateCommand();
		UpdateStanceAndMaxSpeed();
		bool anyMoving = false;
		bool anyArrived = false;
		foreach (MovementMember member in memberList)
		{
			if (member.hasArrived)
			{
				anyArrived = true;
			}
			else
			{
				anyMoving = true;
			}
			// Once both an arrived and a moving member are seen, nothing more can change the
			// result.
			if (anyArrived && anyMoving)
			{
				break;
			}
		}
		if (anyArrived && FirstArrivedDelegate != null)
		{
			FirstArrivedDelegate(unitGroup);
			FirstArrivedDelegate = null;
		}
		if (!anyMoving && CompletionDelegate != null)
		{
			CompletionDelegate(unitGroup);
		}
		// The queued-command removal event is posted for the first member's unit on every update
		// in which no member is moving.
		if (!anyMoving && IsQueueOriginatedCommand() && memberList.Count > 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveQueuedGroupCommandEvent(memberList[0].unit));
		}
		return !anyMoving;
	}

	/// <summary>
	/// Non-movement commands are ignored; every entry for the executing unit is marked arrived.
	/// </summary>
	internal void OnMemberArrived(ServerUnit executor, UnitCommand command)
	{
		if (!command.IsMovementType())
		{
			return;
		}
		for (int i = 0; i < memberList.Count; i++)
		{
			ServerUnit unit = memberList[i].unit;
			if (unit == executor)
			{
				memberList[i].hasArrived = true;
			}
		}
	}

	/// <summary>
	/// Projects onto groupPath, or onto the spline when set, searching forward from the given node;
	/// with fewer than two nodes the point and index are left unchanged.
	/// </summary>
	internal void ProjectToPath(ref Vec2 point, ref int nodeIndex, ref float parameter)
	{
		if (groupSpline == null)
		{
			int count = ((groupPath != null) ? groupPath.Count : 0);
			if (count > 1)
			{
				if (getRoutePoint == null)
				{
					getRoutePoint = GetRoutePoint;
				}
				point = ProjectPointToRoute(point, groupPath[count - 1], count, getRoutePoint, ref nodeIndex, ref parameter);
			}
		}
		else
		{
			int vertebraCount = groupSpline.GetVertebraCount();
			if (vertebraCount > 1)
			{
				if (getSplinePoint == null)
				{
					getSplinePoint = GetSplinePoint;
				}
				point = ProjectPointToRoute(point, groupSpline.GetVertebra(vertebraCount - 1).point, vertebraCount, getSplinePoint, ref nodeIndex, ref parameter);
			}
		}
	}

	/// <summary>
	/// Projects the center onto the path from its start, then sums segment lengths from the node
	/// ending the matched segment to the last node; the part of the matched segment before that
	/// node is not included, and a point past the end gives 0.
	/// </summary>
	internal float EstimateGroupPathDistance(Vec2 currentCenter)
	{
		if (groupPath == null)
		{
			return 0f;
		}
		int segmentIndex = 0;
		float segmentParameter = 0f;
		if (getRoutePoint == null)
		{
			getRoutePoint = GetRoutePoint;
		}
		ProjectPointToRoute(currentCenter, groupPath[groupPath.Count - 1], groupPath.Count, getRoutePoint, ref segmentIndex, ref segmentParameter);
		float distance = 0f;
		int i = segmentIndex;
		for (int last = groupPath.Count - 1; i < last; i++)
		{
			distance += (groupPath[i] - groupPath[i + 1]).magnitude;
		}
		return distance;
	}

	/// <summary>
	/// Signed path distance from (i1, f1) to (i2, f2), where index i names the segment ending at
	/// node i and f is the fraction along it; reversed order gives a negative result. On nodes at x
	/// = 0, 10, 20, 30, (1, 0.5) to (3, 0.25) gives 5 + 10 + 2.5 = 17.5.
	/// </summary>
	internal float DistanceOnPath(int i1, float f1, int i2, float f2)
	{
		int nodeCount = ((groupSpline != null) ? groupSpline.GetVertebraCount() : ((groupPath != null) ? groupPath.Count : 0));
		if (nodeCount <= 1)
		{
			return 0f;
		}
		float sign = 1f;
		if (i1 > i2 || (i1 == i2 && f1 > f2))
		{
			sign = -1f;
			Utils.Swap(ref i1, ref i2);
			Utils.Swap(ref f1, ref f2);
		}
		if (i1 >= nodeCount || i2 == 0)
		{
			return 0f;
		}
		// An index past the last node, as ProjectPointToRoute returns beyond the route end, is
		// clamped to the end of the last segment.
		if (i2 >= nodeCount)
		{
			i2 = nodeCount - 1;
			f2 = 1f;
		}
		float distance = 0f;
		if (groupSpline == null)
		{
			List<Vec2> list = groupPath;
			if (i1 == i2)
			{
				Segment segment = new Segment(list[i1 - 1], list[i1]);
				Vec2 delta = segment.Project(f2) - segment.Project(f1);
				return delta.magnitude * sign;
			}
			if (i1 > 0)
			{
				Segment segment2 = new Segment(list[i1 - 1], list[i1]);
				Vec2 remaining = list[i1] - segment2.Project(f1);
				distance = remaining.magnitude;
			}
			Segment segment3 = new Segment(list[i2 - 1], list[i2]);
			distance += (segment3.Project(f2) - list[i2 - 1]).magnitude;
			int j = i1;
			for (int last = i2 - 1; j < last; j++)
			{
				distance += (list[j + 1] - list[j]).magnitude;
			}
		}
		else
		{
			if (i1 == i2)
			{
				SplineData.Vertebra vertebra3 = groupSpline.GetVertebra(i1 - 1);
				SplineData.Vertebra vertebra4 = groupSpline.GetVertebra(i1);
				// Spline distances scale the difference of cumulative distance2D values linearly
				// by the fraction.
				return (vertebra4.distance2D - vertebra3.distance2D) * (f2 - f1);
			}
			SplineData.Vertebra vertebra = groupSpline.GetVertebra(i1);
			SplineData.Vertebra vertebra2 = groupSpline.GetVertebra(i2);
			if (i1 > 0)
			{
				SplineData.Vertebra vertebra5 = groupSpline.GetVertebra(i1 - 1);
				distance = (vertebra.distance2D - vertebra5.distance2D) * (1f - f1);
			}
			SplineData.Vertebra vertebra6 = groupSpline.GetVertebra(i2 - 1);
			distance += (vertebra2.distance2D - vertebra6.distance2D) * f2;
			if (i2 - 1 > i1)
			{
				distance += vertebra6.distance2D - vertebra.distance2D;
			}
		}
		return distance * sign;
	}

	/// <summary>
	/// Finds the closest point on segments from currentIndex onward, never searching backward, and
	/// updates index and parameter only on a strictly closer match. Points before a segment snap to
	/// its start with parameter 0, and points past it snap to its end with parameter 1. Past the
	/// last segment the result is endPoint with index routeLength; zero-length segments are
	/// skipped.
	/// </summary>
	internal static Vec2 ProjectPointToRoute(Vec2 startPoint, Vec2 endPoint, int routeLength, RoutePointRequester rpr, ref int currentIndex, ref float segmentParameter)
	{
		float bestDistance = float.MaxValue;
		Vec2 bestPoint = startPoint;
		Vec2 previous = rpr(currentIndex);
		for (int i = currentIndex + 1; i < routeLength; i++)
		{
			int index = i;
			Vec2 current = rpr(index);
			Segment segment = new Segment(previous, current);
			Vec2 segmentStart = previous;
			previous = current;
			if (segment.SegmentLength <= 0f)
			{
				continue;
			}
			float parameter = segment.WhereIsPointOnSegment(startPoint);
			float distance = float.MaxValue;
			Vec2 candidate = bestPoint;
			if (parameter < 0f || parameter > 1f)
			{
				if (parameter < 0f)
				{
					Vec2 toPoint = segmentStart - startPoint;
					distance = toPoint.magnitude;
					candidate = segmentStart;
					parameter = 0f;
				}
				else
				{
					distance = (current - startPoint).magnitude;
					if (index == routeLength - 1)
					{
						candidate = endPoint;
						index = routeLength;
						parameter = 0f;
					}
					else
					{
						candidate = current;
						parameter = 1f;
					}
				}
			}
			else
			{
				distance = Mathf.Abs(segment.PointLineDistance(startPoint));
				candidate = segment.Project(parameter);
			}
			if (distance < bestDistance)
			{
				currentIndex = index;
				segmentParameter = parameter;
				bestPoint = candidate;
				bestDistance = distance;
			}
		}
		return bestPoint;
	}

	/// <summary>
	/// Moves the deserialized Path's points into groupPath and clears the Path field.
	/// </summary>
	internal void InitAfterLoad()
	{
		if (groupPathOld != null)
		{
			groupPath = groupPathOld.vectorPath;
			groupPathOld = null;
		}
	}

	/// <summary>
	/// Sorts by distance from the center, rewrites grouped targets, then sends the scatter moves;
	/// both helpers loop over memberList, while the passed list supplies the sort, capacity and the
	/// first-member check.
	/// </summary>
	internal void CreateScatter(List<MovementMember> units)
	{
		units.Sort(formationOffsetComparer);
		CalcTargetPositionsToScattered(units);
		DoTheScatterMovements(units);
	}

	/// <summary>
	/// Runs only when the first unit's current command belongs to a group. Each member's current
	/// target is spread out, reserved and written back, and the reservations are removed
	/// afterwards, so they only space members within this pass.
	/// </summary>
	private void CalcTargetPositionsToScattered(List<MovementMember> units)
	{
		bool inGroup = units[0].unit.currentCommand.group != null;
		if (!inGroup)
		{
			return;
		}
		List<Vec2> markedPositions = new List<Vec2>(units.Count);
		foreach (MovementMember member in this.memberList)
		{
			Vec2 scatteredPos = CalcScatteredPos(member, member.unit.currentCommand.targetPoint);
			markedPositions.Add(scatteredPos);
			BlockAndSetNewTargetPos(member, scatteredPos);
		}
		UnblockScatterMap(markedPositions);
	}

	/// <summary>
	/// Spreads from current positions, shifts each unit's command offset by the displacement, stops
	/// cancellable commands, issues the scatter command with a reservation, and finally removes all
	/// reservations.
	/// </summary>
	internal void DoTheScatterMovements(List<MovementMember> units)
	{
		List<Vec2> markedPositions = new List<Vec2>(units.Count);
		foreach (MovementMember member in this.memberList)
		{
			Vec2 scatteredPos = CalcScatteredPos(member, member.pos);
			markedPositions.Add(scatteredPos);
			SetScatteredOffsetForCurrentCommand(member, scatteredPos);
			CancelCurrentCommandIfNeeded(member);
			BlockMapAndExecuteScatterCommand(member, scatteredPos);
		}
		UnblockScatterMap(markedPositions);
	}

	/// <summary>
	/// Issues an internal Stop first when the current command type is listed as cancellable.
	/// </summary>
	private void CancelCurrentCommandIfNeeded(MovementMember m)
	{
		if (m.unit.currentCommand != null && Array.IndexOf(cancellableCommands, m.unit.currentCommand.commandType) != -1)
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.Stop);
			unitCommand.flags = CommandFlags.Internal;
			m.unit.ExecuteCommand(unitCommand, true);
		}
	}

	private void BlockAndSetNewTargetPos(MovementMember m, Vec2 scatteredPos)
	{
		Vector3 targetPoint = TerrainManager.AlignToGround(scatteredPos);
		TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(scatteredPos, 4f, BlockMap.EBlockFlag.Dynamic);
		m.unit.currentCommand.targetPoint = targetPoint;
	}

	/// <summary>
	/// Steps outward along the member's offset direction in steps of 2, at most 10 times (20
	/// units), while the 4-radius area is reserved, then clips the result at barriers.
	/// </summary>
	private Vec2 CalcScatteredPos(MovementMember m, Vec2 startPos)
	{
		Vec2 position = startPos;
		int tries = 0;
		bool isFree = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(position, 4f, BlockMap.EBlockFlag.Dynamic);
		while (!isFree && tries < maxScatterTries)
		{
			isFree = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(position, 4f, BlockMap.EBlockFlag.Dynamic);
			position += m.offset.normalized * 4f * 0.5f;
			tries++;
		}
		position = GetPositionTillBarrierIfExists(m, startPos, position);
		return position;
	}

	/// <summary>
	/// Clips the move from start to target at infantry-restricted or deep-water cells, using the
	/// unit's prototype size.
	/// </summary>
	private Vec2 GetPositionTillBarrierIfExists(MovementMember m, Vec2 startPos, Vec2 scatteredPos)
	{
		BlockMap.EBlockFlag blockFlags = BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.DeepWater;
		return TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(startPos, scatteredPos, m.unit.prototype.size, blockFlags);
	}

	/// <summary>
	/// Skips a Stop command aimed at the origin. The offset before the first scatter is kept, and
	/// each scatter sets offset to it plus the new displacement: original (2, 0) moved by (0, 3)
	/// gives (2, 3), and a second scatter starts again from (2, 0).
	/// </summary>
	private void SetScatteredOffsetForCurrentCommand(MovementMember m, Vec2 scatteredPos)
	{
		if (m.unit.currentCommand.targetPoint != Vector3.zero || m.unit.currentCommand.commandType != UnitCommandType.Stop)
		{
			if (!m.unit.currentCommand.offsetChanged)
			{
				m.unit.currentCommand.originalOffset = m.unit.currentCommand.offset;
			}
			m.unit.currentCommand.offsetChanged = true;
			m.unit.currentCommand.offset = m.unit.currentCommand.originalOffset + (scatteredPos - m.pos);
		}
	}

	/// <summary>
	/// Scatter command with parameter 5 and the Flee flag; the target is reserved before executing.
	/// </summary>
	private void BlockMapAndExecuteScatterCommand(MovementMember m, Vec2 scatteredPos)
	{
		Vector3 targetPoint = TerrainManager.AlignToGround(scatteredPos);
		UnitCommand unitCommand = new UnitCommand(UnitCommandType.Scatter, targetPoint, 5f);
		unitCommand.flags |= CommandFlags.Flee;
		TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(scatteredPos, 4f, BlockMap.EBlockFlag.Dynamic);
		m.unit.ExecuteCommand(unitCommand, true);
	}

	/// <summary>
	/// Removes each reservation with the same radius of 4 used when marking.
	/// </summary>
	private void UnblockScatterMap(List<Vec2> markedPositions)
	{
		foreach (Vec2 markedPosition in markedPositions)
		{
			TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap(markedPosition, 4f, BlockMap.EBlockFlag.Dynamic);
		}
	}
}
