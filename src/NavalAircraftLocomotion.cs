/*
 * Moves a carrier-borne aircraft along its carrier's deck while it has a takeoff or landing
 * command, and hands every other command to the base aircraft locomotion. ExecuteMovement
 * dispatches on the command type to ExecuteManeouver. On its first call of a maneuver, that method
 * reads the carrier's naval aircraft settings and caches the deployer muzzle. Each frame it then
 * copies the carrier's yaw, computes a deck position, stacks the aircraft, watercraft and deck
 * tilts, and raises the unit by its lift offset. The fields distanceTaken, aircraftDeployerMuzzle
 * and maneuverInited carry progress between frames, and Reset clears them once the command
 * completes so the next maneuver initializes again. ExecuteTakeoffMovement is a separate takeoff
 * path that looks up the muzzle itself and never sets maneuverInited.
 */
using Kite;
using UnityEngine;

internal class NavalAircraftLocomotion : AircraftLocomotion
{
    /// <summary>
    /// Runway distance covered in the current maneuver; InitManeouver may start it negative so the
    /// aircraft begins behind the muzzle.
    /// </summary>
    protected float distanceTaken;
    protected ServerTransform aircraftDeployerMuzzle;
    /// <summary>
    /// Set by InitManeouver and cleared by Reset, so carrier settings and the muzzle are looked up
    /// once per maneuver.
    /// </summary>
    private bool maneuverInited;

    public UnitPrototype.NavalAircraft navalAircraftProperties;

    internal override void Initialize(DriverBase driver)
    {
        base.Initialize(driver);
        // Brake becomes the mean of brake and acceleration, e.g. brake 10 and acceleration 4 give
        // 7.
        this.brake = (this.brake + this.acceleration) * 0.5f;

        this.startupTime = 0.0f;

        this.currentAileronSpeed = -driver.syncState.turningSpeed;

        var newSteering = new PIDSteeringSystem();
        // The limit passed to the yaw PID is steerMaximalizer * MoveSpeed * 1.6 / TurnRadius, e.g.
        // 1 * 50 * 1.6 / 100 = 0.8; seeding with the current yaw in radians avoids a jump on the
        // first update.
        newSteering.Setup(driver.prototype.autopilot, driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius, null);
        newSteering.currentValue = driver.unit.ServerYaw.radian;
        this.steering = newSteering;

        newSteering = new PIDSteeringSystem();
        // The altitude PID uses the same limit, receives the dive autopilot only when useDive is
        // set, and is seeded with the current height.
        newSteering.Setup(driver.prototype.elevationAutoPilot, driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius, driver.prototype.useDive  ? driver.prototype.diveAutoPilot : null);
        newSteering.currentValue = driver.unit.ServerPosition.y;
        this.elevator = newSteering;
        this.elevator.Acceleration = driver.prototype.elevationAutoPilot.maxControl;
    }

    private void Reset()
    {
        distanceTaken = 0;
        aircraftDeployerMuzzle = null;
        maneuverInited = false;
    }

