/*
 * Computes the proxy speed for a naval path driver and returns how far the proxy moves this step.
 * It starts from the position's speed limit and drops to zero on braking, on a boarding end, or
 * when the proxy lies behind the unit after arrival completes. It then scales the speed by how far
 * ahead of the unit the proxy sits compared with the autopilot's prediction distance.
 */
using UnityEngine;
using Kite;

public class NavalDriver : PathDriver
{
    public NavalDriver()
    {
    }

    protected override float UpdateProxySpeed(float deltaTime)
    {
        // A zero or negative step returns zero without changing proxy state.
        if (deltaTime <= 0)
            return 0f;

        Vec2 currPosition = unit.ServerPosition;
        bool endReachedByBoarding = false;
        float speedLimit = GetMaxSpeed(currPosition, out endReachedByBoarding);
        float targetSpeed = speedLimit;
        float moveDelta = currentState.proxySpeed * deltaTime;
        currentState.proxyAcceleration = 0f;

        if (currentState.brake || endReachedByBoarding)
            targetSpeed = 0.0f;

        Vec2 delta = currentState.driverProxy.position - currPosition;
        // Distance of the proxy ahead of the unit along the proxy's heading; negative means it is
        // behind.
        float alongDot = Vec2.Dot(delta, currentState.driverProxy.heading);

        //prevent crippling turns
        if (alongDot < 0 && currentState.proxyArriving == ArrivalState.Complete)
        {
            targetSpeed = 0.0f;
        }

        float predictionDistance = prototype.autopilot.predictionDistance;
        // With prediction distance 10: alongDot 15 gives factor 0.5, alongDot 0 gives 2, and 20 or
        // more gives 0, so a proxy far ahead slows while one close by runs at up to twice the
        // limit.
        float avoidanceFactor = 1.0f - Mathf.Clamp((alongDot - predictionDistance) / prototype.autopilot.predictionDistance, -1.0f, 1.0f);

        targetSpeed *= avoidanceFactor;

        currentState.proxySpeed = targetSpeed;

        moveDelta = currentState.proxySpeed * deltaTime;

        return moveDelta;
    }
}
