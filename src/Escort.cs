/*
 * Keeps the host beside a protected unit, on the side facing the average position of a set of
 * opposing units, and matches the protected unit's speed as it closes in. The Avoider base loop
 * runs the pathing. CalculatePathGoal places the goal in a quadrant around the protege,
 * ModifyTarget pulls near targets ahead along the protege's heading, and ModifyCommand sets
 * limited speeds and the protege's heading. ServerUpdate switches to a backup protege or runs a
 * backup Attacker once the protege dies, then refreshes speed limits on the current command.
 * speedMultipler is set during each goal calculation and read when speeds are computed.
 */
using Kite;
using UnityEngine;

public class Escort : Avoider
{
    #region Constants

    private const float minFollowSpeed = 1f;
    private const float speedAdjustmentTime = 20f;

    private const float pullThresholdFactor = 2f;
    private const float pullFactor = 3f;

    #endregion

    #region Fields

    private float speedMultipler = 1f;

    private enum LocalQuadrant
    {
        FrontRight,
        FrontLeft,
        BackRight,
        BackLeft,
    }

    const float quadrantSwitchThreshold = 50f;
    /// <summary>
    /// Base angles are the centres of the four quadrants relative to the protege's heading, in
    /// LocalQuadrant order; each offset angle rotates the configured offset direction into its
    /// quadrant.
    /// </summary>
    private Angle[] quadrantBaseAngles = new Angle[] { Angle.FromDegrees(45f), Angle.FromDegrees(-45f), Angle.FromDegrees(135f), Angle.FromDegrees(-135f) };
    private Angle[] quadrantOffsetAngles = new Angle[] { Angle.FromDegrees(0f), Angle.FromDegrees(-90f), Angle.FromDegrees(90f), Angle.FromDegrees(180f) };

    private ServerUnit protege;

    private ServerUnit backupProtege;

    private ServerUnit[] nemeses;

    private float offsetMinRange;

    private float targetChangeThresholdSqr;
    private Attacker backupAttack;

    private LocalQuadrant currentQuadrant;

    #endregion

    #region Methods

    /// <summary>
    /// goalAreaRotation holds the offset direction relative to the protege, and goalAreaWidth
    /// becomes the spread beyond the minimum: offsetRange 400 and offsetMinRange 150 place the goal
    /// 150 out and let it slide up to 250 across the protege's heading.
    /// </summary>
    internal void Initialize(ServerUnit host, ServerUnit protege, ServerUnit[] nemeses, Angle offsetDir, float offsetRange,
        float offsetMinRange, float changeThreshold)
    {
        this.host = host;
        this.protege = protege;
        this.backupProtege = null;
        this.goalAreaRotation = offsetDir;
        this.goalAreaWidth = offsetRange - offsetMinRange;
        this.offsetMinRange = offsetMinRange;
        this.targetChangeThresholdSqr = Utils.Sqr(changeThreshold);
        this.nemeses = nemeses;

        validationInterval = 5f;
        validationPrevention = 3f;
        // Path nodes count as reached within 20 units.
        pathEndThreshold = speedAdjustmentTime;
    }

    internal void SetBackupProtege(ServerUnit backupProtege)
    {
        this.backupProtege = backupProtege;
    }

    internal void SetBackupAttack(AttackerProperties backupAttack)
    {
        this.backupAttack = new Attacker();
        // A null reference makes the backup attacker's navigation aim at its target directly.
        this.backupAttack.ServerStart(host, null, backupAttack);
    }

    internal void ServerUpdate(int frameSequence, int sequenceId)
    {
        // Avoid invalid accesses.
        if (host.IsDeadOrDestroyed)
        {
            return;
        }

        if (protege.IsDeadOrDestroyed)
        {
            if (this.backupProtege != null)
            {
                this.protege = this.backupProtege;
                this.backupProtege = null;

                // The host's position is turned into the protege's local frame so its side can be
                // compared with the offset direction.
                var escortToHost = (Vec2)host.ServerPosition - (Vec2)protege.ServerPosition;
                var escortInProtege = Vec2.Rotate(escortToHost, -protege.ServerYaw.degrees);

                var offsetLocalDir = Vec2.Rotate(Vec2.forward, goalAreaRotation.degrees);

                // If the host is on the other side from the offset, the offset is mirrored so the
                // host keeps escorting from where it already is.
                if (escortInProtege.x * offsetLocalDir.x < 0)
                {
                    offsetLocalDir.x *= -1;

                    goalAreaRotation = Angle.FromDir(offsetLocalDir);
                }
            }
            else if (backupAttack != null)
            {
                // With no backup protege left, the backup attacker takes over with the same
                // sequence values.
                backupAttack.ServerUpdate(frameSequence, sequenceId);
            }

            // If the protege is still dead, no live protege was found, so pathing stops for this
            // frame.
            if (protege.IsDeadOrDestroyed)
            {
                return;
            }
        }

        base.ServerUpdate();

        // Speeds are refreshed on the running command because the base loop re-issues commands
        // only when the target point changes.
        if (host.currentCommand != null &&
            host.currentCommand.IsMovementType() &&
            host.currentCommand.flags2.HasFlag(CommandFlags2.LimitSpeed))
        {
            CalculateSpeedsForCommand(host.currentCommand);
        }
    }

