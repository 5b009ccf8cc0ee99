/*
 * Drives a crew member seated in a vehicle. Each server update runs only while the unit uses
 * self-protection: the crew turns toward its commanded target unit or point, then its yaw is set
 * from the steered rotation and its position is pinned to its assigned gunner transform, or to the
 * vehicle's position. MoveTowards does nothing, so turning is the only motion this driver reports
 * through syncState.
 */
using UnityEngine;
using System;

public class CrewDriver : DriverBase
{
    private Vector3 seatPosition; //The unit's position relative to the vehicle if it's in one, offset from its midpoint so it's not inside the model visually. Interpolated smoothly.
    private const float turnSpeed = 10.0f;

    internal override void ServerStart(ServerUnit unit, DriverInfo proto)
    {
        base.ServerStart(unit, proto);        
    }

    internal override void OnBecomeActive()
    {
        base.OnBecomeActive();

        if (unit.primaryGunner != null)
        {
            unit.primaryGunner.AuthorizeControl(null);
        }
    }

    internal override void OnBecomeInactive()
    {
        base.OnBecomeInactive();
        

        // Clearing the movement state keeps a deactivated crew from still showing as turning.
        syncState.isMoving = false;
        syncState.movementSpeed = 0;
        syncState.turningSpeed = 0;
    }

    internal override void ServerUpdate()
    {
        // This fixed step is passed to TurnTowards as its stepRange: with a TurnRadius of 5 it
        // gives Rad2Deg × 0.1, about 5.73 degrees per update.
        float arriveRange = 0.5f;

        // Returning here leaves both the yaw and the position untouched for this update.
        if (!unit.state.isUsingSelfProtection)
        {
            return;
        }

        if (currentCommand != null)
        {
            // Because && binds tighter than ||, attack-point commands pass even when there is no
            // target unit.
            if (currentCommand.command.IncludesUnitTarget() && currentCommand.command.targetUnit != null || currentCommand.command.IsAttackingPoint())
            {
                Vector3 pos = !currentCommand.command.IsAttackingPoint() ? currentCommand.command.targetUnit.ServerPosition : currentCommand.command.targetPoint;

                Kite.Angle alignment = default(Kite.Angle);
                bool isAligning = false;

                if (currentCommand.command.IncludesAlignment())
                {
                    alignment = Kite.Angle.FromDir((Kite.Vec2)(pos - unit.ServerPosition));
                    float tolerance = (Kite.Angle.Abs(alignment - unit.ServerYaw)).degrees;

                    if (tolerance > currentCommand.command.alignmentTolerance)
                    {
                        isAligning = true;
                    }
                }

                // Turning goes on while isMoving is still set from the last update, and
                // TurnTowards stops at half the tolerance. With a tolerance of 10, a turn starts
                // beyond 10 degrees and ends only within 5.
                if (isAligning || syncState.isMoving)
                {
                    TurnTowards(alignment, arriveRange, currentCommand.command.alignmentTolerance * 0.5f);
                }
            }
        }

        unit.ServerYaw = currentState.driverProxy.rotation;

        // This requires ownerUnit to be non-null and its server model to be a VehicleServerModel.
        var vehicle = unit.ownerUnit.serverModel as VehicleServerModel;
        // An index outside the gunner list places the crew at the vehicle's own position.
        if (unit.gunnerPositionIdx >= 0 && unit.gunnerPositionIdx < vehicle.gunners.Count)
        {
            seatPosition = vehicle.gunners[unit.gunnerPositionIdx].transform.position;
        }
        else
        {
            seatPosition = unit.ownerUnit.ServerPosition;
        }

        unit.ServerPosition = seatPosition;
    }

    protected void TurnTowards(Kite.Angle alignment, float stepRange, float alignmentTolerance)
    {
        float turnRadius = TurnRadius;
        float speed = Mathf.Rad2Deg * (stepRange / turnRadius);

        currentState.driverProxy.rotation = Kite.Angle.MoveTowards(currentState.driverProxy.rotation, alignment, speed);

        syncState.isMoving = Kite.Angle.Abs(alignment - currentState.driverProxy.rotation).degrees > alignmentTolerance;
        syncState.turningSpeed = syncState.isMoving ? speed : 0;
    }

    protected override void MoveTowards(Vector3 targetPoint, Kite.Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {

    }

    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
    }
}
