/*
 * Default locomotion follows the locomotion proxy exactly. Each frame the unit moves by the target
 * velocity, is aligned to the ground and snaps to the target rotation, and the speeds and
 * acceleration are derived from that step. Subclasses override Initialize, ExecuteMovement and
 * Reset, and Flush reaches the overridden Reset.
 */
using UnityEngine;
using Kite;
internal class LocomotorBase
{

    internal virtual void Initialize(DriverBase driver)
    {
        // empty method to support polymorphism.
    }
    internal virtual void ExecuteMovement(DriverBase driver, bool passive)
    {
        Vec2 newPos = (Vec2)(driver.unit.ServerPosition + (Vector3)(driver.currentState.locomotionProxy.targetVelocity * GameLogic.serverFrameTime));
        driver.syncState.velocity = driver.currentState.locomotionProxy.targetVelocity;
        // The next position is computed in 2D and handed to AlignToGround with an offset of 0.
        driver.unit.ServerPosition = TerrainManager.AlignToGround(newPos, 0f);
        Angle targetRotation = driver.currentState.locomotionProxy.targetRotation;
        Vec2 currentDir = driver.unit.ServerYaw.ToDir();
        Vec2 nextDir = targetRotation.ToDir();
        Angle deltaAngle = Angle.AngleBetween(currentDir, nextDir);
        driver.syncState.movementSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;
        // The heading change is turned into rim speed. For example, 0.1 rad, radius 5 and a frame
        // of 0.05 give 10.
        driver.syncState.turningSpeed = deltaAngle.radian * driver.TurnRadius / GameLogic.serverFrameTime;
        float compositeSpeed = Mathf.Max(
            driver.syncState.movementSpeed,
            Mathf.Abs(driver.syncState.turningSpeed)
        );
        // Acceleration is the change in composite speed from the previous frame. For that reason
        // the previous compositeSpeed is overwritten only after this line.
        driver.syncState.acceleration =
        (compositeSpeed - driver.syncState.compositeSpeed) / GameLogic.serverFrameTime;
        driver.syncState.compositeSpeed = compositeSpeed;
        driver.unit.ServerYaw = targetRotation;


    }
    internal virtual void Flush(DriverBase driver)
    {
        // Because Reset is virtual, a subclass's Reset also decides what Flush does.
        Reset(driver);
    }
    internal virtual void Reset(DriverBase driver)
    {
        driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);
        driver.syncState.ResetLocomotion();
    }
    internal virtual void DebugDraw(DriverBase driver)
    {
    }
}
