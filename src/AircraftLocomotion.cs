/*
 * Moves an aircraft unit each server frame by driving two spring-like controllers: a
 * SimpleSteeringSystem for heading and a SteeringSystem for altitude. Initialize builds both
 * controllers from the driver's prototype and current pose, and ExecuteMovement then runs a fixed
 * sequence: pick a target altitude over the highest terrain ahead, cap the horizontal speed by the
 * climb rate, steer toward the target direction, apply clamped forward acceleration, and write
 * position, speed and tilt back to the unit and its sync state. The accumulated aileron speed
 * carries the bank between frames.
 */
using System;
using UnityEngine;
using Kite;

internal class AircraftLocomotion : VehicleLocomotion
{
    protected const float minSpeedFactor = 0.6f;

    // vertical positioning
    protected const float elevationFactor = 1f;
    protected const float elevationAccFactor = 0.9f;
    protected const float gravity = -5;
    protected const float foresight = 25f;
    protected const float aircraftTurnThreshold = 0.5f;
    protected const float maxAileron = 45;
    protected const float aileronFilter = 0.05f;
    protected float currentAileronSpeed;

    protected const float tiltFilter = 0.2f;
    [KiteSerializer.Obsolete]
    private SimpleSteeringSystem airSteering = null;
    [KiteSerializer.Obsolete(OriginalName = "elevator")]
    private SteeringSystem elevatorOld = null;
    protected SteeringSystemBase elevator;
    internal override void Initialize(DriverBase driver)
    {
        base.Initialize(driver);
        // Brake strength becomes the mean of brake and acceleration, e.g. brake 10 and
        // acceleration 6 give 8.
        brake = (brake+acceleration) * 0.5f;
        startupTime = 0;
        // Starting from the negated synced turning speed keeps the bank from jumping on the first
        // frame.
        currentAileronSpeed = -driver.syncState.turningSpeed;
        SimpleSteeringSystem simpleSteering = new SimpleSteeringSystem();
        // The speed limit is an angular rate: linear speed over turn radius. For example,
        // MoveSpeed 10, radius 20 and maximalizer 1 give 0.8 rad/s. ExecuteMovement later divides
        // the bank by this limit.
        simpleSteering.Setup(driver.prototype.steerOscillationPeriod, driver.prototype.steerDampingFactor, 
            driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius);
        // Seeding with the unit's yaw makes the controller's value the real heading, which
        // ExecuteMovement copies back into ServerYaw.
        simpleSteering.currentValue = driver.unit.ServerYaw.radian;
        steering = simpleSteering;
        // The elevator works in absolute height and starts at the prototype's cruise height.
        elevator = new SteeringSystem()
        {
            deltaThreshold = 1.5f,
            currentValue = driver.prototype.moveHeight,
            maxSpeed = driver.MoveSpeed * elevationFactor,
            Acceleration = acceleration * elevationAccFactor,
            deltaRange = 10f,
            minAccelerationEffort = 0.05f,
            minInverseAccelerationEffort = 0.05f,
            maxAccelerationEffort = 1.2f,
            maxInverseAccelerationEffort = 1.2f,
            gravity = gravity
        };
    }
    /// <summary>
    /// An elevation carried by the current command wins and is clamped to the prototype's bottom
    /// and ceiling. Otherwise the driver's own request is returned, which may be negative.
    /// </summary>
    private float GetElevationRequest(DriverBase driver)
    {
        if (driver.unit.currentCommand != null && Utils.HasFlag(driver.unit.currentCommand.flags2, CommandFlags2.ElevationDefined))
        {
            return Mathf.Clamp(driver.unit.currentCommand.targetPoint.y, driver.prototype.bottom, driver.prototype.ceiling);
        }
        else
        {
            return driver.elevationRequest;
        }
    }
    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        // If the airSteering or elevatorOld field holds a controller, it replaces the live one and
        // is then cleared, so the swap runs at most once.
        if (airSteering != null)
        {
            steering = airSteering;
            airSteering = null;
        }
        if (elevatorOld != null)
        {
            elevator = elevatorOld;
            elevatorOld = null; 
        }
        if (steering == null || elevator == null)
        {
            return;
        }
        // Without a command or movement, only passive calls go on to update the aircraft.
        if (driver.currentCommand == null || !driver.syncState.isMoving)
        {
            if (!passive)
            {
                return;
            }
        } 
        // Terrain is sampled under the unit and 12.5 and 25 units ahead along its yaw. The highest
        // sample is used, so the aircraft starts climbing before it reaches a rise.
        Vector3 p = driver.unit.ServerPosition;
        Vector3 p1 = driver.unit.ServerPosition + (Vector3)Vec2.Rotate(Vec2.forward * foresight * 0.5f, driver.unit.ServerYaw.degrees);
        Vector3 p2 = driver.unit.ServerPosition + (Vector3)Vec2.Rotate(Vec2.forward * foresight, driver.unit.ServerYaw.degrees);
        float maxElevation = Mathf.Max(TerrainManager.GetSurfaceHeight(p), TerrainManager.GetSurfaceHeight(p1),
            TerrainManager.GetSurfaceHeight(p2));
        float elevationRequest = GetElevationRequest(driver);
        // A negative request means cruise height. For example, request -1, moveHeight 30 and
        // highest terrain 12 give a target of 42.
        elevator.Update((elevationRequest < 0 ? driver.prototype.moveHeight : elevationRequest) + maxElevation, driver.elevationRush);
        driver.syncState.verticalSpeed = elevator.currentSpeed;
        driver.syncState.verticalAcceleration = elevator.currentAcceleration / elevator.Acceleration;

