/*
 * Moves a host unit to a goal along a path from a Navigator, and spreads the stop point across a
 * goal area when one is set. ServerUpdate drives everything: while a path search is finished it
 * counts down and revalidates, while one is processing it advances it, and on every call it
 * follows the current path by issuing movement commands. followNode indexes navigator.path and is
 * reset to 0 whenever a new path arrives; currentGoal holds the goal the present path was
 * requested for. Subclasses change behavior by overriding CalculatePathGoal, ValidatePath,
 * ModifyTarget and ModifyCommand.
 */
using System;
using Kite;
using UnityEngine;

[Serializable]
public class AvoiderProperties
{
    #region Fields

    public bool keyTarget;
    public string locationName;
    /// <summary>
    /// Half-width of the goal line: the stop point may shift up to this far to either side of the
    /// location.
    /// </summary>
    public float goalAreaWidth = 500f;

    #endregion
}

public class Avoider
{
    #region Constants

    private const float validPenetrationThreshold = 50f;

    #endregion

    #region Fields

    protected ServerUnit host;
    protected bool keyTarget;
    protected Vec2 goalPos;
    protected Angle goalAreaRotation;
    protected float goalAreaWidth;

    protected float validCountdown;
    protected Vec2 currentGoal;

    // Follow
    protected int followNode;
    protected Vec2 lastTargetPoint;

    /// <summary>
    /// Seconds between forced path requests; validationPrevention blocks any validation during the
    /// first part of each interval.
    /// </summary>
    protected float validationInterval = 10f;
    protected float validationPrevention = 3f;
    protected float pathEndThreshold = 50f;
    protected Navigator navigator = new Navigator();

    #endregion

    #region Properties

    #endregion

    #region Methods

    /// <summary>
    /// Initialize the instance.
    /// </summary>
    internal void Initialize(ServerUnit host, Vec2 goalPos, bool keyTarget)
    {
        this.host = host;
        this.goalPos = goalPos;
        this.keyTarget = keyTarget;
    }

    /// <summary>
    /// Initialize the instance.
    /// </summary>
    /// <param name="host">Navigating unit.</param>
    /// <param name="goalPos">Navigation goal location.</param>
    /// <param name="goalAreaTurn">Direction in which the area width is extended.</param>
    /// <param name="goalAreaWidth">Width of the goal area in which the exact stop point may vary.</param>
    /// <param name="keyTarget">When false, movement commands override blocking.</param>
    internal void Initialize(ServerUnit host, Vec2 goalPos, Angle goalAreaTurn, float goalAreaWidth, bool keyTarget)
    {
        this.host = host;
        this.goalPos = goalPos;
        this.goalAreaRotation = goalAreaTurn;
        this.goalAreaWidth = goalAreaWidth;
        this.keyTarget = keyTarget;
    }

    /// <summary>
    /// Initialize the instance.
    /// </summary>
    internal void Initialize(ServerUnit host, AvoiderProperties props)
    {
        // The named location supplies both the goal position and, from its yaw, the direction of
        // the goal area.
        var location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(props.locationName);

        Initialize(host, location.position, Angle.FromDegrees(location.rotation.eulerAngles.y), props.goalAreaWidth, props.keyTarget);
    }

    /// <summary>
    /// Update.
    /// Validates or requests the navigation path, advances path processing
    /// and issues movement commands along the path.
    /// </summary>
    internal virtual void ServerUpdate()
    {
        // Avoid invalid accesses.
        if (host.IsDeadOrDestroyed)
        {
            return;
        }

        if (navigator.CurrentStatus == Navigator.Status.Success ||
            navigator.CurrentStatus == Navigator.Status.Fail)
        {
            // The countdown runs only while no search is in progress; it starts at 0, so the first
            // finished or failed state leads to a request at once.
            validCountdown -= GameLogic.serverFrameTime;

            // Validate path
            if (validCountdown < validationInterval - validationPrevention)
            {
                if (validCountdown <= 0f || !ValidatePath())
                {
                    RequestPath();
                    validCountdown = validationInterval;
                }
            }
        }
        else if (navigator.CurrentStatus == Navigator.Status.Processing)
        {
            // A true result means the search just produced a path, so following restarts at its
            // first node.
            if (navigator.UpdateNavigation())
            {
                ResetPathFollow();
            }
        }

        // Following runs every frame, even while a new search is processing, using whatever path
        // the navigator holds.
        UpdateFollowPath();
    }

    #endregion

    #region Path

    private void ResetPathFollow()
    {
        followNode = 0;
    }

