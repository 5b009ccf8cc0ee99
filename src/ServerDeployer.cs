/*
 * This unloads a transport's passengers and cargo in an order set by cargoRidesInFront. Each Shoot
 * call unloads at most one passenger, taken from the end of the crew list. Aircraft drop
 * passengers by parachute at a scattered point; other units send them walking away from an
 * entrance. Cargo unloading runs asynchronously: PrepareUnload calls back PreparationDone, which
 * starts UnloadCargo, which calls back UnloadDone. The waitForCargo and waitForPassengers flags
 * pause the passenger side while the other side is still running.
 */
using UnityEngine;
using Kite;

public class ServerDeployer : ServerWeapon {
    private delegate void DeployMethod(CrewManager crm, int unloadIndex);

    private DeployMethod deployMethod;
    /// <summary>
    /// Set once the ramp has been asked to prepare, so the cargo sequence starts only once per
    /// instance.
    /// </summary>
    private bool ramp;
    private bool waitForCargo;
    private bool waitForPassengers;
    /// <summary>
    /// Holds the last passenger sent walking; the command is completed only once that passenger has
    /// stopped or died.
    /// </summary>
    private ServerUnit lastDeployMember;

    internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner) {
        base.ServerStart(unit, prototype, gunner);

        if(unit.IsAircraft()) {
            deployMethod = DropParachuter;
        } else {
            deployMethod = DeployTrooper;
        }
    }

    internal override void Shoot(int projectileIdx) {
        // In the front-cargo path, the cargo leaves first and passengers follow; with no cargo
        // this path is also used.
        if(unit.prototype.cargoRidesInFront || unit.cargoManager.units.Count <= 0) {
            if(!ramp && unit.serverModel.ramp != null) {
                waitForCargo = true;
                ramp = true;
                unit.cargoManager.PrepareUnload(PreparationDone);
            }

            // Passengers wait until the asynchronous cargo unload reports back through
            // PreparationDone or UnloadDone.
            if(waitForCargo) {
                return;
            }

            // Entries below GetCrewNumber are the vehicle's own crew. For example, with 2 crew and
            // 5 units in the list, index 4 is unloaded; once the list is down to 2, index 1 is
            // below the crew count and no passengers remain.
            int unloadIndex = unit.crewManager.units.Count - 1;
            if(unloadIndex < unit.GetCrewNumber()) {
                if(lastDeployMember == null || lastDeployMember.IsStopped() || lastDeployMember.isDead) {
                    lastDeployMember = null;
                    unit.CompleteCommand();
                }
            } else {
                ShootTime();
                deployMethod(unit.crewManager, unloadIndex);
            }
        } else {
            //cargo rides in back
            int unloadIndex = unit.crewManager.units.Count - 1;
            if(unloadIndex < unit.GetCrewNumber()) {
                if(lastDeployMember == null || lastDeployMember.IsStopped() || lastDeployMember.isDead) {
                    lastDeployMember = null;
                }
                // No passengers remain, so the cargo sequence below may start.
                waitForPassengers = false;
            } else {
                ShootTime();
                deployMethod(unit.crewManager, unloadIndex);
                waitForPassengers = true;
            }

            if(waitForPassengers) {
                return;
            }

            if(!ramp && unit.serverModel.ramp != null) {
                ramp = true;
                unit.cargoManager.PrepareUnload(PreparationDone);
            }
        }
    }

    private void DropParachuter(CrewManager crm, int unloadIndex) {
        ServerUnit drop = crm.units[unloadIndex];
        // A parachuter leaves at the model's deploy point when one exists, otherwise at its own
        // position.
        crm.UnloadUnitPrecisely(drop, unit.serverModel.deployPoint != null ? unit.serverModel.deployPoint.position : drop.ServerPosition,
                DriverType.ParachuteDriver);
        // The landing target is a random point around the aircraft between minScatter and scatter.
        UnitCommand nukeMoveCommand = new UnitCommand(UnitCommandType.MoveToPoint, Kite.ServerRandom.PosAround(unit.ServerPosition,
                         weaponInfo.minScatter, weaponInfo.scatter), 0.5f);

        // The drop's move takes over the aircraft's command completion delegate.
        nukeMoveCommand.CompletionDelegate = unit.currentCommand.CompletionDelegate;
        drop.currentDriver.RequestMove(nukeMoveCommand, this);
    }

    private void DeployTrooper(CrewManager crm, int unloadIndex) {
        lastDeployMember = crm.units[unloadIndex];
        // Example: with 2 crew and unloadIndex 4, passengerIdx is 2. If cargo and passengers share
        // space, cargo rides in back and 1 cargo unit of size 2 is aboard, the index moves to 4,
        // past the seats that cargo occupies.
        int passengerIdx = unloadIndex - unit.GetCrewNumber();
        if(unit.prototype.cargoAndPassangersShareSpace && !unit.prototype.cargoRidesInFront) {
            passengerIdx += (unit.cargoManager.units.Count * unit.prototype.cargoSize);
        }
        
        // Without a matching passenger point, the trooper unloads where it already is.
        ServerTransform passengerPoint = passengerIdx < unit.serverModel.passengerPoints.Count ?
                unit.serverModel.passengerPoints[passengerIdx] : null;

        Vector3 deployPoint = passengerPoint != null ? passengerPoint.position : lastDeployMember.ServerPosition;
        crm.UnloadUnitPrecisely(lastDeployMember, deployPoint, DriverType.PathDriver);
        
        Vector3 entryPoint = unit.serverModel.entrances.Count > 0 ? unit.serverModel.entrances[0].position : unit.ServerPosition;
        Vec2 relativeDeployPoint = deployPoint - entryPoint;
        // The deploy point's offset from the entrance is rotated into the unit's own frame, and
        // only its sideways part is kept and turned back to world space. The entrance is shifted
        // by that part, so troopers leave in lanes that match their seats.
        Vec2 relativeRotatedDeployPoint = Vec2.Rotate(relativeDeployPoint, -unit.ServerYaw.degrees);
        Vector3 shiftPoint = Vec2.Rotate(new Vec2(relativeRotatedDeployPoint.x, 0), unit.ServerYaw.degrees);
        entryPoint = entryPoint + shiftPoint;                   
        // The walk target lies forward along the unit's yaw, a random troopUnloadDistanceMin to
        // troopUnloadDistanceMax away, and is pushed sideways by the seat shift scaled by a random
        // factor between 1 and troopUnloadDiversion.
        Vector3 startPoint = Vec2.Rotate(Vec2.forward, unit.ServerYaw.degrees) * ServerRandom.Range(unit.prototype.troopUnloadDistanceMin, unit.prototype.troopUnloadDistanceMax);
        startPoint += shiftPoint * ServerRandom.Range(1.0f, unit.prototype.troopUnloadDiversion);
        UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPoint, entryPoint + startPoint, 0.5f);
        moveCommand.arrivalTolerance = 5f;
        moveCommand.auxTarget = unit;
        moveCommand.offset = entryPoint;
        // The move is tagged Intro and Dependent, with this vehicle as auxTarget and the entrance
        // as offset, and accepts arrival within 5 units.
        moveCommand.flags |= CommandFlags.Intro | CommandFlags.Dependent;
        lastDeployMember.ExecuteCommand(moveCommand, true);                        
    }

    /// <summary>
    /// Called when the ramp is ready. Cargo unloading starts if any cargo remains; otherwise the
    /// wait ends at once.
    /// </summary>
    private void PreparationDone(ServerUnit su, UnitCommand uc) {
        if(unit.cargoManager.units.Count > 0) {
            waitForCargo = true;
            su.cargoManager.UnloadCargo(UnloadDone);
        } else {
            waitForCargo = false;
        }
    }

    private void UnloadDone(ServerUnit su, UnitCommand uc) {
        waitForCargo = false;
        lastDeployMember = null;
        // In the back-cargo order, the cargo is the last step, so the command completes here; in
        // the front order, the passenger path completes it.
        if(!unit.prototype.cargoRidesInFront) {
            unit.CompleteCommand();
        }
    }
}