        // Horizontal speed is capped so the combined speed stays within the max: sqrt(max² − vz²),
        // floored at 0. With max 10 and vz 6 this gives 8; when vz exceeds the max it gives 0.
        float goalMaxSpeed = Mathf.Sqrt(Mathf.Max(Utils.Sqr(driver.GetMaxSpeed()) - Utils.Sqr(elevator.currentSpeed), 0));

        float goalMovementSpeed = driver.syncState.movementSpeed;

        float targetMagnitude = driver.currentState.locomotionProxy.targetVelocity.magnitude;
        // The wanted speed is raised to at least 60% of the max and then capped by goalMaxSpeed,
        // so the cap wins. With max 10, goal 8 and target 3 this gives 6.
        targetMagnitude = Mathf.Min(Mathf.Max(targetMagnitude, driver.GetMaxSpeed() * minSpeedFactor), goalMaxSpeed);

        Angle targetRotation;
        // This branch is skipped when the allowed speed is near zero or the proxy's target
        // velocity is near zero. The proxy's rotation is then used in place of an unreliable direction.
        if (targetMagnitude > 0.05f && driver.currentState.locomotionProxy.targetVelocity.magnitude > 0.05f)
        {
            targetRotation = Angle.FromDir(driver.currentState.locomotionProxy.targetVelocity.normalized);
        }
        else
        {
            targetRotation = driver.currentState.locomotionProxy.targetRotation;
        }
        Angle deltaRotationNeed = targetRotation - driver.unit.ServerYaw;

        // Errors under half a degree are zeroed, which keeps the spring from dithering around the
        // target heading.
        if (Mathf.Abs(deltaRotationNeed.degrees) < aircraftTurnThreshold)
        {
            deltaRotationNeed.degrees = 0;
        }

        steering.UpdateDelta(deltaRotationNeed.radian);
        driver.syncState.turningAcceleration = steering.currentAcceleration;
        driver.syncState.turningSpeed = steering.currentSpeed;
        // The value is passed through Angle and written back, so the controller and ServerYaw hold
        // the same heading.
        Angle facing = Angle.FromRadian(steering.currentValue);
        steering.currentValue = facing.radian;
        driver.unit.ServerYaw = facing;

        // This is the acceleration that would reach the wanted speed in one frame. It is clamped
        // to −brake and the acceleration field (the local variable shadows the field). For
        // example, wanted 8, current 5 and a frame of 0.1 give 30; with acceleration 6 it is
        // clamped to 6, so the speed becomes 5.6.
        float acceleration = (targetMagnitude - goalMovementSpeed) / GameLogic.serverFrameTime;

        // decide if braking level is enough.
        if (acceleration < 0 && acceleration < -brake)
        {
            acceleration = -brake;
        }

        // decide if the acceleration power is enough.
        else if (acceleration > 0 && acceleration > this.acceleration)
        {
            acceleration = this.acceleration;
        }
        driver.syncState.acceleration = acceleration;

        // apply the acceleration
        driver.syncState.movementSpeed = driver.syncState.movementSpeed + acceleration * GameLogic.serverFrameTime;
        // Forward speed lies along +y in Vec2 before the rotation by yaw.
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);
        Vector3 newPos = driver.unit.ServerPosition + (Vector3)(driver.syncState.velocity * GameLogic.serverFrameTime);
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed),
            Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));
        // Height comes from the elevator plus the prototype's lift, not from the velocity.
        newPos.y = elevator.currentValue + driver.unit.Prototype.feedback.positionLift;
        driver.unit.ServerPosition = newPos;

        float wantedAileron = -driver.syncState.turningSpeed;
        // The bank rate moves 5% of the way toward the target each frame, so the bank settles
        // gradually.
        currentAileronSpeed = Mathf.Lerp(currentAileronSpeed, wantedAileron, aileronFilter);
        
        // Pitch is atan2(vz, forward speed) in degrees, since Mathf.Rad2Deg = 180 / pi. Bank reaches
        // maxAileron * aileronTiltFactor when the turning speed equals the steering speed limit.
        Quaternion tiltPosition = Quaternion.AngleAxis(Mathf.Rad2Deg * Mathf.Atan2(elevator.currentSpeed, driver.syncState.movementSpeed), 
            Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, Vector3.up) * Vector3.left);
        // For example, speedLimit 0.8, aileron speed 0.4 and factor 1 give a 22.5 degree bank.
        Quaternion aileronTilt = Quaternion.AngleAxis(maxAileron * currentAileronSpeed * driver.prototype.aileronTiltFactor / steering.speedLimit,
            Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, Vector3.up) * Vector3.forward);
        // Tilt eases 20% per frame toward pitch combined with bank.
        driver.unit.ServerTilt = Quaternion.Slerp(driver.unit.ServerTilt, tiltPosition * aileronTilt, tiltFilter);
    }
    /// <summary>
    /// This empty override replaces the base Reset, so neither the proxy nor the sync state is
    /// cleared for aircraft.
    /// </summary>
    internal override void Reset(DriverBase driver)
    {
    }
}
