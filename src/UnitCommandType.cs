/// <summary>
/// Lists every order a unit, player or debug tool can issue, each with an explicit integer value;
/// the values are grouped into separate ranges with gaps between them. The UnitCommand predicates
/// and the helper below match members by name, so changing a number alters what stored or cast
/// integers map to but not those checks. The helper marks one set of values as player commands.
/// </summary>
public enum UnitCommandType
{
  /// <summary>
  /// Sits below Default as the "no command" value.
  /// </summary>
  None = -1,
  /// <summary>
  /// An unset field of this type holds Default, but UnitCommand's parameterless constructor picks
  /// Stop instead.
  /// </summary>
  Default = 0,
  Stop = 1,
  StopWithInertia = 2,
  NoTask = 3,
  EraseSelf = 4,
  Teleport = 5,
  MoveToPoint = 6,
  MoveToPointWithDir = 7,
  /// <summary>
  /// Values 8 and 9 are unused, so casting either integer yields an unnamed value.
  /// </summary>
  BackMoveToPoint = 10,
  MoveOnPath = 11,
  AttackMoveToPoint = 12,
  AttackMoveToPointWithDir = 13,
  AttackMoveWithBanzaiCharge = 14,
  AttackMoveOnPath = 15,
  FollowPath = 16,
  FollowUnit = 17,
  FollowLine = 18,
  FollowUnitOnPath = 19,
  FollowSpline = 20,
  FollowUnitOnSpline = 21,
  LoadUnit = 22,
  ReturnToParentRepairUnit = 23,
  Scatter = 24,
  UnloadToPoint = 28,
  UnloadUnit = 29,
  UnloadAllUnit = 30,
  UnloadPassengers = 31,
  Following = 32,
  ClosingIn = 33,
  TurnToDir = 35,
  TurnToDirInPlace = 36,
  AttackUnit = 37,
  AttackArea = 38,
  PatrolArea = 39,
  FollowBackward = 40,
  AttackUnitWithGrenade = 41,
  AttackUnitWithGrenadeAT = 42,
  AttackUnitWithSatchelCharge = 43,
  AttackUnitWithPanzersfaust = 44,
  AttackUnitWithFirepower2 = 45,
  AttackUnitWithAPCR = 46,
  AttackUnitWithImprovedHE = 47,
  AttackUnitWithRAM = 48,
  AttackUnitWithBanzaiCharge = 49,
  AttackUnitWithKeldA = 50,
  AttackUnitWithKeldB = 51,
  AttackUnitAligned = 52,
  AttackUnitAlignOnly = 53,
  AttackGround = 54,
  AttackGroundWithGrenade = 55,
  AttackGroundWithGrenadeAT = 56,
  AttackGroundWithSatchelCharge = 57,
  AttackGroundWithPanzerfaust = 58,
  AttackGroundAligned = 59,
  AttackGroundAlignOnly = 60,
  AttackLane = 61,
  AttackTurnToDirInPlace = 62,
  /// <summary>
  /// After 62 the numbering jumps to a separate block starting at 714.
  /// </summary>
  CloseHatch = 714,
  Load = 715,
  OpenHatch = 716,
  SetOffensive = 718,
  SetDefensive = 719,
  Heal = 720,
  RequestTow = 721,
  Tow = 722,
  UnTow = 723,
  RequestRescueTow = 724,
  RescueTow = 725,
  RescueUnTow = 726,
  ConsiderTow = 727,
  ConsiderRescueTow = 728,
  LayTNT = 774,
  DetonateTNT = 775,
  LayMine = 776,
  DisarmMine = 777,
  SetLay = 778,
  SetStand = 779,
  ChangeWeapon = 780,
  Repair = 781,
  AmmoResupply = 782,
  FuelResupply = 783,
  TransferSupply = 784,
  SetFortified = 785,
  ClearFortified = 786,
  DigIn = 787,
  DeployHeavyGun = 788,
  DeployCargo = 789,
  DeployBridge = 790,
  UseMedkit = 791,
  UseRepairkit = 792,
  Demolish = 793,
  AttackGroundWithSmokeGrenade = 794,
  UseSmokeGrenade = 795,
  SetBaseLay = 796,
  SetBaseStand = 797,
  SetHiding = 798,
  UndeployHeavyGun = 799,
  FixPontoon = 800,
  Resupply = 801,
  Rearm = 802,
  Reinforce = 803,
  UseEmergencySupplies = 804,
  AircraftTakeoff = 805,
  AircraftLand = 806,
  BuyUnit = 807,
  ConfirmBuying = 808,
  CancelBuying = 809,
  RemoveBoughtUnit = 810,
  DebugKillUnit = 811,
  DeployFighter = 819,
  DeployBomber = 820,
  DeployTorpedoBomber = 821,
  LaunchTorpedoes = 822,
  AimTorpedoes = 823,
  AimAtGround = 824,
  StartFlakBarrage = 825,
  AimFlak = 826,
  KeepInRange = 827,
  ExecuteRepair = 893,
  AmmoSelfSupply = 895,
  ExecuteAmmoResupply = 896,
  ExecuteFuelResupply = 897,
  ExecuteMedicineHeal = 899,
  ExecuteTransferSupply = 907,
  MedicineHeal = 917,
  TutorialEvent = 929,
  SetControllerMode = 10000,
  ChatterEnded = 10002,
  DebugTeleportUnits = 20000,
  CallFighter = 30000,
  CallTacBomber = 30001,
  CallRecon = 30002,
  CallHeavyBomber = 30003,
  CallParatroopers = 30004,
  CallArtilleryStrike = 30005,
  AimArtilleryStrike = 30010,
  /// <summary>
  /// Lies within the call-in value range, but IsPlayerCommand does not list it and
  /// IsAirSupportCommand does not include it.
  /// </summary>
  ReinforceUnit = 30500,
  DebugSetAirSupportP1 = 40000,
  DebugMissionSkipObjective = 40001,
  DebugKillAllEnemies = 40002,
  OrganizeGroups = 50000,
  SetIsCountDown = 100000,
  TeamRequest = 100001,
  CancelTeamRequest = 100002,
}

/// <summary>
/// Extension helpers over the enum.
/// </summary>
public static class UnitCommandTypeHelper
{
  /// <summary>
  /// An explicit list rather than a numeric threshold. TutorialEvent and the call, debug and
  /// team-request values return true, while ReinforceUnit and OrganizeGroups fall between listed
  /// values and still return false.
  /// </summary>
  public static bool IsPlayerCommand(this UnitCommandType commandType)
  {
    switch (commandType)
    {
      case UnitCommandType.TutorialEvent:
      case UnitCommandType.SetControllerMode:
      case UnitCommandType.ChatterEnded:
      case UnitCommandType.DebugTeleportUnits:
      case UnitCommandType.CallFighter:
      case UnitCommandType.CallTacBomber:
      case UnitCommandType.CallRecon:
      case UnitCommandType.CallHeavyBomber:
      case UnitCommandType.CallParatroopers:
      case UnitCommandType.CallArtilleryStrike:
      case UnitCommandType.AimArtilleryStrike:
      case UnitCommandType.DebugSetAirSupportP1:
      case UnitCommandType.DebugMissionSkipObjective:
      case UnitCommandType.DebugKillAllEnemies:
      case UnitCommandType.SetIsCountDown:
      case UnitCommandType.TeamRequest:
      case UnitCommandType.CancelTeamRequest:
        return true;
      default:
        return false;
    }
  }
}
