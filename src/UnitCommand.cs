/// <summary>
/// Describes one order for a server-side unit: a command type plus the target unit or point,
/// heading, tolerances, flags and callbacks that other code reads. Each constructor sets the type
/// and whichever targets its overload takes, and leaves every other field at its default. Clone and
/// Duplicate copy a command field by field, and only Clone carries the callback delegates.
/// AddAlignment is the only method that rewrites the type after construction. Most members are
/// predicates that sort the type, and a few flag bits, into categories; several build on each
/// other, so IsGroupActionType and CanBypassQueue both rest on IsSingularGroupActionType.
/// </summary>
public class UnitCommand
{
  public UnitCommandType commandType;
  public ServerUnit targetUnit;
  public UnityEngine.Vector3 targetPoint;
  /// <summary>
  /// Heading in degrees. The heading constructor stores heading.degrees here, and AddAlignment
  /// overwrites it.
  /// </summary>
  public float direction;
  public float arrivalTolerance;
  /// <summary>
  /// AddAlignment sets this to 5, and the heading constructor defaults it to 5. The other
  /// constructors leave it at 0 unless they are given a value.
  /// </summary>
  public float alignmentTolerance;
  public float range;
  /// <summary>
  /// Bit set read by the APCR, improved-HE, FirePower2, Reinforce, Instant, ForcedDirection,
  /// Dependent and Intro checks. An APCRAttack or ImprovedHEAttack bit makes a command of any type
  /// count as a singular group action.
  /// </summary>
  public CommandFlags flags;
  public CommandFlags2 flags2;
  public SplineData spline;
  public bool forceCommand;
  public int intParam;
  public int intParam2;
  public ReverseMode reverseMode;
  public BlockMap.EBlockFlag blockOverride;
  /// <summary>
  /// Neither Clone nor Duplicate copies this field or teamRequestType, so both copies start at
  /// their defaults.
  /// </summary>
  public bool isRestrictedResupplyCommand;
  public TeamRequestType teamRequestType;
  /// <summary>
  /// Clone and Duplicate do not carry the group over.
  /// </summary>
  internal MovementGroup group;
  /// <summary>
  /// The three per-unit callbacks receive the executing unit and this command. Clone copies them
  /// and Duplicate drops them.
  /// </summary>
  internal UnitCommand.UnitCommandDelegate CompletionDelegate;
  internal UnitCommand.UnitCommandDelegate ProcessStartDelegate;
  internal UnitCommand.UnitCommandDelegate FinalizeDelegate;
  /// <summary>
  /// Group-level callbacks use UnitGroup's delegate type. Like the per-unit ones, only Clone copies
  /// them.
  /// </summary>
  internal UnitGroup.CommandDelegate GroupCompletionDelegate;
  internal UnitGroup.CommandDelegate GroupFirstArrivedDelegate;
  /// <summary>
  /// Neither copy method transfers offset, originalOffset, offsetChanged or auxTarget, so a copy
  /// starts with these at their defaults.
  /// </summary>
  public Kite.Vec2 offset;
  public Kite.Vec2 originalOffset;
  public bool offsetChanged;
  public UnityEngine.Vector3 inputReleasePoint;
  public bool useLineFormation;
  public ServerUnit auxTarget;

  /// <summary>
  /// Without this assignment the type would be Default, which has the value 0. A bare command is a
  /// Stop instead.
  /// </summary>
  public UnitCommand() => commandType = UnitCommandType.Stop;

  public UnitCommand(UnitCommandType commandType) => this.commandType = commandType;

  public UnitCommand(UnitCommandType commandType, ServerUnit targetUnit)
  {
    this.commandType = commandType;
    this.targetUnit = targetUnit;
  }

  public UnitCommand(
    UnitCommandType commandType,
    ServerUnit targetUnit,
    float alignmentTolerance)
  {
    this.commandType = commandType;
    this.targetUnit = targetUnit;
    this.alignmentTolerance = alignmentTolerance;
  }

  public UnitCommand(UnitCommandType commandType, UnityEngine.Vector3 targetPoint)
  {
    this.commandType = commandType;
    this.targetPoint = targetPoint;
  }

  public UnitCommand(
    UnitCommandType commandType,
    UnityEngine.Vector3 targetPoint,
    float alignmentTolerance)
  {
    this.commandType = commandType;
    this.targetPoint = targetPoint;
    this.alignmentTolerance = alignmentTolerance;
  }

