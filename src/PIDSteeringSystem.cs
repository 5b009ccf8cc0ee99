/*
 * Steering controller whose acceleration comes from a PID pilot. The value and speed are
 * integrated explicitly each server frame. Setup must run first to create the pilot. Update uses
 * the rush pilot only when a rush is requested and a rush prototype was supplied.
 */
using Kite;
using UnityEngine;
internal class PIDSteeringSystem : SteeringSystemBase
{
    private PIDPilot pilot;
    private PIDPilot rushPilot;

    internal void Setup(PIDPilotPrototype prototype, float speedLimit, PIDPilotPrototype rushPrototype = null)
    {
        pilot = new PIDPilot(prototype);
        if (rushPrototype != null)
        {
            rushPilot = new PIDPilot(rushPrototype);
        }
        this.speedLimit = speedLimit;
    }
    internal override void UpdateDelta(float delta)
    {
        currentAcceleration = pilot.Control(delta, GameLogic.serverFrameTime);
        // The value advances with the previous speed before this frame's acceleration changes the
        // speed.
        currentValue += currentSpeed * GameLogic.serverFrameTime;
        currentSpeed += currentAcceleration * GameLogic.serverFrameTime;
    }
    internal override void Update(float targetValue, bool rush)
    {
        // Without a rush pilot, rush requests fall back to the normal pilot.
        if (rush && rushPilot != null)
        {
            currentAcceleration = rushPilot.Control(currentValue, targetValue, GameLogic.serverFrameTime);
        }
        else
        {
            currentAcceleration = pilot.Control(currentValue, targetValue, GameLogic.serverFrameTime);
        }
        currentValue += currentSpeed * GameLogic.serverFrameTime;
        currentSpeed += currentAcceleration * GameLogic.serverFrameTime;
    }
    internal override void UpdateDeltaWithStrictSpeedLimit(float delta)
    {
        Debug.LogError("Locomotion Method not implemented");
    }
}
