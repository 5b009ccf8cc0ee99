/*
 * Drives a torpedo-launching unit: it picks targets through the WeaponHandler cycle and issues aim
 * or launch commands toward the predicted point. Each targeting pass first builds a
 * TorpedoFilterContext holding the host heading and a short segment for every nearby non-human
 * watercraft, placed at its predicted position along its motion. GetPriorityModifier then scores
 * candidates by how parallel their heading is to the host's. It returns -1, which the default
 * selection never picks, for an excluded bearing, headings too far from parallel, or a blocked
 * line of fire.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[System.Serializable]
public class TorpedoHandlerProperties : WeaponHandlerProperties
{
    public bool selfObstruct = false;
    /// <summary>
    /// Bearing ranges in degrees relative to the host heading, with x as the lower and z as the
    /// upper bound, both exclusive.
    /// </summary>
    public Vec2[] excludedAngles = new Vec2[0];

    public float broadsideThreshold = 0.5f;
    public float obstructionRange = 600f;
    public float obstructionPredictionThreshold = 5f;
    /// <summary>
    /// obstructionPredictionThreshold is compared with a squared length, so 5 means a predicted
    /// move under about 2.24 units.
    /// </summary>
    public float obstructionScale = 1.25f;
}

public class TorpedoHandler : WeaponHandler
{
    protected class TorpedoFilterContext : FilterContext
    {
        internal Vec2 ownHeading;
        internal List<Segment> teammateObstructions = new List<Segment>();
    }
    
    TorpedoHandlerProperties properties;

    List<ServerUnit> teammates = new List<ServerUnit>();

    TorpedoFilterContext filterContext = new TorpedoFilterContext();
    
    internal void ServerStart(ServerUnit host, TorpedoHandlerProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;

        // Built once at start: every huge unit that is a watercraft and not human-controlled
        // counts as a possible obstruction, whatever its alignment; the host is included only with
        // selfObstruct.
        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (unit == host && !properties.selfObstruct)
                continue;

            if (unit.prototype.watercraftType != WatercraftType.None && !MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
                teammates.Add(unit);
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }
    
    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        // The direction points toward the predicted point, while targetPoint in both commands is
        // the target's current position.
        var heading = Angle.FromDir((Vec2)(targetPoint - host.ServerPosition));

        if (attack)
        {
            var command = new UnitCommand(UnitCommandType.LaunchTorpedoes);
            command.targetPoint = target.ServerPosition;
            command.direction = heading.degrees;
            host.ExecuteCommand(command, true);

            // Only launches notify the target with a voice-over event; aiming does not.
            target.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack, VoiceLibrary.ReportCause.NotifyTarget, VoiceLibrary.ReportChannel.Transmission, false));
        }
        else
        {
            var command = new UnitCommand(UnitCommandType.AimTorpedoes);
            command.targetPoint = target.ServerPosition;
            command.direction = heading.degrees;
            host.ExecuteCommand(command, true);
        }
    }

    /// <summary>
    /// Reuses one context object and clears its obstruction list on each pass, so the returned
    /// context holds only until the next call.
    /// </summary>
    protected override FilterContext CreateFilterContext()
    {
        filterContext.ownHeading = host.ServerYaw.ToDir();
        filterContext.teammateObstructions.Clear();

        var host_pos = (Vec2)host.ServerPosition;
        var obstructionRangeSqr = Utils.Sqr(properties.obstructionRange);
        foreach (var teammate in teammates)
        {
            var teammate_pos = (Vec2)teammate.ServerPosition;

            var toTeammate = teammate_pos - host_pos;
            if (toTeammate.sqrMagnitude > obstructionRangeSqr)
                continue;

            // Predicted with the host as the shooter, the same way targets are predicted.
            var predicted = (Vec2)GetPredictedTargetPosition(teammate, host_pos);
            // Half-length of the obstruction; for example, size.z 100 and scale 1.25 give 62.5, so
            // a 125-long segment is centered on the predicted position.
            var scale = teammate.prototype.physicsProperties.size.z * 0.5f * properties.obstructionScale;
            var dir = predicted - teammate_pos;
            if (dir.sqrMagnitude < properties.obstructionPredictionThreshold)
            {
                // When the teammate is barely moving, its yaw replaces the predicted motion as the
                // segment direction.
                dir = teammate.ServerYaw.ToDir();
            }
            else
            {
                dir.Normalize();
            }
            
            filterContext.teammateObstructions.Add(new Segment(predicted - dir * scale, predicted + dir * scale));
        }

        return filterContext;
    }

    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        var tc = (TorpedoFilterContext)fc;

        var toTarget = predictedPos - (Vec2)host.ServerPosition;
        if (toTarget.sqrMagnitude <= Mathf.Epsilon)
            return -1f;

        var angleToTarget = Angle.FromDir(toTarget.normalized) - host.ServerYaw;
        var angleToTargetDeg = angleToTarget.degrees;
        foreach (var exception in properties.excludedAngles)
        {
            if (exception.x < angleToTargetDeg && exception.z > angleToTargetDeg)
                return -1f;
        }

        var targetYaw = target.ServerYaw;
        var direction = targetYaw.ToDir();
        // The absolute cosine between the target's and the host's headings: 1 when parallel or
        // opposite, 0 when square. With threshold 0.5, headings more than 60° from parallel are
        // rejected; 30° apart gives about 0.87, which then scales the priority.
        var broadside = Mathf.Abs(Vec2.Dot(direction, tc.ownHeading));
        if (broadside < properties.broadsideThreshold)
            return -1f;

        // A straight line from the host to the predicted position; any teammate segment crossing
        // it blocks the shot.
        var path = new Segment((Vec2)host.ServerPosition, predictedPos);

        var temp = Vec2.zero;
        foreach (var o in tc.teammateObstructions)
        {
            if (path.SegmentIntersection(o, out temp))
                return -1f;
        }
        
        return broadside;
    }
}
