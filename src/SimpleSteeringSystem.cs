/*
 * Damped-spring steering. The heading error pulls with stiffness (2π/T)² and the speed is damped
 * by factor·4π/T. For example, T = 2 gives a stiffness of about 9.87 and, with factor 1, a damping
 * of about 6.28. speedLimit is stored for callers and is not enforced here.
 */
using UnityEngine;
using Kite;
internal class SimpleSteeringSystem : SteeringSystemBase
{
    private float spring;
    private float damping;
    internal void Setup(float oscillationPeriod, float dampingFactor, float maxSpeed)
    {
        spring = Utils.Sqr(Mathf.PI * 2 / oscillationPeriod);
        damping = dampingFactor * (Mathf.PI * 2 * 2 / oscillationPeriod);
        speedLimit = maxSpeed;
    }
    internal override void UpdateDelta(float delta)
    {
        currentAcceleration = -damping * currentSpeed + spring * delta;
        // Uses constant-acceleration kinematics: v·dt + ½·a·dt².
        currentValue += (currentSpeed + 0.5f * currentAcceleration * GameLogic.serverFrameTime) * GameLogic.serverFrameTime;
        currentSpeed += currentAcceleration * GameLogic.serverFrameTime;
    }
    internal override void Update(float targetValue, bool rush)
    {
        Debug.LogError("Locomotion Method not implemented");
    }
    internal override void UpdateDeltaWithStrictSpeedLimit(float delta)
    {
        Debug.LogError("Locomotion Method not implemented");
    }
}
