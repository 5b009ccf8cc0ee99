/*
 * A single-axis motion controller holding a value, its speed and its acceleration. Each update
 * picks an acceleration toward or against a remaining delta and limits it so speed stays near
 * maxSpeed. It then integrates value and speed over one server frame. Update turns a target value
 * into a delta with a dead zone. UpdateDelta accelerates until the braking range exceeds the
 * remaining delta, while UpdateDeltaWithStrictSpeedLimit also caps speed to what covers the delta
 * in one frame. Gravity helps motion in the delta's direction and opposes braking.
 */
using UnityEngine;

/// <summary>
/// Determines server unit acceleration, deceleration, speed limits, etc.
/// </summary>
internal abstract class SteeringSystemBase
{
    protected float acceleration;
    protected float deceleration;

    /// <summary>
    /// Setting Acceleration also overwrites deceleration, so Deceleration must be set afterward to
    /// differ.
    /// </summary>
    internal float Acceleration
    {
        get
        {
            return acceleration;
        }
        set
        {
            acceleration = value;
            deceleration = value;
        }
    }

    internal float Deceleration
    {
        set
        {
            deceleration = value;
        }
    }

    internal float currentAcceleration;
    internal float currentSpeed;
    internal float currentValue;

    internal float speedLimit = float.PositiveInfinity;

    internal abstract void Update(float targetValue, bool rush);
    internal abstract void UpdateDelta(float delta);
    internal abstract void UpdateDeltaWithStrictSpeedLimit(float delta);
}


/// <summary>
/// Static steering system controlling speed, acceleration and delta of a single axis.
/// </summary>
internal class SteeringSystem : SteeringSystemBase
{
    internal float maxSpeed = float.PositiveInfinity;
    internal float maxAccelerationEffort = 1.0f; //maximum factor to apply to acceleration
    internal float maxInverseAccelerationEffort = 1.0f; //maximum factor to apply to decceleration, when moving towards the target

    /// <summary>
    /// When positive, efforts scale with |delta| / deltaRange within the effort bounds; zero leaves
    /// full effort.
    /// </summary>
    internal float deltaRange;
    internal float gravity;

    internal float minAccelerationEffort;
    internal float minInverseAccelerationEffort;

    /// <summary>
    /// Deltas smaller than this are treated as zero in Update.
    /// </summary>
    internal float deltaThreshold;

    internal override void Update(float targetValue, bool rush)
    {
        float delta = targetValue - currentValue;

        if (Mathf.Abs(delta) < deltaThreshold)
            delta = 0f;

        UpdateDelta(delta);
    }

