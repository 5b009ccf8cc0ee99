/*
 * Steers a host unit toward a point held at a set distance from a chosen target, and the target's
 * position relative to an optional reference unit decides which side that point is on. Initialize
 * sets the ranges and timing used by the Avoider base loop. SetTarget then fixes approachOffset
 * once per target, and each later path request in CalculatePathGoal adds that stored offset to a
 * goal recomputed from current positions. ValidatePath lets the base loop request a new path once
 * that goal has drifted by the change threshold or more, and ModifyCommand shapes each movement
 * command the base issues.
 */
using Kite;
using UnityEngine;

public class AttackNavigation : Avoider
{
    #region Constants

    private const float minFollowSpeed = 1f;
    private const float speedAdjustmentTime = 20f;

    private const float pullThresholdFactor = 2f;
    private const float pullFactor = 3f;

    #endregion

    #region Fields

    private ServerUnit target;
    private ServerUnit referenceTarget;

    /// <summary>
    /// Stored squared so ValidatePath can compare against sqrMagnitude without a square root; a
    /// change threshold of 30 is kept as 900.
    /// </summary>
    private float targetChangeThresholdSqr;

    private float approachRange;
    private float returnRange;
    private Vec2 approachOffset;

    #endregion

    #region Methods

    internal void Initialize(ServerUnit host, ServerUnit referenceTarget, float avoidanceRange, float changeThreshold, float approachRange, float returnRange, bool keyTarget)
    {
        this.host = host;
        this.referenceTarget = referenceTarget;
        this.keyTarget = keyTarget;

        goalAreaWidth = 0.0f;
        targetChangeThresholdSqr = Utils.Sqr(changeThreshold);
        this.approachRange = approachRange;
        this.returnRange = returnRange;

        validationInterval = 5f;
        validationPrevention = 3f;
        // A path node counts as reached once the host is within 20 units of it.
        pathEndThreshold = speedAdjustmentTime;

        navigator.ConfigureAvoidRanges(new float[] { avoidanceRange }, new float[] { -1 });
    }

    internal override void ServerUpdate()
    {
        base.ServerUpdate();
    }

    internal void SetTarget(ServerUnit target)
    {
        this.target = target;

        // Choose path offsets based on position
        var targetGoal = CalculateReferenceGoal(target);
        if (referenceTarget == null)
        {
            // Without a reference the offset continues along the host-to-target line, so the goal
            // sits returnRange past the target on the side away from the host.
            approachOffset = (targetGoal - (Vec2)host.ServerPosition).normalized * returnRange;
        }
        else
        {
            var targetGoalOffset = targetGoal - (Vec2)host.ServerPosition;

            var referenceOffset = Vec2.Perpendicular((targetGoal - (Vec2)target.ServerPosition).normalized, 1f);
            // The sign picks whichever of the two perpendiculars points along the host's approach;
            // Mathf.Sign gives 1 for a zero dot product.
            var referenceOffsetSign = Mathf.Sign(Vec2.Dot(referenceOffset, targetGoalOffset));

            approachOffset = referenceOffset * referenceOffsetSign * returnRange;
        }
    }

    #endregion

    #region Overrides

    protected override bool CalculatePathGoal(out Vec2 goal)
    {
        if (target != null && !target.IsDeadOrDestroyed)
        {
            goal = CalculateReferenceGoal(target) + approachOffset;
            return true;
        }
        else
        {
            goal = Vec2.zero;
            return false;
        }
    }

    protected override bool ValidatePath()
    {
        var newGoal = currentGoal;
        if (CalculatePathGoal(out newGoal))
        {
            // True, meaning the path is kept, while the fresh goal lies less than the change
            // threshold from the goal the current path was built for; a dead or missing target
            // also keeps the path.
            return (newGoal - currentGoal).sqrMagnitude < targetChangeThresholdSqr;
        }

        return true;
    }

    protected override void ModifyTarget(ref Vec2 target)
    {
        base.ModifyTarget(ref target);
    }

    protected override void ModifyCommand(UnitCommand ucmd)
    {
        if (!keyTarget)
        {
            ucmd.blockOverride |= BlockMap.EBlockFlag.AllAndPass;
        }
        ucmd.flags2 |= CommandFlags2.Continuous;
    }

    private Vec2 CalculateReferenceGoal(ServerUnit target)
    {
        if (referenceTarget == null)
        {
            return target.ServerPosition;
        }

        var offset = (Vec2)(referenceTarget.ServerPosition - target.ServerPosition);
        // Example with approachRange 80 and the target at the origin: a reference at (100,0) is
        // closer than 160, so the direction flips to (-1,0) and the goal is (-80,0); a reference
        // at (300,0) gives (80,0).
        if (offset.magnitude < 2f * approachRange)
        {
            offset *= -1;
        }
        offset.Normalize();

        return (Vec2)target.ServerPosition + offset * approachRange;
    }

    #endregion
}
