/*
 * Server-side unit logic for several jobs: picking demolish points, locking commands to a gunner,
 * teleporting, keeping the co-op outline flag current, tracking movement-group membership, and
 * managing the command queue. Client events pass through AddEvent, which stamps the unit on them
 * before handing them to GameLogic. Joining a movement group always leaves the previous group
 * first, so the unit's group state is replaced rather than mixed. GetDefaultCommand chooses a
 * command for a target by alignment, then by the gunners and supplies this unit has.
 */
using UnityEngine;

using Kite;
using Kite.Utilities;

using static Kite.Utilities.KiteStringUtils;

/// <summary>
/// server-dependent unit representation: what unit means on the server
/// </summary>
public partial class ServerUnit{

  #region Demolish candidates
  /// <summary>
  /// With two or more demolish points, only the first two are used, swapped so closePoint is nearer
  /// to from. Otherwise closePoint is from, and farPoint is from mirrored through ServerPosition.
  /// For example, from (0,0,0) and a position of (5,0,0) give a farPoint of (10,0,0).
  /// </summary>
  internal void GetDemolishPoints (Vector3 from, ref Vector3 closePoint, ref Vector3 farPoint){

    if (serverModel.demolishPoints.Count >= 2) {

      closePoint = serverModel.demolishPoints [0].position;
      farPoint = serverModel.demolishPoints [1].position;

      Vector3 distToFarPoint = farPoint - from;
      // Squared lengths are compared, which avoids square roots. On a tie the original order is
      // kept.
      if (distToFarPoint.sqrMagnitude < (closePoint - from).sqrMagnitude) Utils.Swap (ref closePoint, ref farPoint);
    } else {

      closePoint = from;
      farPoint = 2f * (ServerPosition) - from;
    }

  }
  #endregion Demolish candidates
  
  #region server handling
  /// <summary>
  /// Any index of 0 or more counts as locked in IsLocked. A negative value passed here leaves the
  /// unit unlocked, just as Unlock does.
  /// </summary>
  internal void Lock(int lockerGunner){
    commandLockerGunner = lockerGunner;
  }
  
  internal void Unlock(){
    
    commandLockerGunner = -1;
  }
  
  internal  bool IsLocked(){
    return commandLockerGunner >= 0;
  }
  
  /// <summary>
  /// Keeps the current ServerYaw.
  /// </summary>
  internal void Teleport(Vector3 target, bool resetDriver = false){
    Teleport(target, ServerYaw, resetDriver);
  }

  /// <summary>
  /// The new position and yaw are set before serverModel.OnTeleport runs and before the teleport
  /// event is queued.
  /// </summary>
  internal void Teleport(Vector3 target, Angle targetYaw, bool resetDriver = false){
    
    ServerPosition = target;
    ServerYaw = targetYaw;
    
    // The driver is reset only when one exists and the caller asked for it.
    if (currentDriver != null && resetDriver)
        currentDriver.Reset();
        
    serverModel.OnTeleport();
    
    AddEvent(new OnUnitTeleportEvent());
  }

  /// <summary>
  /// In any invalid state, every flag is cleared to None, not just Coop. Otherwise only the Coop
  /// bit is set or cleared, and the other flags are left as they are.
  /// </summary>
  public void UpdateOutlineHighlightState (){
    // Invalidate highlighting before the crash causes null pointer exception

    if (unitGroup == null || state.isSuffering || IsAbandoned() || IsDeadOrDestroyed) {
      state.outlineHighlightState = UnitState.OutlineHighlightState.None;
      return;
    }

    if (unitGroup.IsRespondingToTeamRequest) {
      state.outlineHighlightState |= UnitState.OutlineHighlightState.Coop;
    } else if (state.outlineHighlightState.HasFlag(UnitState.OutlineHighlightState.Coop)) {
      state.outlineHighlightState &= ~UnitState.OutlineHighlightState.Coop;
    }
  }

  /// <summary>
  /// The group's target point and flags are copied into state once, at join time.
  /// </summary>
  internal void JoinMovementGroup(MovementGroup group){
    LeaveMovementGroup();
    group.Join(this);
    movementGroup = group;
    state.movementGroupTargetPoint = movementGroup.GetCommandPosition();
    state.movementGroupCommandFlags = movementGroup.GetCommandFlags();
  }

  /// <summary>
  /// Does nothing when the unit is in no group. Vector3.zero and CommandFlags.None mark that there
  /// is no group target.
  /// </summary>
  internal void LeaveMovementGroup(){
    if(movementGroup != null){
      movementGroup.Leave(this);
      movementGroup = null;
      state.movementGroupTargetPoint = Vector3.zero;
      state.movementGroupCommandFlags = CommandFlags.None;
      ResetWaitingForGroup();
    }
  }