    internal override void ServerUpdate()
    {
        // Called without sequence values, the update passes 0 and 1.
        ServerUpdate(0, 1);
    }

    #endregion

    #region Overrides

    protected override bool CalculatePathGoal(out Vec2 goal)
    {
        goal = protege.ServerPosition;

        // Reset on each calculation; only the approach-from-behind case below lowers it.
        speedMultipler = 1;

        // Pick defender quadrant
        var targetRotation = UpdateDefenseQuadrant();

        // The goal first sits offsetMinRange from the protege in the chosen quadrant's direction.
        goal += Vec2.Rotate(Vec2.forward, targetRotation.degrees) * offsetMinRange;

        // Update offset based on area width
        if (goalAreaWidth > 0.0f)
        {
            var serverDir = host.ServerYaw.ToDir();

            // Unlike the base class, the goal line lies across the protege's current heading
            // rather than a fixed direction.
            var border = Vec2.Rotate(Vec2.forward, protege.ServerYaw.degrees);
            var borderNormal = Vec2.Rotate(Vec2.left, protege.ServerYaw.degrees);

            if (Vec2.Dot(serverDir, border) <= 0.0f)
            {
                goal += Mathf.Sign(Vec2.Dot(serverDir, borderNormal)) * goalAreaWidth * borderNormal;
            }
            else
            {
                var goalExtent = new Segment(goal + borderNormal * goalAreaWidth, goal - borderNormal * goalAreaWidth);
                var approachSegment = new Segment(host.ServerPosition, host.ServerPosition + serverDir);
                var intersection = Vec2.zero;

                if (goalExtent.LineIntersection(approachSegment, out intersection))
                {
                    var targetOffset = intersection - goalPos;
                    var intersectionDist = targetOffset.magnitude;

                    if (intersectionDist > 0.0f)
                    {
                        goal += targetOffset.normalized * Mathf.Min(goalAreaWidth, intersectionDist);
                    }
                }
                else
                {
                    goal += Mathf.Sign(Vec2.Dot(serverDir, borderNormal)) * goalAreaWidth * borderNormal;
                }
            }
        }

        var team = goal - host.ServerPosition;

        // Approach protege from behind
        var approachSign = Vec2.Dot(protege.ServerYaw.ToDir(), team);
        // A negative value means the goal lies behind the host along the protege's heading, so the
        // host is ahead of where it should be.
        if (approachSign < 0)
        {
            var orthogonalDir = protege.ServerYaw.ToDir();

            var leftAxis = new Segment(goal, goal + orthogonalDir);
            var helpAxis = new Segment(host.ServerPosition, host.ServerPosition + Vec2.Perpendicular(orthogonalDir, 1f));

            // The goal becomes the point on the protege-heading line through the old goal that
            // lies straight across from the host, so the host falls back without turning around.
            leftAxis.LineIntersection(helpAxis, out goal);

            // Speed scales from 0.9 when the host is at the goal down to 0.05 once it is a full
            // turn radius or more away; half a turn radius gives 0.475.
            var limit = Mathf.Clamp(team.magnitude / host.currentDriver.prototype.turnRadius, 0f, 1f);
            speedMultipler = Mathf.Lerp(0.9f, 0.05f, limit);
        }

        return true;
    }

