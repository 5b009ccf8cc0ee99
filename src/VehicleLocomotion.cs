/*
 * Moves ground vehicles kinematically. Each frame it takes target speed and heading from the
 * locomotion proxy and turns yaw through a SteeringSystem with a strict speed limit. It changes
 * linear speed within the brake and acceleration limits, then moves along yaw and aligns to the
 * ground. A startup timer holds movement back: while it is positive only turning and linear
 * accelerations are reported. The timer counts down only on frames that ask for motion. Reset
 * restarts the timer.
 */
using Kite;
using UnityEngine;

/// <summary>
/// Default locomotor for terrestrial and animated vehicles.
/// Controls each physical phase of locomotion separately.
/// </summary>
class VehicleLocomotion : LocomotorBase
{
    /// <summary>
    /// Used both as the integration time step and as the minimum speed for reading a heading from
    /// velocity.
    /// </summary>
    protected const float moveThreshold = 0.05f;
    /// <summary>
    /// Dead zone in degrees for the heading error.
    /// </summary>
    protected const float turnThreshold = 2f;

    protected const float radialSpeedScale = 0.9f;
    protected const float radialAccelerationScale = 0.7f;
    protected const float radialDecelerationScale = 0.4f;

    protected float acceleration;
    protected float brake;
    protected float angularAcceleration;
    protected float startupTimer;

    protected SteeringSystemBase steering;
    protected float startupTime = 0.4f;

    internal override void Initialize(DriverBase driver)
    {
        acceleration = driver.Acceleration;
        brake = DriverBase.GetBrakeAcceleration(driver.MoveSpeed);
        // E.g. moveSpeed 10, turn radius 20, step 0.05, scale 1 give 10 / 20 / 0.05 = 10.
        angularAcceleration = driver.prototype.moveSpeed / driver.TurnRadius / moveThreshold * driver.prototype.angularAccelerationScale;
        startupTimer = startupTime;

        // Initializer assignments run in order, so Deceleration overrides the value Acceleration
        // just set; with strict updates, effort is full once the heading error exceeds π/4.
        steering = new SteeringSystem
        {
            currentValue = driver.unit.ServerYaw.radian,
            maxSpeed = radialSpeedScale * driver.MoveSpeed / driver.TurnRadius,
            Acceleration = radialAccelerationScale * angularAcceleration,
            Deceleration = radialDecelerationScale * angularAcceleration,
            deltaRange = Mathf.PI / 4f,
        };
    }

    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        if (steering == null)
            return;

        if (driver.currentCommand == null || !driver.syncState.isMoving)
            if (!passive)
                return;

        float currSpeed = driver.syncState.movementSpeed;
        float currTurning = driver.syncState.turningSpeed;

        float targetSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;

        Angle targetHeading;
        // Below 0.05 speed the velocity direction is unreliable, so the proxy's target rotation is
        // used instead.
        if (targetSpeed > moveThreshold)
        {
            targetHeading = Angle.FromDir(driver.currentState.locomotionProxy.targetVelocity.normalized);
            // Reversing negates speed and flips the heading so the rear leads.
            if (driver.syncState.reverseProcessed)
            {
                targetSpeed *= -1f;
                targetHeading += Angle.FromDegrees(180);
            }
        }
        else
            targetHeading = driver.currentState.locomotionProxy.targetRotation;

        Angle targetDelta = targetHeading - driver.unit.ServerYaw;
        if (Mathf.Abs(targetDelta.degrees) < turnThreshold)
            targetDelta.degrees = 0f;

        float turningStep = 0f;
        if(startupTimer <= 0)
        {
            // The steering value and ServerYaw are kept equal after each update.
            steering.UpdateDeltaWithStrictSpeedLimit(targetDelta.radian);
            driver.syncState.turningAcceleration = steering.currentAcceleration;
            driver.syncState.turningSpeed = steering.currentSpeed;

            Angle currentYaw = Angle.FromRadian(steering.currentValue);
            steering.currentValue = currentYaw.radian;
            driver.unit.ServerYaw = currentYaw;
        }
        else
        {
            float maxAngularSpeed = driver.GetMaxSpeed() / driver.TurnRadius;
            float targetAngularSpeed = targetDelta.radian / moveThreshold;
            float cappedAngularSpeed = Mathf.Sign(targetDelta.degrees) * maxAngularSpeed;

            float correctedAngularSpeed = Mathf.Abs(targetAngularSpeed) > Mathf.Abs(cappedAngularSpeed) ? cappedAngularSpeed : targetAngularSpeed;
            // During startup, turning acceleration aims at the angular speed for the heading error
            // within one step, capped by max speed over turn radius and by angularAcceleration.
            turningStep = Mathf.Clamp((correctedAngularSpeed - currTurning) / moveThreshold, -angularAcceleration, angularAcceleration);

            driver.syncState.turningAcceleration = turningStep;
        }

        // E.g. target 5, current 4 gives (5 - 4) / 0.05 = 20, then clamped by brake or
        // acceleration.
        float step = (targetSpeed - currSpeed) / moveThreshold;
        if (step < 0.0f)
        {
            if (step < -brake)
                step = -brake;
        }
        else if (step > 0.0f)
        {
            if (step > acceleration)
                step = acceleration;
        }

        driver.syncState.acceleration = step;

        if(startupTimer <= 0)
        {
            // Speed and position change only after startup; before that only acceleration is
            // reported.
            driver.syncState.movementSpeed = driver.syncState.movementSpeed + step * moveThreshold;

            driver.syncState.velocity = Vec2.Rotate(new Vec2(0, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);

            Vec2 delta = driver.unit.ServerPosition + (Vector3)(driver.syncState.velocity * moveThreshold);
            driver.unit.ServerPosition = TerrainManager.AlignToGround(delta, 0f);
        }

        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed) * driver.TurnRadius);

        // E.g. 0.4 startup time needs 8 frames that request motion.
        if (startupTimer > 0f && (turningStep != 0f || targetSpeed != 0f))
            startupTimer -= moveThreshold;
    }

    internal override void Flush(DriverBase driver)
    {
    }

    internal override void Reset(DriverBase driver)
    {
        base.Reset(driver);

        // Reset makes the next movement wait through startup again.
        startupTimer = startupTime;
    }

    internal override void DebugDraw(DriverBase driver) { }
}
