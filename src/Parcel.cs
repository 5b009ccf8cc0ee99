/*
 * Describes one rectangular cell of the parcel grid in world X/Z and tests points and segments
 * against its bounds. The bounds are recomputed on each access from the active terrain's position,
 * the cell's grid coordinates and its size.
 */
using UnityEngine;
using System;
using Kite;

[Serializable]
public class Parcel
{
    public int width;
    public int height;
    public int gridPositionX;
    public int gridPositionZ;

    /// <summary>
    /// The terrain origin is floored before the cell offset is added. Terrain x -512.3 floors to
    /// -513, so gridPositionX 2 with width 16 gives MinX -481 and MaxX -465.
    /// </summary>
    internal Int32 MinX { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().x) + gridPositionX * width; } }
    internal Int32 MaxX { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().x) + (gridPositionX + 1) * width; } }
    internal Int32 MinZ { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().z) + gridPositionZ * height; } }
    internal Int32 MaxZ { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().z) + (gridPositionZ + 1) * height; } }

    internal Vec2 bottomLeftCorner { get { return new Vec2(MinX, MinZ); } }
    internal Vec2 topRightCorner { get { return new Vec2(MaxX, MaxZ); } }
    internal Vec2 center { get { return (bottomLeftCorner + topRightCorner) * 0.5f; } }

    internal Parcel(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    internal bool IsPointInside(Vec2 point, Single tolerance = 0f)
    {
        // Bounds are inclusive, so a point on a shared edge counts as inside both neighbouring
        // parcels.
        return MinX - tolerance <= point.x && point.x <= MaxX + tolerance && MinZ - tolerance <= point.z && point.z <= MaxZ + tolerance;
    }

    /// <summary>
    /// Returns false when all four corners give the same IsPointOnPositiveSide result, or when both
    /// endpoints lie beyond the same edge. Any other case counts as an intersection.
    /// </summary>
    internal bool SegmentIntersection(Segment segment)
    {
        if (segment.IsPointOnPositiveSide(new Vec2(MinX, MinZ)) && segment.IsPointOnPositiveSide(new Vec2(MinX, MaxZ))
         && segment.IsPointOnPositiveSide(new Vec2(MaxX, MinZ)) && segment.IsPointOnPositiveSide(new Vec2(MaxX, MaxZ)))
            return false;
        if (!segment.IsPointOnPositiveSide(new Vec2(MinX, MinZ)) && !segment.IsPointOnPositiveSide(new Vec2(MinX, MaxZ))
         && !segment.IsPointOnPositiveSide(new Vec2(MaxX, MinZ)) && !segment.IsPointOnPositiveSide(new Vec2(MaxX, MaxZ)))
            return false;
        if (segment.P1.x < MinX && segment.P2.x < MinX || segment.P1.x > MaxX && segment.P2.x > MaxX ||
            segment.P1.z < MinZ && segment.P2.z < MinZ || segment.P1.z > MaxZ && segment.P2.z > MaxZ)
            return false;

        return true;
    }
}
