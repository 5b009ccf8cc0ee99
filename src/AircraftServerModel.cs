/*
 * Server-side model for aircraft. It clones itself through a transform mapping and each frame
 * places its skeleton from the unit's position, tilt and yaw. Parked units are first pinned to the
 * ground with a lift and a fixed body tilt.
 */
using System.Collections.Generic;
using UnityEngine;

public class AircraftServerModel : VehicleServerModel
{
    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);
    }

    internal override ServerModel Clone()
    {
        VehicleServerModel clone = new AircraftServerModel();
        // Maps each original skeleton transform to its copy, so that FillClone can point
        // references at the clone's own skeleton.
        Dictionary<Kite.ServerTransform, Kite.ServerTransform> transformPairs = new Dictionary<Kite.ServerTransform, Kite.ServerTransform>();
        clone.serverSkeleton = CloneServerSkeleton(ref transformPairs);
        FillClone(clone, transformPairs);
        return clone;
    }

    internal override void ServerUpdatePositionAndTilt(bool dead)
    {
        Quaternion yawRotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
        if (Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.ParkedUnit))
        {
            unit.ServerPosition = TerrainManager.AlignToGround((Kite.Vec2)unit.ServerPosition, 0f) + Vector3.up * prototype.feedback.positionLift;
            // The tilt axis is the right vector after yaw, so bodyTilt pitches along the current
            // heading.
            unit.ServerTilt = Quaternion.AngleAxis(prototype.feedback.bodyTilt, yawRotation * Vector3.right);
        }
        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerTilt * yawRotation);
    }

    internal override void ServerUpdate()
    {
        base.ServerUpdate();
    }
}