  /// <summary>
  /// True only when the unit has a command, has a driver, and the driver holds its own command as
  /// well.
  /// </summary>
  internal bool IsExecutingMovement(){
    return currentCommand != null && currentDriver != null && currentDriver.currentCommand != null;
  }
  
  #endregion server-handling

  #region connect to client
  /// <summary>
  /// Sets the event's unit field before forwarding it.
  /// </summary>
  internal void AddEvent(ServerUnitEvent ev){
    ev.unit = this;
    GameLogic.instance.AddEvent(ev);
  }
  
  #endregion connect to client

  #region commands
  /// <summary>
  /// No feedback is given for commands that came from a group queue. Otherwise only movement
  /// commands whose target is not Vector3.zero qualify, so zero serves as "no point".
  /// </summary>
  private bool HasCommandQueueFeedback (UnitCommand cmd){
    if (movementGroup != null && movementGroup.IsQueueOriginatedCommand ()) return false;

    return cmd.IsMovementType() && cmd.targetPoint != Vector3.zero;
  }

  /// <summary>
  /// The command is always enqueued. The client feedback event is optional.
  /// </summary>
  public void QueueCommand(UnitCommand cmd){

    commandQueue.Enqueue(cmd);
    
    if (HasCommandQueueFeedback(cmd))
      AddEvent(new OnEnqueueCommandEvent(cmd.targetPoint));
  }

  internal bool FindCommandInQueue(UnitCommand cmd){
    return commandQueue.Contains(cmd);
  }
  
  internal int GetCommandQueueLength(){
    return commandQueue.Count;
  }
  
  /// <summary>
  /// Returns a separate array in queue order.
  /// </summary>
  internal UnitCommand[] GetCommandQueue(){
    return commandQueue.ToArray();
  }

  /// <summary>
  /// Airborne aircraft always get AttackMoveToPointWithDir. Otherwise the result starts as
  /// AttackUnit, and the branches below refine it.
  /// </summary>
  internal UnitCommandType GetDefaultCommand (ServerUnit targetUnit){
    if(IsAirborneAircraft ()) return UnitCommandType.AttackMoveToPointWithDir;

    UnitCommandType cmd = UnitCommandType.AttackUnit;
    Unit.UnitAlignment align = targetUnit.GetUnitAlignment (state.player);

    if (align != Unit.UnitAlignment.Enemy) {
      // A Heal chosen on the next line can still be replaced by a later branch in the chain.
      cmd = targetUnit.IsInfantry() || targetUnit.IsGroundVehicle () ? UnitCommandType.Following : UnitCommandType.ClosingIn;
      
      if (targetUnit.state.isSuffering && HasGunner(GunnerType.Medkit)) cmd = UnitCommandType.Heal;
      
      if (targetUnit.NeedsMedicineHealing () && HasGunner (GunnerType.MedicineHealManager)) {
        cmd = UnitCommandType.MedicineHeal;
      }else if(targetUnit.NeedRepair (state.player) && HasGunner(GunnerType.RepairManager) && state.resources.supply.parts > 0){
        cmd = targetUnit.IsDeployablePontoon () ? UnitCommandType.FixPontoon : UnitCommandType.Repair;
      }else if(CheckRescueTowingPotential (this, targetUnit) || CheckRescueTowingPotential (targetUnit, this)){
        cmd = CheckRescueTowing (this, targetUnit) || CheckRescueTowing (targetUnit, this)
            ? UnitCommandType.RequestRescueTow : UnitCommandType.Default;
      }else{
        // Ammo needs supply on hand and demand from the target. An infantry supply depot is
        // excluded unless this unit is infantry.
        if (HasGunner(GunnerType.AmmoSupplyManager) && state.resources.supply.ammo > 0 && targetUnit.GetRequiredAmmoSupply() > 0 && (IsInfantry() || !targetUnit.IsInfantrySupplyDepot())) {
          cmd = UnitCommandType.AmmoResupply;
        }else if(HasGunner(GunnerType.FuelSupplyManager) && state.resources.supply.fuel > 0 && targetUnit.GetRequiredFuelSupply() > 0){
          cmd = UnitCommandType.FuelResupply;
        }else if(!HasGunner(GunnerType.MineDetector) && targetUnit.prototype.type == UnitType.Mine){
          cmd = UnitCommandType.AttackUnit;
        }else if(HasGunner(GunnerType.MineDetector) && targetUnit.prototype.type == UnitType.Mine){
          cmd = UnitCommandType.DisarmMine;
        }else if(CheckTowingPotential (this, targetUnit) || CheckTowingPotential (targetUnit, this)){
          cmd = CheckTowing (this, targetUnit) || CheckTowing (targetUnit, this)
              ? UnitCommandType.RequestTow : UnitCommandType.Default;
        }else if(!targetUnit.IsWatercraft()){
          if (align == Unit.UnitAlignment.Inky || align == Unit.UnitAlignment.Own) {
            if(targetUnit.crewManager.CanStoreThisUnit (this, toProcessWholeUnitHealth: true)
                || targetUnit.cargoManager.CanStoreThisUnit (this)){
              cmd = UnitCommandType.LoadUnit;
            }
          }
        }
      }
    }else { // is enemy
      if(targetUnit.IsSupplyDepot ()){
        cmd = UnitCommandType.FollowUnit;
      }else if(targetUnit.prototype.type == UnitType.Mine){
        cmd = UnitCommandType.AttackUnit;
      }else if(!HasAttackingGunner()){
        cmd = UnitCommandType.Default;
      }
    }
    
    // Any command that cannot target the unit itself is reduced to Default when the target is this
    // unit.
    if (targetUnit == this && !UnitCommand.IsSelfTargetableCommand (cmd))
      cmd = UnitCommandType.Default;

    return cmd;
  }
  
