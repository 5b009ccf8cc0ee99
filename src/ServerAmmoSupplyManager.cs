/*
 * Each server tick, this coordinates ammo resupply of a command's target unit by assigning helper
 * loader units. While the unit is alive, operational, ready and completely still, it reads the
 * command's target unit. If that target still needs ammo and no loader is attached to it, the work
 * goes to ServerSupplyManager.IssueEngineer, together with this unit's list of owned ammo loaders.
 * Reset returns every owned loader through ResetEngineer, clears the command's supplyProcessed
 * flag and forgets the target. Stop and StopAndDrop both reset first and then complete the
 * command; StopAndDrop passes true to CompleteCommand.
 */
using UnityEngine;

public class ServerAmmoSupplyManager : ServerWeapon {
    /// <summary>
    /// Set only while the unit is still and has a target, and cleared by Reset; it decides whether
    /// losing readiness ends the command or only resets.
    /// </summary>
    private ServerUnit target = null;

    internal override void Reset()
    {
        for(int i = 0, m = unit.ownedAmmoLoaderUnits.Count; i < m; i++)
        {
            ServerSupplyManager.ResetEngineer(unit, unit.ownedAmmoLoaderUnits[i]);
        }
        gunner.CurrentCommand.supplyProcessed = false;
        target = null;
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

        if(!IsReadyToShoot()) {
            // If readiness is lost after a target was taken and the unit can't move, the command
            // ends through the drop variant; otherwise only the loaders are reset and the command
            // stays.
            if(target != null && !unit.CanMove()) {
                StopAndDrop();
            } else {
                Reset();
            }
        } else {
            if(unit.state.currentDriverState.velocity.magnitude == 0 && unit.state.currentDriverState.turningSpeed == 0) {
                target = gunner.CurrentCommand.TargetUnit;
                if(target == null) {
                    Stop();
                    return;
                }
                // If the target already has a loader, this unit waits when the loader belongs to
                // it, and gives up when another supplier's loader holds the target.
                if(target.ammoLoaderUnit != null)
                {
                    if(target.ammoLoaderUnit.parentSupplyUnit != unit)
                    {
                        Stop();
                    }
                    return;
                }

                if(target.GetRequiredAmmoSupply() > 0) {
                    ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteAmmoResupply, unit.prototype.ammoLoaderCrewType,
                        " ammo loader", unit.ownedAmmoLoaderUnits, CommandFlags.None);
                } else {
                    Stop();
                }
            } else {
                Reset();
            }
        }
    }
}
