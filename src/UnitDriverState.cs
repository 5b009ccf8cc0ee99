/*
 * Per-driver locomotion state that is shared between the driver and its locomotor.
 * OnDriverSelected binds a prototype, copies the driver's limits, clears the flags and zeroes
 * motion. ResetLocomotion zeroes only the speeds, accelerations and velocity, keeping the limits,
 * path and maneuver. CopyTo copies every field except elevationRequest.
 */
using Kite;
public class UnitDriverState
{
    internal DriverProperties prototype;
    internal bool isMoving;
    internal bool reverseProcessed;
    internal float movementSpeed;
    internal float turningSpeed;
    internal float verticalSpeed;
    internal float compositeSpeed;
    internal float acceleration;
    internal float turningAcceleration;
    internal float verticalAcceleration;
    internal float maxMoveSpeed;
    internal float maxAcceleration;
    internal float maxTurnRadius;
    internal Vec2 velocity;
    /// <summary>
    /// A default of −1 sits below zero, the value the aircraft code reads as a request for cruise
    /// height.
    /// </summary>
    internal float elevationRequest = -1;

    internal bool isTransitioningStance;
    internal bool isPatrolling;
    internal OneDubinsPath currentPath;
    internal int currentManeuver;
    internal float currentManeuverParameter;

    internal void CopyTo(UnitDriverState dest)
    {
        dest.prototype = this.prototype;
        dest.isMoving = this.isMoving;
        dest.reverseProcessed = this.reverseProcessed;
        dest.movementSpeed = this.movementSpeed;
        dest.turningSpeed = this.turningSpeed;
        dest.verticalSpeed = this.verticalSpeed;
        dest.compositeSpeed = this.compositeSpeed;
        dest.acceleration = this.acceleration;
        dest.turningAcceleration = this.turningAcceleration;
        dest.verticalAcceleration = this.verticalAcceleration;
        dest.maxMoveSpeed = this.maxMoveSpeed;
        dest.maxAcceleration = this.maxAcceleration;
        dest.maxTurnRadius = this.maxTurnRadius;
        dest.velocity = this.velocity;
        dest.isTransitioningStance = this.isTransitioningStance;
        dest.isPatrolling = this.isPatrolling;
        // The path object is shared, not duplicated, so both states refer to the same
        // OneDubinsPath.
        dest.currentPath = this.currentPath;
        dest.currentManeuver = this.currentManeuver;
        dest.currentManeuverParameter = this.currentManeuverParameter;
    }

    internal void OnDriverSelected(DriverBase driver)
    {
        prototype = (driver != null) ? driver.prototype : null;
        isMoving = false;
        reverseProcessed = false;
        isTransitioningStance = false;
        // With a null driver or prototype, the previous limit values are kept.
        if (prototype != null)
        {
            maxMoveSpeed = driver.MoveSpeed;
            maxAcceleration = driver.Acceleration;
            maxTurnRadius = driver.TurnRadius;
        }
        ResetLocomotion();
    }
    internal bool IsValid()
    {
        // True only after a driver with a prototype has been selected.
        return prototype != null;
    }
    internal void ResetLocomotion()
    {
        movementSpeed = 0;
        turningSpeed = 0;
        verticalSpeed = 0;
        compositeSpeed = 0;
        acceleration = 0;
        turningAcceleration = 0;
        verticalAcceleration = 0;
        velocity = Vec2.zero;
    }
}