    private Angle UpdateDefenseQuadrant()
    {
        var protegePos = protege.ServerPosition;
        var protegeRot = protege.ServerYaw;
        var goalArea = goalAreaRotation;

        if (nemeses != null && nemeses.Length > 0)
        {
            // The first live nemesis seeds the sum, and count tracks only the ones added after it,
            // so the average divides by count + 1: live nemeses at (0,0), (300,0) and (0,300) give
            // count 2 and a mean of (100,100).
            var nemesisTotalPos = Vec2.zero;

            int count = 0;
            int startIdx = -1;
            for (int i = 0, length = nemeses.Length; i < length; i++)
            {
                if (nemeses[i] == null || nemeses[i].IsDeadOrDestroyed)
                {
                    continue;
                }

                nemesisTotalPos = nemeses[i].ServerPosition;
                startIdx = i;
                break;
            }

            if (startIdx > -1)
            {
                for (int i = startIdx + 1, length = nemeses.Length; i < length; i++)
                {
                    if (nemeses[i] == null || nemeses[i].IsDeadOrDestroyed)
                    {
                        continue;
                    }

                    nemesisTotalPos += nemeses[i].ServerPosition;
                    count++;
                }

                if (count > 0)
                {
                    nemesisTotalPos = nemesisTotalPos / (count + 1);
                }

                // The mean's direction is taken relative to the protege's heading before a
                // quadrant is chosen.
                var nemesisGlobalDir = Angle.FromDir(nemesisTotalPos - protegePos);
                var nemesisGlobalAngle = nemesisGlobalDir - protegeRot;

                currentQuadrant = GetTargetQuadrant(nemesisGlobalAngle);
                goalArea += quadrantOffsetAngles[(int)currentQuadrant];
            }
        }

        // Without a live nemesis the configured direction is used unchanged; either way, adding
        // the protege's yaw turns the result into a world angle.
        return goalArea + protegeRot;
    }

    /// <summary>
    /// CalculatePathGoal also updates currentQuadrant and speedMultipler, so each validation moves
    /// the quadrant choice along; the result is true while the fresh goal is within the change
    /// threshold of the current one.
    /// </summary>
    protected override bool ValidatePath()
    {
        var newGoal = currentGoal;
        if (CalculatePathGoal(out newGoal))
        {
            return (newGoal - currentGoal).sqrMagnitude < targetChangeThresholdSqr;
        }

        return true;
    }

    protected override void ModifyTarget(ref Vec2 target)
    {
        var turnRadius = host.currentDriver.prototype.turnRadius;

        var toGoal = currentGoal - host.ServerPosition;
        var goalDist = toGoal.magnitude;
        // With turn radius 100, once the host is within 200 of the goal the target point is pushed
        // 300 ahead along the protege's heading.
        if (goalDist < turnRadius * pullThresholdFactor)
        {
            target += protege.ServerYaw.ToDir() * turnRadius * pullFactor;
        }
    }

    protected override void ModifyCommand(UnitCommand ucmd)
    {
        CalculateSpeedsForCommand(ucmd);

        if (!keyTarget)
        {
            ucmd.blockOverride |= BlockMap.EBlockFlag.AllAndPass;
        }
        ucmd.flags2 |= CommandFlags2.LimitSpeed | CommandFlags2.Continuous;
        // The command's direction is taken from the protege's yaw.
        ucmd.direction = protege.ServerYaw.degrees;
    }

    private void CalculateSpeedsForCommand(UnitCommand ucmd)
    {
        var hostMaxSpeed = host.currentDriver.GetNaturalTopSpeed();
        var hostAccel = host.currentDriver.Acceleration;

        var protegeMaxSpeed = protege.currentDriver.GetMaxSpeed() * minFollowSpeed;
        var protegeAccel = protege.currentDriver.GetAcceleration(false);

        var toGoal = currentGoal - host.ServerPosition;

        // Host top speed 10 and protege 6 give a difference of 4 and an adjustment distance of 80;
        // 40 from the goal gives limit 0.5, a speed of 8 and, at multiplier 1, intParam 800. A
        // host slower than the protege gets limit 0, the protege's values, at any positive
        // distance.
        var speedDiff = hostMaxSpeed - protegeMaxSpeed;
        var speedAdjTime = speedDiff * speedAdjustmentTime;
        var limit = Mathf.Clamp(toGoal.magnitude / speedAdjTime, 0f, 1f);

        // Both values are sent as hundredths, rounded up.
        ucmd.intParam = Mathf.CeilToInt(Mathf.Lerp(protegeMaxSpeed, hostMaxSpeed, limit) * speedMultipler * 100);
        ucmd.intParam2 = Mathf.CeilToInt(Mathf.Lerp(protegeAccel, hostAccel, limit) * speedMultipler * 100);
    }
    #endregion

    private LocalQuadrant GetTargetQuadrant(Angle localTargetDirection)
    {
        // The current quadrant is kept until the nemesis direction is more than 50 degrees from
        // its centre: from FrontRight (45), a direction of 90 stays, while 100 switches to
        // BackRight.
        var currentAngle = quadrantBaseAngles[(int)currentQuadrant];
        var offsetAngle = (localTargetDirection - currentAngle).degrees;

        if (Mathf.Abs(offsetAngle) > quadrantSwitchThreshold)
        {
            if (localTargetDirection.degrees > 90)
                return LocalQuadrant.BackRight;
            else if (localTargetDirection.degrees < -90)
                return LocalQuadrant.BackLeft;
            else if (localTargetDirection.degrees < 0)
                return LocalQuadrant.FrontLeft;
            else
                return LocalQuadrant.FrontRight;
        }

        return currentQuadrant;
    }
}