  /// <summary>
  /// Only the heading's degrees are kept. For example, a 90-degree heading with no tolerance
  /// argument gives direction 90 and alignmentTolerance 5.
  /// </summary>
  public UnitCommand(
    UnitCommandType commandType,
    UnityEngine.Vector3 targetPoint,
    Kite.Angle heading,
    float alignmentTolerance = 5)
  {
    this.commandType = commandType;
    this.targetPoint = targetPoint;
    this.direction = heading.degrees;
    this.alignmentTolerance = alignmentTolerance;
  }

  /// <summary>
  /// Copies the listed fields, including all five callback delegates, so the copy fires the same
  /// callbacks as the source. commandType comes from the source and replaces the parameterless
  /// constructor's Stop. Fields not named here stay at their defaults, for example group, offset,
  /// originalOffset, offsetChanged, auxTarget, teamRequestType and isRestrictedResupplyCommand.
  /// </summary>
  public static UnitCommand Clone(UnitCommand command)
  {
    return new UnitCommand
    {
      commandType = command.commandType,
      targetUnit = command.targetUnit,
      targetPoint = command.targetPoint,
      inputReleasePoint = command.inputReleasePoint,
      direction = command.direction,
      arrivalTolerance = command.arrivalTolerance,
      alignmentTolerance = command.alignmentTolerance,
      range = command.range,
      flags = command.flags,
      flags2 = command.flags2,
      spline = command.spline,
      forceCommand = command.forceCommand,
      intParam = command.intParam,
      intParam2 = command.intParam2,
      reverseMode = command.reverseMode,
      blockOverride = command.blockOverride,
      CompletionDelegate = command.CompletionDelegate,
      ProcessStartDelegate = command.ProcessStartDelegate,
      FinalizeDelegate = command.FinalizeDelegate,
      GroupCompletionDelegate = command.GroupCompletionDelegate,
      GroupFirstArrivedDelegate = command.GroupFirstArrivedDelegate,
      useLineFormation = command.useLineFormation
    };
  }

  /// <summary>
  /// Copies the same data fields as Clone but leaves out all five delegates. The copy therefore
  /// carries the order's data with no completion, start, finalize or group callbacks attached.
  /// </summary>
  public static UnitCommand Duplicate(UnitCommand command)
  {
    return new UnitCommand
    {
      commandType = command.commandType,
      targetUnit = command.targetUnit,
      targetPoint = command.targetPoint,
      inputReleasePoint = command.inputReleasePoint,
      direction = command.direction,
      arrivalTolerance = command.arrivalTolerance,
      alignmentTolerance = command.alignmentTolerance,
      range = command.range,
      flags = command.flags,
      flags2 = command.flags2,
      spline = command.spline,
      forceCommand = command.forceCommand,
      intParam = command.intParam,
      intParam2 = command.intParam2,
      reverseMode = command.reverseMode,
      blockOverride = command.blockOverride,
      useLineFormation = command.useLineFormation
    };
  }

  /// <summary>
  /// Only the six listed types need a target unit. For them a null targetUnit breaks out of the
  /// switch and the method returns false. Every other type is valid with no target,
  /// AttackUnitWithAPCR and FollowUnit included.
  /// </summary>
  public bool IsValid()
  {
    switch (commandType)
    {
      case UnitCommandType.AttackUnit:
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.DisarmMine:
        if (targetUnit == null)
          break;
        return true;
      default:
        return true;
    }
    return false;
  }