    protected virtual bool ValidatePath()
    {
        return navigator.ValidatePath(host, followNode, validPenetrationThreshold);
    }

    protected virtual bool CalculatePathGoal(out Vec2 goal)
    {
        goal = goalPos;

        // Set goal point.
        if (goalAreaWidth > 0.0f)
        {
            Vec2 serverDir;
            serverDir = host.ServerYaw.ToDir();

            // border runs along the goal area's direction and borderNormal across it; the goal may
            // slide along borderNormal.
            var border = Vec2.Rotate(Vec2.forward, goalAreaRotation.degrees);
            var borderNormal = Vec2.Rotate(Vec2.left, goalAreaRotation.degrees);

            // If the host is heading away from or across the border, the goal is pushed the full
            // width to the side the heading leans toward.
            if (Vec2.Dot(serverDir, border) <= 0.0f)
            {
                goal += Mathf.Sign(Vec2.Dot(serverDir, borderNormal)) * goalAreaWidth * borderNormal;
            }
            else
            {
                var goalExtent = new Segment(goalPos + borderNormal * goalAreaWidth, goalPos - borderNormal * goalAreaWidth);
                var approachSegment = new Segment(host.ServerPosition, host.ServerPosition + serverDir);
                var intersection = Vec2.zero;

                // Otherwise the goal moves toward where the host's heading line crosses the goal
                // line, by at most the width: with width 500 and a crossing 800 from goalPos, the
                // shift is 500.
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
                    // With no crossing, such as a heading parallel to the goal line, the code
                    // falls back to the full-width side shift.
                    goal += Mathf.Sign(Vec2.Dot(serverDir, borderNormal)) * goalAreaWidth * borderNormal;
                }
            }
        }
        return true;
    }

    protected virtual void ModifyTarget(ref Vec2 target)
    {
    }

    protected virtual void ModifyCommand(UnitCommand ucmd)
    {
        if (!keyTarget)
        {
            ucmd.blockOverride |= BlockMap.EBlockFlag.AllAndPass;
        }
        ucmd.flags2 |= CommandFlags2.Continuous;
    }

    private void RequestPath()
    {
        // currentGoal is updated even if the path search then fails, so validation compares
        // against the newest goal.
        if (CalculatePathGoal(out currentGoal))
        {
            if (navigator.FindNavigationPath(host, host.ServerPosition, currentGoal))
            {
                ResetPathFollow();
            }
        }
    }

    private void UpdateFollowPath()
    {
        // Nothing is commanded when the path is used up; CheckPathEnd has already asked for a new
        // one.
        if (CheckPathEnd()) return;

        // Skips each node already reached or behind, so the host does not turn back for a passed
        // node.
        while (StepFollow())
        {
            if (CheckPathEnd()) return;
        }

        var path = navigator.path;
        var pathLength = path.Count;

        var targetPoint = path[followNode];
        ModifyTarget(ref targetPoint);

        // A command is issued only when the host is not already moving to this exact point, so the
        // same order is not repeated each frame.
        if (host.currentCommand == null ||
            !host.currentCommand.IsMovementType() ||
            !Vec2.Approximately((Vec2)host.currentCommand.targetPoint, targetPoint))
        {
            // The heading at the point follows the path: toward the next node, or for the last
            // node along the final segment.
            var direction = followNode >= pathLength - 1 ?
                targetPoint - path[followNode - 1] :
                path[followNode + 1] - targetPoint;

            direction.Normalize();
            var ucmd = new UnitCommand(UnitCommandType.MoveToPointWithDir, targetPoint, Angle.FromDir(direction), 25f);
            ModifyCommand(ucmd);
            host.ExecuteCommand(ucmd, true);
        }
    }

    private bool CheckPathEnd()
    {
        var path = navigator.path;
        // Also true for an empty path, since followNode is never negative.
        if (path.Count <= followNode)
        {
            // A new search starts only if none is running, so reaching the end cannot stack
            // requests.
            if (navigator.CurrentStatus != Navigator.Status.Processing)
            {
                RequestPath();
            }

            return true;
        }

        return false;
    }

    private bool StepFollow()
    {
        var path = navigator.path;
        var pathLength = path.Count;

        var nextNode = path[followNode];

        var toNode = nextNode - host.ServerPosition;
        var toGoal = currentGoal - host.ServerPosition;

        // A node is passed when it is within pathEndThreshold, or when it lies behind the host
        // with respect to the goal direction.
        if (toNode.magnitude < pathEndThreshold || Vec2.Dot(toNode, toGoal) < 0f)
        {
            followNode++;
            return true;
        }

        return false;
    }

    #endregion
}