    internal override void UpdateDelta(float delta)
    {
        // E.g. acceleration 4, deceleration 3, gravity 1 and positive delta give 5 and 2;
        // Mathf.Sign(0) is 1, so a zero delta counts as positive.
        float maxAcceleration = acceleration + Mathf.Sign(delta) * gravity;
        float accelerationEffort = maxAcceleration;

        float maxInverseAcceleration = deceleration - Mathf.Sign(delta) * gravity;
        float inverseAccelerationEffort = maxInverseAcceleration;

        if (deltaRange > 0.0f)
        {
            // E.g. deltaRange π/4 and delta π/8 give half effort, clamped between the min and max
            // effort fields.
            accelerationEffort = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, minAccelerationEffort, maxAccelerationEffort) * maxAcceleration;
            inverseAccelerationEffort = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, minInverseAccelerationEffort, maxInverseAccelerationEffort) * maxInverseAcceleration;
        }

        float gravityToMaintainSpeed = gravity;

        if (delta == 0.0f)
        {
            float stopDelta = Mathf.Abs(currentSpeed) <= 0 ? 0f : DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0.0f, inverseAccelerationEffort);

            // With no delta, speed is braked toward zero by at most |speed| / frame, e.g. speed
            // 0.1, frame 0.05, effort 5 give 2 and stop exactly.
            currentAcceleration = stopDelta <= 0.0f ? 0.0f : -Mathf.Sign(currentSpeed) * Mathf.Min(inverseAccelerationEffort, Mathf.Abs(currentSpeed) / GameLogic.serverFrameTime);

            float inverseStepLimit = currentSpeed > 0 ? (maxSpeed + gravityToMaintainSpeed - currentSpeed) / GameLogic.serverFrameTime : (maxSpeed - gravityToMaintainSpeed + currentSpeed) / GameLogic.serverFrameTime;
            currentAcceleration = Mathf.Clamp(currentAcceleration, -inverseStepLimit, inverseStepLimit);
        }
        else
        {
            // Braking range only applies while moving toward the target; otherwise it is zero and
            // the system always accelerates.
            float inverseAccelerationRange = delta * currentSpeed <= 0.0f ? 0.0f : DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0.0f, inverseAccelerationEffort);

            currentAcceleration = Mathf.Abs(delta) > inverseAccelerationRange ? Mathf.Sign(delta) * accelerationEffort : -Mathf.Sign(delta) * inverseAccelerationEffort;

            // Limits acceleration to what brings speed to maxSpeed plus gravity in one frame, e.g.
            // max 2, speed 1.5, frame 0.05 give 10.
            float stepLimit = delta > 0f ? (maxSpeed + gravityToMaintainSpeed - currentSpeed) / GameLogic.serverFrameTime : (maxSpeed - gravityToMaintainSpeed + currentSpeed) / GameLogic.serverFrameTime;
            currentAcceleration = Mathf.Clamp(currentAcceleration, -stepLimit, stepLimit);
        }

        // Constant-acceleration step; value is updated before speed so it uses the old speed.
        currentValue += currentSpeed * GameLogic.serverFrameTime + 0.5f * currentAcceleration * Utils.Sqr(GameLogic.serverFrameTime);
        currentSpeed += currentAcceleration * GameLogic.serverFrameTime;
    }

    internal override void UpdateDeltaWithStrictSpeedLimit(float delta)
    {
        float maxAcceleration = acceleration + Mathf.Sign(delta) * gravity;
        float accelerationEffort = maxAcceleration;

        float maxInverseAcceleration = deceleration - Mathf.Sign(delta) * gravity;
        float inverseAccelerationEffort = maxInverseAcceleration;

        if (deltaRange > 0.0f)
        {
            accelerationEffort = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, 0.0f, 1.0f) * maxAcceleration;
            inverseAccelerationEffort = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, 0.0f, 1.0f) * maxInverseAcceleration;
        }

        float inverseAccelerationRange = delta * currentSpeed <= 0.0f ? 0.0f : DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0.0f, inverseAccelerationEffort);

        // Braking here uses the full maxInverseAcceleration, unscaled by deltaRange.
        currentAcceleration = Mathf.Abs(delta) > inverseAccelerationRange ? Mathf.Sign(delta) * accelerationEffort : -Mathf.Sign(delta) * maxInverseAcceleration;

        float gravityToMaintainSpeed = gravity;
        // Speed is capped to one that covers the remaining delta in one frame, e.g. delta 0.01
        // over 0.05 gives 0.2, so the value does not overshoot.
        float compositeSpeed = Mathf.Min((Mathf.Abs(delta) / GameLogic.serverFrameTime), maxSpeed);

        float stepLimit = delta > 0.0f ? ((compositeSpeed + gravityToMaintainSpeed - currentSpeed) / GameLogic.serverFrameTime) : ((compositeSpeed - gravityToMaintainSpeed + currentSpeed) / GameLogic.serverFrameTime);
        currentAcceleration = Mathf.Clamp(currentAcceleration, -stepLimit, stepLimit);

        currentValue += currentSpeed * GameLogic.serverFrameTime + 0.5f * currentAcceleration * Utils.Sqr(GameLogic.serverFrameTime);
        // Speed is also clamped to ±maxSpeed after integration.
        currentSpeed = Mathf.Clamp(currentSpeed + currentAcceleration * GameLogic.serverFrameTime, -maxSpeed, maxSpeed);
    }
}