  /// <summary>
  /// Types whose handling uses direction and alignmentTolerance. Both with-direction types that
  /// AddAlignment can produce are in this list.
  /// </summary>
  public bool IncludesAlignment()
  {
    switch (commandType)
    {
      case UnitCommandType.MoveToPointWithDir:
      case UnitCommandType.AttackMoveToPointWithDir:
      case UnitCommandType.AttackTurnToDirInPlace:
      case UnitCommandType.AttackUnitAligned:
      case UnitCommandType.AttackUnitAlignOnly:
      case UnitCommandType.AttackGroundAligned:
      case UnitCommandType.AttackGroundAlignOnly:
      case UnitCommandType.AttackArea:
      case UnitCommandType.AttackLane:
      case UnitCommandType.RequestTow:
      case UnitCommandType.RequestRescueTow:
      case UnitCommandType.TurnToDir:
      case UnitCommandType.TurnToDirInPlace:
      case UnitCommandType.ExecuteRepair:
      case UnitCommandType.ExecuteAmmoResupply:
      case UnitCommandType.ExecuteFuelResupply:
      case UnitCommandType.AmmoSelfSupply:
      case UnitCommandType.ExecuteMedicineHeal:
      case UnitCommandType.DeployHeavyGun:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Turns a plain move into its with-direction form and stores the heading with a fixed 5-degree
  /// tolerance. For example, MoveToPoint with 45 becomes MoveToPointWithDir, with direction 45 and
  /// tolerance 5. Any type outside the three cases is left completely unchanged, and direction is
  /// not written either.
  /// </summary>
  public void AddAlignment(float direction)
  {
    switch (commandType)
    {
      case UnitCommandType.MoveToPoint:
        commandType = UnitCommandType.MoveToPointWithDir;
        this.direction = direction;
        alignmentTolerance = 5f;
        break;
      case UnitCommandType.AttackMoveToPoint:
        commandType = UnitCommandType.AttackMoveToPointWithDir;
        this.direction = direction;
        alignmentTolerance = 5f;
        break;
      case UnitCommandType.BackMoveToPoint:
        commandType = UnitCommandType.BackMoveToPoint;
        this.direction = direction;
        alignmentTolerance = 5f;
        break;
    }
  }

  /// <summary>
  /// This is an exclusion list: only the four turn-or-align-in-place types return false. Anything
  /// else counts as including movement, even Stop or Heal.
  /// </summary>
  public bool IncludesMovement()
  {
    switch (commandType)
    {
      case UnitCommandType.TurnToDirInPlace:
      case UnitCommandType.AttackUnitAlignOnly:
      case UnitCommandType.AttackGroundAlignOnly:
      case UnitCommandType.AttackTurnToDirInPlace:
        return false;
      default:
        return true;
    }
  }

  /// <summary>
  /// Move orders that a whole group carries out together; Scatter and DeployHeavyGun are included
  /// here.
  /// </summary>
  public bool IsGroupMovementType()
  {
    switch (commandType)
    {
      case UnitCommandType.MoveToPoint:
      case UnitCommandType.MoveToPointWithDir:
      case UnitCommandType.AttackMoveToPoint:
      case UnitCommandType.AttackMoveToPointWithDir:
      case UnitCommandType.BackMoveToPoint:
      case UnitCommandType.Scatter:
      case UnitCommandType.DeployHeavyGun:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Covers every singular group action, plus Default, AttackUnit, AttackGround and FollowUnit.
  /// </summary>
  public bool IsGroupActionType()
  {
    return IsSingularGroupActionType() || commandType == UnitCommandType.Default || commandType == UnitCommandType.AttackUnit || commandType == UnitCommandType.AttackGround || commandType == UnitCommandType.FollowUnit;
  }

  public bool IsGroupLandingType() => commandType == UnitCommandType.UnloadToPoint;

  /// <summary>
  /// The flags are checked before the type. An AttackUnit carrying the APCRAttack or
  /// ImprovedHEAttack bit therefore returns true, even though AttackUnit is not in the switch.
  /// UseSmokeGrenade qualifies through the instant check.
  /// </summary>
  public bool IsSingularGroupActionType()
  {
    if (IsAPCRAttack())
      return true;
    if (IsImprovedHEAttack() || IsInstantSingularGroupActionType())
      return true;
    switch (commandType)
    {
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.AttackUnitWithAPCR:
      case UnitCommandType.AttackUnitWithImprovedHE:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackGroundWithGrenade:
      case UnitCommandType.AttackGroundWithGrenadeAT:
      case UnitCommandType.AttackGroundWithSatchelCharge:
      case UnitCommandType.AttackGroundWithPanzerfaust:
      case UnitCommandType.AttackGroundWithSmokeGrenade:
      case UnitCommandType.LayMine:
      case UnitCommandType.DisarmMine:
      case UnitCommandType.DigIn:
      case UnitCommandType.LayTNT:
      case UnitCommandType.Heal:
      case UnitCommandType.Repair:
      case UnitCommandType.DeployBridge:
      case UnitCommandType.TransferSupply:
      case UnitCommandType.AmmoResupply:
      case UnitCommandType.FuelResupply:
      case UnitCommandType.RequestTow:
      case UnitCommandType.RequestRescueTow:
        return true;
      default:
        return false;
    }
  }

  public bool IsSelectiveGroupActionType() => commandType == UnitCommandType.LoadUnit;

  public bool IsInstantSingularGroupActionType()
  {
    return commandType == UnitCommandType.UseSmokeGrenade;
  }

  /// <summary>
  /// Same set as IsSingularGroupActionType, flag-based cases included.
  /// </summary>
  public bool CanBypassQueue() => IsSingularGroupActionType();

  /// <summary>
  /// True only for an AttackUnit or AttackGround that cannot bypass the queue itself. A plain
  /// AttackUnit gives true. With APCRAttack set, CanBypassQueue becomes true and this method
  /// returns false.
  /// </summary>
  public bool AllowsQueueBypass()
  {
    return !CanBypassQueue() && (commandType == UnitCommandType.AttackUnit || commandType == UnitCommandType.AttackGround);
  }

  /// <summary>
  /// Attacking while moving, including the banzai-charge move.
  /// </summary>
  public bool IsAttackMove()
  {
    switch (commandType)
    {
      case UnitCommandType.AttackMoveToPoint:
      case UnitCommandType.AttackMoveToPointWithDir:
      case UnitCommandType.AttackMoveOnPath:
      case UnitCommandType.AttackMoveWithBanzaiCharge:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Wider than the set that IsValid checks. Types such as FollowUnit, Heal and Tow appear here,
  /// yet IsValid accepts them with a null targetUnit.
  /// </summary>
  public bool IncludesUnitTarget()
  {
    switch (commandType)
    {
      case UnitCommandType.AttackUnit:
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.AttackUnitWithAPCR:
      case UnitCommandType.AttackUnitWithImprovedHE:
      case UnitCommandType.AttackUnitWithFirepower2:
      case UnitCommandType.AttackUnitAligned:
      case UnitCommandType.AttackUnitAlignOnly:
      case UnitCommandType.FollowUnit:
      case UnitCommandType.FollowUnitOnPath:
      case UnitCommandType.FollowUnitOnSpline:
      case UnitCommandType.LoadUnit:
      case UnitCommandType.ReturnToParentRepairUnit:
      case UnitCommandType.Heal:
      case UnitCommandType.RequestTow:
      case UnitCommandType.Tow:
      case UnitCommandType.RequestRescueTow:
      case UnitCommandType.RescueTow:
      case UnitCommandType.DisarmMine:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Area patrol and area attack are the only types treated as having no natural end.
  /// </summary>
  public bool IncludesInfiniteEnd()
  {
    switch (commandType)
    {
      case UnitCommandType.PatrolArea:
      case UnitCommandType.AttackArea:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Same as IncludesInfiniteEnd plus AttackLane.
  /// </summary>
  public bool IncludesPatrolActiveSegment()
  {
    switch (commandType)
    {
      case UnitCommandType.PatrolArea:
      case UnitCommandType.AttackArea:
      case UnitCommandType.AttackLane:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Tests flags against the flag value that UnitGroup returns for the Patrol move mode, so the
  /// result depends on the flags and not on the command type.
  /// </summary>
  public bool IsPatrollingCommand()
  {
    return Utils.HasFlag<CommandFlags>(flags, UnitGroup.GetCommandFlags(MoveMode.Patrol));
  }

  /// <summary>
  /// The warship orders DeployCargo, LaunchTorpedoes and StartFlakBarrage.
  /// </summary>
  public bool IsManualCommand()
  {
    switch (commandType)
    {
      case UnitCommandType.DeployCargo:
      case UnitCommandType.LaunchTorpedoes:
      case UnitCommandType.StartFlakBarrage:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Path and spline orders. IsSplineFollow below tests the two spline types within this set.
  /// </summary>
  public bool IncludesPath()
  {
    switch (commandType)
    {
      case UnitCommandType.MoveOnPath:
      case UnitCommandType.AttackMoveOnPath:
      case UnitCommandType.FollowUnitOnPath:
      case UnitCommandType.FollowSpline:
      case UnitCommandType.FollowUnitOnSpline:
        return true;
      default:
        return false;
    }
  }

  public bool IsSplineFollow()
  {
    return commandType == UnitCommandType.FollowSpline || commandType == UnitCommandType.FollowUnitOnSpline;
  }

  /// <summary>
  /// Every type except the hatch and offensive/defensive toggles returns true.
  /// </summary>
  internal bool BreaksGroupMovement()
  {
    return commandType != UnitCommandType.OpenHatch && commandType != UnitCommandType.CloseHatch && commandType != UnitCommandType.SetOffensive && commandType != UnitCommandType.SetDefensive;
  }

  /// <summary>
  /// Instance form of the static check below, applied to this command's type.
  /// </summary>
  internal bool IsMovementType() => UnitCommand.IsMovementType(commandType);

  /// <summary>
  /// This is not the complement of IncludesMovement. TurnToDirInPlace and AttackTurnToDirInPlace
  /// count here, while attacks such as AttackUnit and holds such as Stop do not.
  /// </summary>
  internal static bool IsMovementType(UnitCommandType type)
  {
    switch (type)
    {
      case UnitCommandType.MoveToPoint:
      case UnitCommandType.MoveToPointWithDir:
      case UnitCommandType.BackMoveToPoint:
      case UnitCommandType.AttackMoveToPoint:
      case UnitCommandType.AttackMoveToPointWithDir:
      case UnitCommandType.AttackMoveOnPath:
      case UnitCommandType.AttackTurnToDirInPlace:
      case UnitCommandType.MoveOnPath:
      case UnitCommandType.FollowSpline:
      case UnitCommandType.FollowLine:
      case UnitCommandType.FollowUnit:
      case UnitCommandType.FollowUnitOnPath:
      case UnitCommandType.FollowUnitOnSpline:
      case UnitCommandType.LoadUnit:
      case UnitCommandType.ReturnToParentRepairUnit:
      case UnitCommandType.TurnToDir:
      case UnitCommandType.TurnToDirInPlace:
      case UnitCommandType.DisarmMine:
      case UnitCommandType.AttackMoveWithBanzaiCharge:
      case UnitCommandType.Scatter:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Tests the Intro bit in flags.
  /// </summary>
  internal bool HasIntro() => (flags & CommandFlags.Intro) != 0;

  /// <summary>
  /// Static only: the aiming types for ground fire, torpedoes and flak.
  /// </summary>
  internal static bool IsAiming(UnitCommandType type)
  {
    switch (type)
    {
      case UnitCommandType.AimAtGround:
      case UnitCommandType.AimTorpedoes:
      case UnitCommandType.AimFlak:
        return true;
      default:
        return false;
    }
  }

  internal bool IsDirectional() => UnitCommand.IsDirectional(commandType);

  /// <summary>
  /// Only the torpedo aim and launch types count as directional.
  /// </summary>
  internal static bool IsDirectional(UnitCommandType type)
  {
    return type == UnitCommandType.AimTorpedoes || type == UnitCommandType.LaunchTorpedoes;
  }

  internal bool IsAttacking() => UnitCommand.IsAttacking(commandType);

  /// <summary>
  /// Includes the attack-moves, supply and repair executions, deploy orders, DisarmMine,
  /// ReinforceUnit and both banzai types. IsAttackingOnly below is this list with the attack-moves,
  /// AttackTurnToDirInPlace, DisarmMine, ReinforceUnit and banzai entries removed.
  /// </summary>
  internal static bool IsAttacking(UnitCommandType type)
  {
    switch (type)
    {
      case UnitCommandType.AttackUnit:
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.AttackUnitWithAPCR:
      case UnitCommandType.AttackUnitWithImprovedHE:
      case UnitCommandType.AttackUnitWithFirepower2:
      case UnitCommandType.AttackUnitAligned:
      case UnitCommandType.AttackUnitAlignOnly:
      case UnitCommandType.AttackGround:
      case UnitCommandType.AttackGroundAligned:
      case UnitCommandType.AttackGroundAlignOnly:
      case UnitCommandType.AttackGroundWithGrenade:
      case UnitCommandType.AttackGroundWithSatchelCharge:
      case UnitCommandType.AttackGroundWithPanzerfaust:
      case UnitCommandType.AttackGroundWithGrenadeAT:
      case UnitCommandType.AttackMoveToPoint:
      case UnitCommandType.AttackMoveToPointWithDir:
      case UnitCommandType.AttackMoveOnPath:
      case UnitCommandType.AttackTurnToDirInPlace:
      case UnitCommandType.LayTNT:
      case UnitCommandType.LayMine:
      case UnitCommandType.AttackGroundWithSmokeGrenade:
      case UnitCommandType.ExecuteRepair:
      case UnitCommandType.ExecuteAmmoResupply:
      case UnitCommandType.ExecuteFuelResupply:
      case UnitCommandType.ExecuteMedicineHeal:
      case UnitCommandType.AmmoSelfSupply:
      case UnitCommandType.DisarmMine:
      case UnitCommandType.DeployFighter:
      case UnitCommandType.DeployBomber:
      case UnitCommandType.DeployTorpedoBomber:
      case UnitCommandType.ReinforceUnit:
      case UnitCommandType.AttackUnitWithBanzaiCharge:
      case UnitCommandType.AttackMoveWithBanzaiCharge:
        return true;
      default:
        return false;
    }
  }

  internal bool IsAttackingOnly()
  {
    switch (commandType)
    {
      case UnitCommandType.AttackUnit:
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.AttackUnitWithAPCR:
      case UnitCommandType.AttackUnitWithImprovedHE:
      case UnitCommandType.AttackUnitWithFirepower2:
      case UnitCommandType.AttackUnitAligned:
      case UnitCommandType.AttackUnitAlignOnly:
      case UnitCommandType.AttackGround:
      case UnitCommandType.AttackGroundAligned:
      case UnitCommandType.AttackGroundAlignOnly:
      case UnitCommandType.AttackGroundWithGrenade:
      case UnitCommandType.AttackGroundWithSatchelCharge:
      case UnitCommandType.AttackGroundWithPanzerfaust:
      case UnitCommandType.AttackGroundWithGrenadeAT:
      case UnitCommandType.LayTNT:
      case UnitCommandType.LayMine:
      case UnitCommandType.AttackGroundWithSmokeGrenade:
      case UnitCommandType.ExecuteRepair:
      case UnitCommandType.ExecuteAmmoResupply:
      case UnitCommandType.ExecuteFuelResupply:
      case UnitCommandType.ExecuteMedicineHeal:
      case UnitCommandType.AmmoSelfSupply:
      case UnitCommandType.DeployFighter:
      case UnitCommandType.DeployBomber:
      case UnitCommandType.DeployTorpedoBomber:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// The two warship module orders, which are also the only types other than DeployCargo that
  /// IsManualCommand accepts.
  /// </summary>
  internal bool IsWarshipModuleAttackCommand()
  {
    return commandType == UnitCommandType.LaunchTorpedoes || commandType == UnitCommandType.StartFlakBarrage;
  }

  /// <summary>
  /// Ground-targeted orders, including DeployHeavyGun, DigIn and the three aircraft deploy types.
  /// </summary>
  internal bool IsAttackingPoint()
  {
    switch (commandType)
    {
      case UnitCommandType.AttackGround:
      case UnitCommandType.AttackGroundAligned:
      case UnitCommandType.AttackGroundAlignOnly:
      case UnitCommandType.AttackGroundWithGrenade:
      case UnitCommandType.AttackGroundWithGrenadeAT:
      case UnitCommandType.AttackGroundWithPanzerfaust:
      case UnitCommandType.LayTNT:
      case UnitCommandType.LayMine:
      case UnitCommandType.AttackGroundWithSmokeGrenade:
      case UnitCommandType.AttackGroundWithSatchelCharge:
      case UnitCommandType.DeployHeavyGun:
      case UnitCommandType.DigIn:
      case UnitCommandType.DeployFighter:
      case UnitCommandType.DeployBomber:
      case UnitCommandType.DeployTorpedoBomber:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Point attacks plus KeepInRange.
  /// </summary>
  internal bool IsRangeInterval() => IsAttackingPoint() || commandType == UnitCommandType.KeepInRange;

  internal bool IsKeepingInRange() => commandType == UnitCommandType.KeepInRange;

  internal bool IsStanceChanging()
  {
    return commandType == UnitCommandType.SetLay || commandType == UnitCommandType.SetStand || commandType == UnitCommandType.ChangeWeapon;
  }

  /// <summary>
  /// Same as IsStanceChanging plus Scatter.
  /// </summary>
  internal bool IsInterruption()
  {
    return commandType == UnitCommandType.SetLay || commandType == UnitCommandType.SetStand || commandType == UnitCommandType.ChangeWeapon || commandType == UnitCommandType.Scatter;
  }

  /// <summary>
  /// Besides the three follow-unit types, ExecuteRepair and ExecuteMedicineHeal count as following.
  /// </summary>
  internal bool IsFollowType()
  {
    return commandType == UnitCommandType.FollowUnit || commandType == UnitCommandType.FollowUnitOnPath || commandType == UnitCommandType.FollowUnitOnSpline || commandType == UnitCommandType.ExecuteRepair || commandType == UnitCommandType.ExecuteMedicineHeal;
  }

  internal bool IsLoadType()
  {
    return commandType == UnitCommandType.LoadUnit || commandType == UnitCommandType.ReturnToParentRepairUnit;
  }

  internal bool IsTowRequestType()
  {
    return commandType == UnitCommandType.RequestTow || commandType == UnitCommandType.RequestRescueTow;
  }

  internal bool IsTowingType()
  {
    return commandType == UnitCommandType.Tow || commandType == UnitCommandType.RescueTow;
  }

  internal bool IsAPCRAttack() => (flags & CommandFlags.APCRAttack) != 0;

  internal bool IsImprovedHEAttack() => (flags & CommandFlags.ImprovedHEAttack) != 0;

  internal bool IsImprovedFirePower2Attack()
  {
    return (flags & CommandFlags.ImprovedFirePower2Attack) != 0;
  }

  internal bool IsReinforceCommand() => (flags & CommandFlags.Reinforce) != 0;

  internal bool IsInstantCommand() => (flags & CommandFlags.Instant) != 0;

  internal bool IsForcedDirection() => (flags & CommandFlags.ForcedDirection) != 0;

  internal bool IsIgnoringForcedDirection()
  {
    return (flags & CommandFlags.IgnoreForcedDirection) != 0;
  }

  internal bool IsDependent() => (flags & CommandFlags.Dependent) != 0;

  /// <summary>
  /// True for a type in the one-shot list or when the SingleAction flag is set. A plain AttackUnit
  /// with SingleAction therefore counts as one-shot.
  /// </summary>
  internal bool IsOneShotAttack()
  {
    return UnitCommand.IsOneShotAttack(commandType) || Utils.HasFlag<CommandFlags>(flags, CommandFlags.SingleAction);
  }

  private static bool IsOneShotAttack(UnitCommandType commandType)
  {
    switch (commandType)
    {
      case UnitCommandType.AttackUnitWithGrenade:
      case UnitCommandType.AttackUnitWithSatchelCharge:
      case UnitCommandType.AttackUnitWithPanzersfaust:
      case UnitCommandType.AttackUnitWithGrenadeAT:
      case UnitCommandType.AttackGroundWithGrenade:
      case UnitCommandType.AttackGroundWithSatchelCharge:
      case UnitCommandType.AttackGroundWithPanzerfaust:
      case UnitCommandType.AttackGroundWithGrenadeAT:
      case UnitCommandType.DigIn:
      case UnitCommandType.DeployHeavyGun:
      case UnitCommandType.LayTNT:
      case UnitCommandType.DetonateTNT:
      case UnitCommandType.LayMine:
      case UnitCommandType.AttackGroundWithSmokeGrenade:
      case UnitCommandType.DisarmMine:
      case UnitCommandType.DeployFighter:
      case UnitCommandType.DeployBomber:
      case UnitCommandType.DeployTorpedoBomber:
      case UnitCommandType.AttackUnitWithFirepower2:
      case UnitCommandType.ReinforceUnit:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// LaunchTorpedoes is the only burst type.
  /// </summary>
  internal bool IsOneBurstAttack() => UnitCommand.IsOneBurstAttack(commandType);

  private static bool IsOneBurstAttack(UnitCommandType commandType)
  {
    return commandType == UnitCommandType.LaunchTorpedoes;
  }

  /// <summary>
  /// The repair, ammo and fuel executions. ExecuteMedicineHeal and ExecuteTransferSupply are not
  /// included.
  /// </summary>
  internal bool IsEngineeringCommand()
  {
    return commandType == UnitCommandType.ExecuteRepair || commandType == UnitCommandType.ExecuteAmmoResupply || commandType == UnitCommandType.ExecuteFuelResupply;
  }

  internal bool IsSupplyCommand()
  {
    return commandType == UnitCommandType.Repair || commandType == UnitCommandType.DeployBridge || commandType == UnitCommandType.AmmoResupply || commandType == UnitCommandType.FuelResupply || commandType == UnitCommandType.TransferSupply;
  }

  internal bool IsMedicineHealCommand()
  {
    return commandType == UnitCommandType.MedicineHeal || commandType == UnitCommandType.ExecuteMedicineHeal;
  }

  internal bool IsDemolishCommand() => commandType == UnitCommandType.Demolish;

  /// <summary>
  /// Default and Repair are the only types accepted as self-targetable.
  /// </summary>
  internal static bool IsSelfTargetableCommand(UnitCommandType commandType)
  {
    return commandType == UnitCommandType.Default || commandType == UnitCommandType.Repair;
  }

  internal static bool IsAirSupportCommand(UnitCommandType commandType)
  {
    switch (commandType)
    {
      case UnitCommandType.CallFighter:
      case UnitCommandType.CallTacBomber:
      case UnitCommandType.CallRecon:
      case UnitCommandType.CallHeavyBomber:
      case UnitCommandType.CallParatroopers:
        return true;
      default:
        return false;
    }
  }

  internal static bool IsArtillerySupportCommand(UnitCommandType commandType)
  {
    return commandType == UnitCommandType.CallArtilleryStrike;
  }

  /// <summary>
  /// Air or artillery call-ins. AimArtilleryStrike is in neither helper, so it returns false.
  /// </summary>
  internal static bool IsExternalSupportCommand(UnitCommandType commandType)
  {
    return UnitCommand.IsAirSupportCommand(commandType) || UnitCommand.IsArtillerySupportCommand(commandType);
  }

  /// <summary>
  /// The three aircraft deploys plus LaunchTorpedoes.
  /// </summary>
  internal static bool IsNavalDeployCommand(UnitCommandType commandType)
  {
    return commandType == UnitCommandType.DeployFighter || commandType == UnitCommandType.DeployBomber || commandType == UnitCommandType.DeployTorpedoBomber || commandType == UnitCommandType.LaunchTorpedoes;
  }

  /// <summary>
  /// A flat membership test over skill-like types, including non-attack ones such as OpenHatch,
  /// Tow, UseMedkit and SetFortified. It reads only commandType, so APCR or improved-HE flags on a
  /// plain AttackUnit do not make it count.
  /// </summary>
  internal bool IsSkillType()
  {
    return commandType == UnitCommandType.AttackUnitWithAPCR || commandType == UnitCommandType.AttackUnitWithImprovedHE || commandType == UnitCommandType.AttackUnitWithFirepower2 || commandType == UnitCommandType.AttackUnitWithSatchelCharge || commandType == UnitCommandType.AttackUnitWithPanzersfaust || commandType == UnitCommandType.AttackUnitWithGrenadeAT || commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackGroundWithSatchelCharge || commandType == UnitCommandType.AttackGroundWithPanzerfaust || commandType == UnitCommandType.AttackGroundWithGrenadeAT || commandType == UnitCommandType.OpenHatch || commandType == UnitCommandType.CloseHatch || commandType == UnitCommandType.RequestTow || commandType == UnitCommandType.Tow || commandType == UnitCommandType.UnTow || commandType == UnitCommandType.RequestRescueTow || commandType == UnitCommandType.RescueTow || commandType == UnitCommandType.RescueUnTow || commandType == UnitCommandType.Heal || commandType == UnitCommandType.Repair || commandType == UnitCommandType.AmmoResupply || commandType == UnitCommandType.FuelResupply || commandType == UnitCommandType.TransferSupply || commandType == UnitCommandType.Demolish || commandType == UnitCommandType.DigIn || commandType == UnitCommandType.DeployHeavyGun || commandType == UnitCommandType.LayTNT || commandType == UnitCommandType.DetonateTNT || commandType == UnitCommandType.LayMine || commandType == UnitCommandType.DisarmMine || commandType == UnitCommandType.UseMedkit || commandType == UnitCommandType.UseRepairkit || commandType == UnitCommandType.SetFortified || commandType == UnitCommandType.ClearFortified || commandType == UnitCommandType.AttackGroundWithSmokeGrenade || commandType == UnitCommandType.UseSmokeGrenade || commandType == UnitCommandType.AttackUnitWithRAM || commandType == UnitCommandType.AttackUnitWithBanzaiCharge || commandType == UnitCommandType.AttackMoveWithBanzaiCharge || commandType == UnitCommandType.DeployCargo || commandType == UnitCommandType.DeployBridge || commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.ReinforceUnit;
  }

  /// <summary>
  /// Signature shared by the completion, start and finalize callbacks.
  /// </summary>
  public delegate void UnitCommandDelegate(ServerUnit executor, UnitCommand command);
}