  /// <summary>
  /// A self-targeting gunner counts only while its weapon has ammo left.
  /// </summary>
  private bool HasSelfTargetingGunner(){
    for (int i = 0, count = gunners.Length; i < count; i++)
      if (gunners [i].IsSelfTargetingGunner () && gunners [i].serverWeapon.GetAmmoCount () > 0)
        return true;
      
    return false;
  }
  
  private bool IsFreeDriverCommand (UnitCommandType cmd){
    return cmd == UnitCommandType.Stop || 
        
        cmd == UnitCommandType.AttackMoveToPoint ||
        cmd == UnitCommandType.AttackMoveToPointWithDir ||
        cmd == UnitCommandType.AttackUnit ||
        cmd == UnitCommandType.AttackUnitWithGrenade ||
        cmd == UnitCommandType.AttackUnitWithPanzersfaust ||
        cmd == UnitCommandType.PatrolArea ||
        cmd == UnitCommandType.AttackUnitWithGrenadeAT ||
  
        cmd == UnitCommandType.AttackMoveOnPath ||
        cmd == UnitCommandType.AttackTurnToDirInPlace ||
        cmd == UnitCommandType.AttackUnitWithSatchelCharge ||
        cmd == UnitCommandType.AttackMoveWithBanzaiCharge;
  }
  
  /// <summary>
  /// This runs only when a supply depot issues an ammo, fuel or transfer command. The target is
  /// told to keep within the depot's maximum range. For example, a maximum range of 30 and a
  /// fighting range of 20 give a tolerance of 10.
  /// </summary>
  private void IssueSupplyApproachCommandOnDemand (UnitCommand cmd){
    if (IsSupplyDepot () && cmd.targetUnit != null) {
      if(cmd.commandType == UnitCommandType.AmmoResupply
          || cmd.commandType == UnitCommandType.FuelResupply
          || cmd.commandType == UnitCommandType.TransferSupply){
        UnitCommand tmp = new UnitCommand(UnitCommandType.KeepInRange, this);
        tmp.range = GetMaxRange();
        tmp.arrivalTolerance = GetMaxRange() - GetFightingRange();
        cmd.targetUnit.ExecuteCommand(tmp, true);
      }
    }
  }

  /// <summary>
  /// For infantry this is true for every command type.
  /// </summary>
  private bool IsAdaptiveGunnerCommand(UnitCommandType cmd){
    return IsInfantry() || cmd == UnitCommandType.AmmoResupply
    || cmd == UnitCommandType.FuelResupply || cmd == UnitCommandType.TransferSupply
    || cmd == UnitCommandType.Demolish || cmd == UnitCommandType.Repair || cmd == UnitCommandType.MedicineHeal;
  }
  
  /// <summary>
  /// The unit is idle with no command, with Default, or with the except type, which is Stop by
  /// default.
  /// </summary>
  internal bool IsIdle(UnitCommandType except = UnitCommandType.Stop){
    return currentCommand == null || currentCommand.commandType == UnitCommandType.Default || currentCommand.commandType == except;
  }

  #endregion commands
}
