/*
 * Drives a watercraft by feeding forces into its physics body instead of setting its position.
 * Each frame it measures forward speed along the body's heading and derives a propulsion force
 * clamped to the acceleration. A PID pilot supplies steering: it follows a point ahead while
 * arriving without separate steering, and otherwise matches the target rotation. The steering
 * wheel is rate-limited, and after both go to physicsBody.Control the body's velocity is read back
 * into sync state. Reset and Flush brake forward speed toward zero and reset the proxy and sync
 * locomotion, and with no WatercraftServerModel movement does nothing.
 */
using Kite;
using UnityEngine;

/// <summary>
/// Custom locomotor for watercraft.
/// </summary>
class PhysicalLocomotion : VehicleLocomotion
{
    WatercraftServerModel serverModel;
    PIDPilot pilot;
    /// <summary>
    /// Persists between frames and moves toward the pilot output by angularAcceleration *
    /// moveThreshold each frame.
    /// </summary>
    float steeringWheel;

    internal override void Initialize(DriverBase driver)
    {
        base.Initialize(driver);

        serverModel = driver.unit.serverModel as WatercraftServerModel;
        pilot = new PIDPilot(driver.prototype.autopilot);
    }

    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        if (serverModel == null) 
            return;

        bool hasCommand = driver.currentCommand != null && driver.syncState.isMoving;
        if (!hasCommand && !passive) 
            return;

        Vec2 currPosition = driver.unit.ServerPosition;
        // Steering target is where the target velocity would carry the unit in one 0.05 step, e.g.
        // (10, 0) gives a point 0.5 ahead.
        Vec2 targetPosition = currPosition + driver.currentState.locomotionProxy.targetVelocity * moveThreshold;

        // Forward speed is velocity projected on the heading, negative when drifting backward.
        float currAbsSpeed = Vec2.Dot(serverModel.physicsBody.velocity, serverModel.physicsBody.rotation.ToDir());
        float targetAbsSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;

        if (driver.syncState.reverseProcessed)
            targetAbsSpeed *= -1;

        acceleration = driver.GetAcceleration(false);
        // E.g. target 10, current 8 gives (10 - 8) / 0.05 = 40, then clamped to the acceleration.
        float propulsion = Mathf.Clamp((targetAbsSpeed - currAbsSpeed) / moveThreshold, -acceleration, acceleration);

        float steering = 0f;
        if (hasCommand && driver.currentState.proxyArriving == ArrivalState.InProgress && !driver.currentState.locomotionProxy.separateSteering)
            steering = pilot.Control(serverModel.physicsBody.position, serverModel.physicsBody.rotation, targetPosition, moveThreshold, driver.syncState.reverseProcessed);
        else
            steering = pilot.Control(serverModel.physicsBody.rotation, driver.currentState.locomotionProxy.targetRotation, moveThreshold);

        steeringWheel = Mathf.MoveTowards(steeringWheel, steering, angularAcceleration * moveThreshold);
        // Steering strength grows with the square of speed over max speed, e.g. 5 of 10 gives
        // 0.25; with separate steering the lower bound of 1 gives full strength.
        float propulsionScale = Mathf.Clamp(Mathf.Abs(currAbsSpeed) / driver.GetMaxSpeed(), driver.currentState.locomotionProxy.separateSteering ? 1 : 0, 1).Sqr();

        var propulsionForceDir = serverModel.physicsBody.rotation.ToDir();
        // With separate steering the push follows the target velocity direction, not the hull
        // heading.
        if (driver.currentState.locomotionProxy.separateSteering)
            propulsionForceDir = driver.currentState.locomotionProxy.targetVelocity.normalized;

        serverModel.physicsBody.Control(propulsion * propulsionForceDir, steeringWheel * propulsionScale, 1.0f);
        driver.syncState.velocity = serverModel.physicsBody.velocity;
        driver.syncState.movementSpeed = serverModel.physicsBody.velocity.magnitude;
        // Angular velocity in degrees is turned into linear speed at the turn radius.
        driver.syncState.turningSpeed = serverModel.physicsBody.angularVelocity * Mathf.Deg2Rad * driver.TurnRadius;

        float compositeSpeed = Mathf.Max(driver.syncState.movementSpeed, Mathf.Abs(driver.syncState.turningSpeed));
        // Acceleration is the change in composite speed over one step, so the previous composite
        // speed must be read before it is overwritten.
        driver.syncState.acceleration = (compositeSpeed - driver.syncState.compositeSpeed) / moveThreshold;
        driver.syncState.compositeSpeed = compositeSpeed;
    }

    internal override void Flush(DriverBase driver)
    {
        Reset(driver);
    }

    internal override void Reset(DriverBase driver)
    {
        if (serverModel != null)
        {
            Vec2 currPosition = driver.unit.ServerPosition;
            float vel = Vec2.Dot(serverModel.physicsBody.velocity, serverModel.physicsBody.rotation.ToDir());
            // Force that would cancel forward speed in one step, clamped to the acceleration.
            float accel = Mathf.Clamp(-vel / moveThreshold, -acceleration, acceleration);

            float steering = pilot.Control(serverModel.physicsBody.rotation, driver.currentState.locomotionProxy.targetRotation, moveThreshold);
            steeringWheel = Mathf.MoveTowards(steeringWheel, steering, angularAcceleration * moveThreshold);

            serverModel.physicsBody.Control(accel * serverModel.physicsBody.rotation.ToDir(), steeringWheel, 1.0f);
        }
        driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);

        driver.syncState.ResetLocomotion();
    }

    internal override void DebugDraw(DriverBase driver) { }
}
