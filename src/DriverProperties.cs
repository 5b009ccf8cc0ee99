/*
 * Serializable driver tuning, grouped by inspector headers into generic, aircraft, ground,
 * physical-locomotion and warship settings. Crawling and patrol speeds are stored in km/h and read
 * in m/s through their properties.
 */
using UnityEngine;

[System.Serializable]
public class DriverProperties
{
    /// <summary>
    /// One km/h is 1000 m over 3600 s, so for example a patrolSpeed of 5.47 becomes about 1.52 m/s.
    /// </summary>
    internal static float KPH_TO_MPS = 1.0f / 3.6f;

    [Header("Design!")]
    // Generic
    public DriverType type;
    public MovementMode mode;
    // Aircaft
    [Header("Aircaft")]
    public float moveHeight;
    public float attackHeight;
    public float bottom;
    public float ceiling;
    public bool useDive;
    public PIDPilotPrototype ghostLongitudinalControl;
    public PIDPilotPrototype ghostLateralControl;
    public PIDPilotPrototype ghostRotationControl;
    // Ground
    public LocomotionType locomotion = LocomotionType.Tracks;
    public float moveSpeed = 30;
    public float crawlingSpeed = 4;
    public float CrawlingSpeed { get { return crawlingSpeed * KPH_TO_MPS; } }
    public float patrolSpeed = 5.47f;
    public float PatrolSpeed { get { return patrolSpeed * KPH_TO_MPS; } }

    public float turnRadius = 5;
    public float angularAccelerationScale = 0.1f;
    public float timeToFullSpeed = 2;
    public float steerOscillationPeriod = 2.5f;
    public float steerDampingFactor = 0.3f;
    public float steerMaximalizer = 2.0f;
    public float aileronTiltFactor = 2.0f;
    /// <summary>
    /// These start with all-zero gains, so a PIDPilot built from them outputs zero until the gains
    /// are set.
    /// </summary>
    public PIDPilotPrototype elevationAutoPilot = new PIDPilotPrototype();
    public PIDPilotPrototype diveAutoPilot = new PIDPilotPrototype();

    // Physical locomotion driver
    [Header("Physical Locomotion Driver")]
    public PIDPilotPrototype autopilot = new PIDPilotPrototype();

    // Warship
    [Header("Warship")]
    public float ghostRushTime = 3.0f;      //In seconds.
    public float ghostPullDistance = 100;   //In meters.
    /// <summary>
    /// This value scales normal movement speed, so 0.5 keeps the speed at least half the normal
    /// speed.
    /// </summary>
    public float minGhostSpeedFactor = 0.5f; //The minimum speed a Warship can have relative to its normal movement speed.
}
