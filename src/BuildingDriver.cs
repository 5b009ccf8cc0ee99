using UnityEngine;
using System;

public class BuildingDriver : DriverBase
{
    private bool initialized = false;
    private Vector3 seatPosition; //The unit's position relative to the building if it's in one, otherwise it's actual position. Interpolated smoothly.
    private Kite.Angle seatHeading; //NOTE: The building's position must not rotate during a mission.
    const float arriveDistance = 0.0025000002f; //Necessary hysteresis check, and small inaccuracies under, so that units get to the right place. Will otherwise make units stick to the ground when transitioning or worse.
    /// <summary>
    /// Cosine of 80 degrees, about 0.17. A gunner post counts as "in front" when it lies within 80
    /// degrees of the direction to the target.
    /// </summary>
    private float allowedAngleDeviance = Mathf.Cos(80 * Mathf.Deg2Rad);
    internal const float buildingAlignmentTolerance = 50; //This is the signed angle that the crew can never turn beyond. This means that if the crew gets a command to look to straight ahead (0 degrees), but the building's rotation makes it look 20 degrees to the left, the crew turns to 20-alignmentTolerance etc. In degrees.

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
        // Clearing this makes the next update snap the unit back to its seat.
        initialized = false;

        syncState.isMoving = false;
        syncState.movementSpeed = 0;
        syncState.turningSpeed = 0;
    }

    /// <summary>
    /// On the first update after activation, the unit snaps to its seat and the rotation syncs to
    /// its yaw. It returns true so that this frame does nothing else.
    /// </summary>
    private bool ReInitializeOnDemand()
    {
        if (!initialized)
        {
            UpdateCrewPos(out seatPosition, out seatHeading);
            unit.ServerPosition = seatPosition;
            currentState.driverProxy.rotation = unit.ServerYaw;
            initialized = true;
            return true;
        }
        return false;
    }

    internal bool UpdateCrewPos(out Vector3 targetPoint, out Kite.Angle seatHeading) //Acquires a crewmember's position and heading in a building, and returns whether the unit still has to move to get there.
    {
        var building = GetContainingBuildingServerModel();
        targetPoint = GetContainedPosition();
        seatHeading = unit.ServerYaw;
        if (building != null)
        {
            building.GetWindowInfo(unit, ref targetPoint, ref seatHeading);
        }
        // The result is true while the seat is more than sqrt(0.0025), i.e. 0.05 m, away from the
        // target; this comparison is what stops the movement.
        return (targetPoint - seatPosition).sqrMagnitude > arriveDistance;
    }

    private bool IsInTrench()
    {
        return unit.ownerUnit != null ? unit.ownerUnit.GetUnitType() == UnitType.Trench : false;
    }

    private BuildingServerModel GetContainingBuildingServerModel()
    {
        return (unit.ownerUnit != null) ? unit.ownerUnit.serverModel as BuildingServerModel : null;
    }

    private Vector3 GetContainedPosition()
    {
        return (unit.ownerUnit != null) ? unit.ownerUnit.ServerPosition : unit.ServerPosition;
    }

    internal override void ServerUpdate()
    {
        if (ReInitializeOnDemand())
        {
            return;
        }

        // Distance covered in one step, scaled from MoveSpeed.
        float arriveRange = MoveSpeed * arriveSpeedThreshold;

        Vector3 targetPoint = Vector3.zero;
        syncState.movementSpeed = 0;
        syncState.turningSpeed = 0;

        bool hasMoved = false;

        if (UpdateCrewPos(out targetPoint, out seatHeading))
        {
            // Units in a trench still glide their seat position, but the position is not counted
            // as moved. The step is 10 times larger outside trenches, so the move into a building
            // finishes quickly.
            hasMoved = !IsInTrench();
            MoveTowards(targetPoint, Kite.Angle.FromDir((Kite.Vec2)(targetPoint - unit.ServerPosition)), hasMoved ? arriveRange * 10 : arriveRange, 0, false);
        }
        else if (IsTransitioningStance())
        {
            UpdateStanceTransition();
        }
        else if (currentCommand != null)
        {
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

                // A turn keeps going after alignment has been reached, as long as isMoving is set,
                // until it falls within half the command's tolerance. This hysteresis stops
                // jittering at the edge of the tolerance.
                if (isAligning || syncState.isMoving)
                {
                    TurnTowards(pos, alignment, arriveRange, currentCommand.command.alignmentTolerance * 0.5f);
                }
            }
        }
        else if (IsInTrench())
        {
            syncState.isMoving = false;
        }
        else
        {
            // With no command, the unit turns back to its seat heading and stops within 5 degrees.
            TurnTowards(Vector3.zero, seatHeading, arriveRange, 5);
        }

        if (currentCommand != null)
        {
            currentCommand.processed = true;
        }

        // Unless the seat is moving outside a trench, the unit is pinned to the interpolated seat
        // position every frame.
        if (!hasMoved)
        {
            unit.ServerPosition = seatPosition;
        }

        unit.ServerYaw = currentState.driverProxy.rotation;
    }

    protected void TurnTowards(Vector3 targetPoint, Kite.Angle alignment, float stepRange, float alignmentTolerance)
    {
        float turnRadius = TurnRadius;
        // Angular step in degrees equals arc length divided by radius, e.g. 0.5 / 5 = 0.1 rad, or
        // about 5.7 degrees.
        float speed = Mathf.Rad2Deg * (stepRange / turnRadius);

        currentState.driverProxy.rotation = Kite.Angle.MoveTowards(currentState.driverProxy.rotation, alignment, speed);

        Kite.Vec2 crewDir = seatHeading.ToDir();

        Kite.Angle deltaAngle = Kite.Angle.AngleBetween(crewDir, currentState.driverProxy.rotation.ToDir());
        // Outside trenches, the heading is clamped to 50 degrees on either side of the seat
        // heading, so crew never face into the building wall.
        if (!IsInTrench())
        {
            if (deltaAngle.degrees < -buildingAlignmentTolerance)
            {
                currentState.driverProxy.rotation = Kite.Angle.FromDir(Kite.Vec2.Rotate(crewDir, buildingAlignmentTolerance));
            }
            else if (deltaAngle.degrees > buildingAlignmentTolerance)
            {
                currentState.driverProxy.rotation = Kite.Angle.FromDir(Kite.Vec2.Rotate(crewDir, -buildingAlignmentTolerance));
            }
        }

        syncState.isMoving = Kite.Angle.Abs(alignment - currentState.driverProxy.rotation).degrees > alignmentTolerance;
        syncState.turningSpeed = syncState.isMoving ? speed : 0;
    }

    protected override void MoveTowards(Vector3 targetPoint, Kite.Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {
        BuildingServerModel containedInBuilding = null;
        if (unit.ownerUnit != null)
        {
            containedInBuilding = unit.ownerUnit.serverModel as BuildingServerModel;
        }

        //If we're in a buidling, check for gunners within a reasonable range, and that is closer to us than the associated target point. If so we instead access that target point.
        if (containedInBuilding != null)
        {
            // Direction and squared distance are taken before normalising, since the squared
            // distance is the cap for the gunner search.
            Vector3 dirVec = targetPoint - seatPosition;
            float minTargetDistanceSqr = dirVec.sqrMagnitude;
            dirVec.Normalize();
            for (int i = 0, count = containedInBuilding.gunners.Count; i < count; ++i)
            {
                Vector3 targetDelta = containedInBuilding.gunners[i].transform.position - seatPosition;
                float distSqr = targetDelta.sqrMagnitude;
                targetDelta.Normalize();
                if (distSqr > arriveDistance &&  //Insert small check here to not accidentally treat ourselves as an actual "possible battlepost".
                    distSqr < minTargetDistanceSqr && //Only targets in front of ourselves that are closer to our seat than the target point are possible.
                    Vector3.Dot(targetDelta, dirVec) > allowedAngleDeviance)
                {
                    minTargetDistanceSqr = distSqr;
                    targetPoint = containedInBuilding.gunners[i].transform.position;
                }
            }
        }

        // Only the seat moves here; unit.ServerPosition is updated by the caller.
        seatPosition = Vector3.MoveTowards(seatPosition, targetPoint, stepRange);

        Kite.Angle sourceAngle = Kite.Angle.FromDir((Kite.Vec2)(seatPosition - unit.ServerPosition));
        currentState.driverProxy.rotation = Kite.Angle.MoveTowards(currentState.driverProxy.rotation, sourceAngle, Mathf.Rad2Deg * (stepRange / TurnRadius));

        syncState.movementSpeed = MoveSpeed;
        syncState.isMoving = true;
    }

    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
    }
}