    private void InitManeouver(DriverBase driver)
    {
        navalAircraftProperties = driver.unit.carrier.Prototype.navalAircraft;
        GetAircraftDeployerMuzzle(driver);
        // Negative start offset, e.g. takeoffRunwayOffset 20 and intParam2 2 give -40, placing the
        // aircraft 40 units behind the muzzle along its forward axis.
        distanceTaken = -navalAircraftProperties.takeoffRunwayOffset * driver.unit.currentCommand.intParam2;
        maneuverInited = true;
    }

    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        // A missing command or command object resolves to None and falls through to the base
        // movement.
        switch (driver.currentCommand?.command?.commandType ?? UnitCommandType.None)
        {
            case UnitCommandType.AircraftTakeoff:
                ExecuteManeouver(driver, ManeouverType.Takeoff);
                break;
            case UnitCommandType.AircraftLand:
                ExecuteManeouver(driver, ManeouverType.Landing);
                break;
            default:
                base.ExecuteMovement(driver, passive);
                break;
        }
    }

    internal void ExecuteTakeoffMovement(DriverBase driver)
    {
        // The muzzle is taken from the first gunner's weapon on the carrier; if none is found the
        // error is logged and this frame does nothing.
        if (aircraftDeployerMuzzle == null)
        {
            var carrierModel = driver.unit.carrier.serverModel as VehicleServerModel;
            var muzzles = carrierModel.GetWeaponMuzzle(driver.unit.carrier.gunners[0].serverWeapon.weaponId);
            if (muzzles != null && muzzles.parts.Count > 0)
            {
                aircraftDeployerMuzzle = muzzles.parts[0];
            }
            else
            {
                Debug.LogError("No naval deployer muzzle parts found for carrier " + driver.unit.carrier.name);
                return;
            }

            Debug.Log(driver.unit.carrier.gunners[0].weaponInfo.weaponName + ", " + muzzles.parts.Count);
        }

        // Horizontal share of max speed once vertical elevator speed is removed, e.g. max 50 and
        // vertical 30 give 40; Max with zero keeps the square root from going negative.
        float horizontalSpeed = Mathf.Sqrt(Mathf.Max(Utils.Sqr(driver.GetMaxSpeed()) - Utils.Sqr(elevator.currentSpeed), 0.0f));

        float speed = driver.syncState.movementSpeed;
        float targetSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;

        {
            // Target is raised to the minimum speed, then capped by horizontal speed; since Min
            // runs last, the cap wins if the two conflict.
            float minSpeed = driver.GetMaxSpeed() * minSpeedFactor;

            targetSpeed = Mathf.Max(targetSpeed, minSpeed);
            targetSpeed = Mathf.Min(targetSpeed, horizontalSpeed);
        }

        // Acceleration that would reach the target in one frame, then limited to the range -brake
        // to acceleration.
        float acc = (targetSpeed - speed) / GameLogic.serverFrameTime;
        if (acc < 0.0f)
        {
            if (acc < -brake)
                acc = -brake;
        }
        else if (acc > 0.0f)
        {
            if (acc > acceleration)
                acc = acceleration;
        }

        driver.syncState.acceleration = acc;
        driver.syncState.movementSpeed = driver.syncState.movementSpeed + acc * GameLogic.serverFrameTime;
        // Forward velocity (0, speed) rotated by the unit's yaw.
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0, driver.syncState.movementSpeed), (driver.unit.ServerYaw).degrees);

        Vector3 delta = driver.unit.ServerPosition + (Vector3)(driver.syncState.velocity * GameLogic.serverFrameTime);

        // Composite speed is the larger of linear speed and turning speed times turn radius.
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        float distanceDelta = Vector3.Distance(driver.unit.ServerPosition, delta);
        distanceTaken += distanceDelta;

        Debug.Log(driver.unit.prototype.feedback.positionLift.ToString());
        Quaternion qYaw = Quaternion.AngleAxis((driver.unit.ServerYaw).degrees, Vector3.up);
        driver.unit.ServerTilt = Quaternion.AngleAxis(driver.unit.prototype.feedback.bodyTilt, qYaw * Vector3.right);
        
        // Height is pinned to the muzzle plus lift, whatever the horizontal integration produced.
        delta.y = aircraftDeployerMuzzle.position.y + driver.unit.prototype.feedback.positionLift;
        driver.unit.ServerPosition = delta;


        // On reaching the runway length the command completes and distance and muzzle are cleared
        // for the next takeoff.
        if (distanceTaken >= driver.unit.carrier.Prototype.navalAircraft.takeoffRunwayLength)
        {
            driver.unit.CompleteCommand();

            distanceTaken = 0;
            aircraftDeployerMuzzle = null;
        }
    }

    internal void ExecuteManeouver(DriverBase driver, ManeouverType maneouver)
    {
        if (!maneuverInited)
        {
            InitManeouver(driver);
        }

        // Yaw follows the carrier every frame so the aircraft stays aligned with the deck.
        driver.unit.ServerYaw = driver.unit.carrier.ServerYaw;

        Vector3 delta = maneouver == ManeouverType.Takeoff ? CalculateHorizontalTakeoffMovement(driver) : CalculateHorizontalLandingMovement(driver);

        Quaternion qYaw = Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, Vector3.up);
        Quaternion deckTilt = driver.unit.carrier.ServerTilt;
        Quaternion wateTilt = ((WatercraftServerModel)driver.unit.carrier.serverModel).body.localRotation;
        // Tilt combines the aircraft's pitch about its yaw-rotated right axis with the watercraft
        // body's local rotation and the carrier tilt; the cast expects a WatercraftServerModel on
        // the carrier.
        driver.unit.ServerTilt = Quaternion.AngleAxis(driver.unit.prototype.feedback.bodyTilt, qYaw * Vector3.right) * wateTilt * deckTilt;

        delta.y += driver.unit.prototype.feedback.positionLift;
        driver.unit.ServerPosition = delta;

        bool maneuverComplete = false;
        switch (maneouver)
        {
            case ManeouverType.Takeoff:
                // Takeoff ends at runway length; landing ends once recorded acceleration drops
                // below 0.1, negative values included.
                maneuverComplete = distanceTaken >= navalAircraftProperties.takeoffRunwayLength;
                break;
            case ManeouverType.Landing:
                maneuverComplete = driver.syncState.acceleration < 0.1f;
                break;
        }

        if (maneuverComplete)
        {
            driver.unit.CompleteCommand();
            // Clearing maneuverInited makes the next maneuver re-read carrier settings and the
            // muzzle.
            Reset();
        }
    }

    private Vector3 CalculateHorizontalTakeoffMovement(DriverBase driver)
    {
        // Speed never falls below the takeoff starting speed, and distance advances by speed over
        // one frame.
        float speed = Mathf.Max(driver.syncState.movementSpeed, navalAircraftProperties.takeoffStartingSpeed);

        distanceTaken += speed * GameLogic.serverFrameTime;

        // Speed ramps from starting speed to max over the first 30% of the runway, e.g. runway
        // 100, start 10, max 50, distance 15 give t = 0.5 and 30; past 30 units it stays at max.
        float targetSpeed = Mathf.Lerp(navalAircraftProperties.takeoffStartingSpeed, driver.GetMaxSpeed(), Mathf.Clamp(distanceTaken / (navalAircraftProperties.takeoffRunwayLength * 0.3f), 0.0f, 1.0f));
        float acc = (targetSpeed - speed) / GameLogic.serverFrameTime;

        driver.syncState.acceleration = acc;
        // Speed is set straight to the target; the computed acceleration is only recorded.
        driver.syncState.movementSpeed = targetSpeed;

        // Position runs along the muzzle's forward axis from the muzzle, so height and heading
        // come from the deck.
        Vector3 delta = aircraftDeployerMuzzle.position + aircraftDeployerMuzzle.rotation * Vector3.forward * distanceTaken;

        driver.syncState.velocity = Vec2.Rotate(new Vec2(0, driver.syncState.movementSpeed), (driver.unit.ServerYaw).degrees);
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        return delta;
    }

    private Vector3 CalculateHorizontalLandingMovement(DriverBase driver)
    {
        float targetSpeed = 0.25f;
        // Landing rescales the previous acceleration by 0.25 over the target velocity magnitude,
        // e.g. 2 / 4 * 0.25 = 0.125.
        float targetAcc = driver.currentState.locomotionProxy.targetVelocity.magnitude;

        // This divides by the target velocity magnitude; a zero target velocity gives zero
        // acceleration.
        float acc = targetAcc > 0.0f ? driver.syncState.acceleration / targetAcc * targetSpeed : 0.0f;

        driver.syncState.acceleration = acc;
        driver.syncState.movementSpeed = driver.syncState.movementSpeed + acc * GameLogic.serverFrameTime;
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0, driver.syncState.movementSpeed), (driver.unit.ServerYaw).degrees);

        // Landing advances from the current position by one frame of velocity.
        Vector3 delta = driver.unit.ServerPosition + (Vector3)(driver.syncState.velocity * GameLogic.serverFrameTime);

        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        return delta;
    }

    private void GetAircraftDeployerMuzzle(DriverBase driver)
    {
        // Returns at once if a muzzle is already cached.
        if (aircraftDeployerMuzzle != null)
            return;

        var carrierModel = driver.unit.carrier.serverModel as VehicleServerModel;
        var muzzles = carrierModel.GetWeaponMuzzle(driver.unit.carrier.gunners[0].serverWeapon.weaponId);
        if (muzzles != null && muzzles.parts.Count > 0)
        {
            aircraftDeployerMuzzle = muzzles.parts[0];
        }
        else
        {
            Debug.LogError("No naval deployer muzzle parts found for carrier " + driver.unit.carrier.name);
            return;
        }
    }

    /// <summary>
    /// ExecuteMovement passes only Takeoff or Landing to ExecuteManeouver.
    /// </summary>
    public enum ManeouverType
    {
        None,
        Takeoff,
        Landing,
    }
}
