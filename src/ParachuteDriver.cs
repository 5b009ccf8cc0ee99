/*
 * Drops a unit by parachute from its current height to a ground target. OnCommandChanged picks a
 * random facing and fixes the target, moving it to the nearest valid position when the target is
 * invalid and not deep water. It also records the heights and sets the free-fall acceleration.
 * ServerUpdate, using arriveSpeedThreshold as its time step, accelerates the unit downward during
 * free fall. After that it sinks at a fixed float speed while sliding horizontally toward the
 * target in proportion to the height lost. Near the ground it snaps to the target, runs the
 * command's completion delegate and switches the unit to PathDriver.
 */
using Kite;
using UnityEngine;

public class ParachuteDriver : DriverBase
{
    internal const float buildingAlignmentTolerance = 50.0f;

    private Vec2 startPoint;
    private Vec2 targetPoint;
    private float startHeight;
    private float travelHeight;
    private Angle targetYaw;

    /// <summary>
    /// Height above the floor below which the unit counts as landed.
    /// </summary>
    private const float dropThreshold = 0.1f;
    private const float floatSpeed = -3f;

    private const float freeFallTime = 1f;
    /// <summary>
    /// Acceleration is set to 2 * 17 / 1² = 34, so from rest the unit covers 17 units in one time
    /// unit.
    /// </summary>
    private const float freeFallDistance = 17f;
    private float fallTime;

    internal override void ServerStart(ServerUnit unit, DriverInfo proto)
    {
        base.ServerStart(unit, proto);
    }

    internal override void OnBecomeActive()
    {
        base.OnBecomeActive();

        if (unit.primaryGunner != null)
            unit.primaryGunner.AuthorizeControl(null);
    }

    internal override void OnBecomeInactive()
    {
        base.OnBecomeInactive();

        // Speeds are zeroed so the unit reports no motion once this driver is inactive.
        syncState.isMoving = false;
        syncState.movementSpeed = 0.0f;
        syncState.turningSpeed = 0.0f;
    }

    internal override void ServerUpdate()
    {
        float floorY = TerrainManager.GetSurfaceHeight(targetPoint);
        Vector3 delta = unit.ServerPosition;

        float currY = unit.ServerPosition.y;

        if (unit.ServerPosition.y - floorY > dropThreshold)
        {
            // Free-fall time accumulates one arriveSpeedThreshold step per tick.
            fallTime += arriveSpeedThreshold;

            if (fallTime < freeFallTime)
            {
                syncState.verticalSpeed -= syncState.acceleration * arriveSpeedThreshold;
            }
            else
            {
                syncState.acceleration = 0f;
                syncState.verticalSpeed = floatSpeed;

                // Horizontal progress equals height lost after free fall over travel height, e.g.
                // start 117, floor 0, travel 100, current 67 give (117 - 67 - 17) / 100 = 0.33.
                var travelLength = Mathf.Clamp((startHeight - currY - freeFallDistance) / travelHeight, 0.0f, 1.0f);
                delta = (Vector3)(startPoint + (targetPoint - startPoint) * travelLength);
            }
        }
        else
        {
            syncState.acceleration = 0f;
            syncState.verticalSpeed = 0f;
            // Snapping to the target fixes the horizontal position; height is set below.
            delta = (Vector3)targetPoint;

            if (currentCommand != null && currentCommand.command != null && currentCommand.command.CompletionDelegate != null)
                currentCommand.command.CompletionDelegate(unit, currentCommand.command);

            unit.ChangePrimaryDriver(DriverType.PathDriver);
        }

        // Height integrates vertical speed over one step in both branches.
        delta.y = currY + syncState.verticalSpeed * arriveSpeedThreshold;
        unit.ServerPosition = delta;
        // Yaw turns toward the target heading by a step of 0.5 per tick.
        unit.ServerYaw = Angle.MoveTowards(unit.ServerYaw, targetYaw, 0.5f);
    }

    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {
    }

    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
        unit.ServerYaw = Angle.FromDegrees(ServerRandom.Range(0f, 360f));

        startPoint = unit.ServerPosition;
        targetPoint = currentCommand.command.targetPoint;

        // Deep-water targets are kept as given even when the position check fails.
        if (!ValidatePosition(unit, targetPoint, BlockMap.EBlockFlag.None) && !TerrainTypeHelper.IsDeepWater(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(targetPoint, true).terrain))
        {
            Vector3 sample = GetNearestValidPosition(unit, currentCommand.command.targetPoint, BlockMap.EBlockFlag.None);
            targetPoint = sample;
        }

        float floorY = TerrainManager.GetSurfaceHeight(targetPoint);

        startHeight = unit.ServerPosition.y;
        // Travel height is at least 1, which keeps the progress division positive when the drop is
        // shorter than free fall.
        travelHeight = Mathf.Max(startHeight - floorY - freeFallDistance, 1.0f);

        targetYaw = Angle.FromDir(targetPoint - startPoint);

        fallTime = 0.0f;

        syncState.verticalSpeed = 0f;
        // Free fall starts from rest with the acceleration derived from the free-fall constants.
        syncState.acceleration = 2f * freeFallDistance / Utils.Sqr(freeFallTime);
    }

    public ParachuteDriver()
    {
    }
}
