/*
 * Each server tick, this coordinates fuel resupply of a command's target unit by assigning owned
 * fuel loader units through ServerSupplyManager.IssueEngineer. A job is issued only while the unit
 * is completely still, the target needs fuel and no fuel loader is attached to it. Reset returns
 * all owned fuel loaders and clears the command's supplyProcessed flag, but it does not clear the
 * target. Stop and StopAndDrop reset and then complete the command, the latter passing true.
 */
using UnityEngine;

public class ServerFuelSupplyManager : ServerWeapon {
    /// <summary>
    /// Reset never clears this field, so once any target has been seen, later loss of readiness
    /// while immobile leads to StopAndDrop.
    /// </summary>
    private ServerUnit target = null;

    internal override void Reset()
    {
        for(int i = 0, m = unit.ownedFuelLoaderUnits.Count; i < m; i++)
        {
            ServerSupplyManager.ResetEngineer(unit, unit.ownedFuelLoaderUnits[i]);
        }
        gunner.CurrentCommand.supplyProcessed = false;
    }

    private void Stop() {
        Reset();
        gunner.CompleteCommand();
    }

    private void StopAndDrop()
    {
        Reset();
        gunner.CompleteCommand(true);
    }

    internal override void ServerUpdate() {
        if(!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid()) {
            Reset();
            return;
        }

        // Both conditions must hold to stop here; a unit that is not ready but can still move goes
        // on to the stillness check below.
        if(!IsReadyToShoot() && !unit.CanMove()) {
            if (target != null)
            {
                StopAndDrop();
            }
            else
            {
                Reset();
            }
        } else {
            if(unit.state.currentDriverState.velocity.magnitude == 0 && unit.state.currentDriverState.turningSpeed == 0) {
                target = gunner.CurrentCommand.TargetUnit;
                if(target == null) {
                    Stop();
                    return;
                }
                // A target served by this unit's own loader keeps waiting; one held by another
                // supplier ends this command.
                if(target.fuelLoaderUnit != null)
                {
                    if(target.fuelLoaderUnit.parentSupplyUnit != unit)
                    {
                        Stop();
                    }
                    return;
                }

                if(target.GetRequiredFuelSupply() > 0) {
                    ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteFuelResupply, unit.prototype.fuelLoaderCrewType,
                        " fuel loader", unit.ownedFuelLoaderUnits, CommandFlags.None);
                } else {
                    Stop();
                }
            } else {
                Reset();
            }
        }
    }
}
