using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;
using UnityEngine.Assertions;

/// <summary>
/// This is the serializable data structure that contains all the spline information
/// </summary>
[System.Serializable]
public class SplineData
{
    public enum VerticalType
    {
        Free,
        Planar,
        FollowTerrain
    }

    [System.Serializable]
    public struct SplineProperties
    {
        public VerticalType verticalType;
        public bool loop;
        /// <summary>
        /// Coarse output spacing. A precision above 0 turns on a finer first pass.
        /// </summary>
        public float resolution;                    // Max distance between vertebrae
        internal float precision;
        public Color color;                         // path edit color
    }

    public SplineProperties genericPropeties;
    internal Vector3 center;
    internal List<Vertebra> spine = new List<Vertebra>();

    public SplineData()
    {
    }

    /// <summary>
    /// Returns the vertebra count in the spine.
    /// </summary>
    /// <returns></returns>
    internal int GetVertebraCount()
    {
        return spine.Count;
    }

    /// <summary>
    /// Gets the vertebra, or returns null if the index is out of boundaries
    /// </summary>
    /// <param name="idx"></param>
    /// <returns></returns>
    internal Vertebra GetVertebra(int idx)
    {
        return (idx >= 0 && idx < spine.Count) ? spine[idx] : null;
    }

    /// <summary>
    /// Gets the length of the spline, in 2D space.
    /// </summary>
    /// <returns></returns>
    internal float GetLength2D()
    {
        if (spine.Count <= 1) return 0;

        float length = spine[spine.Count - 1].distance2D;
        if (genericPropeties.loop)
            length += ((Vec2)(spine[0].point - spine[spine.Count - 1].point)).magnitude;
        return length;
    }

    /// <summary>
    /// Retrieves the closest node to the given point. This is the index of the vertebra.
    /// </summary>
    /// <param name="origin"></param>
    /// <returns></returns>
    internal int GetClosestNode(Vector3 origin)
    {
        int lenSpine = spine.Count;
        if (lenSpine == 0)
            return -1;

        float dist = float.PositiveInfinity;
        int bestIdx = -1;
        for (int i = 0, len = lenSpine; i < len; i++)
        {
            float d2 = (spine[i].point - origin).sqrMagnitude;
            if (d2 < dist)
            {
                dist = d2;
                bestIdx = i;
            }
        }
        return bestIdx;
    }

    /// <summary>
    /// Retrieves the closest node to the given point, and gets some interesting infos
    /// </summary>
    /// <param name="origin"></param>
    /// <param name="point"></param>
    /// <param name="dir"></param>
    /// <param name="param"></param>
    /// <param name="param2D"></param>
    internal void GetClosestNode(Vector3 origin, out Vector3 point, out Vector3 dir, out float param, out float param2D)
    {
        int lenSpine = spine.Count;
        if (lenSpine == 0)
        {
            // problems, nothing to test
            point = center;
            dir = Vector3.forward;
            param = 0;
            param2D = 0;
            return;
        }
        int bestIdx = GetClosestNode(origin);
        point = spine[bestIdx].point;
        // Relative positions in 0..1. When the last distance is zero (a single sample, or every
        // sample at the same point) this divides by zero.
        param = spine[bestIdx].distance / spine[lenSpine - 1].distance;
        param2D = spine[bestIdx].distance2D / spine[lenSpine - 1].distance2D;
        if (lenSpine == 1)
        {
            dir = Vector3.forward;
        }
        else if (bestIdx == lenSpine - 1)
        {
            // The last sample has no successor, so direction is taken from its predecessor.
            dir = (point - spine[bestIdx - 1].point).normalized;
        }
        else
        {
            dir = (spine[bestIdx + 1].point - point).normalized;
        }
    }

    /// <summary>
    /// Returns the closest point to the origin in 2D horizontal space.
    /// Y is discarded.
    /// </summary>
    /// <param name="origin"></param>
    /// <returns></returns>
    internal Vec2 GetClosestPoint2D(Vec2 origin)
	{
        int lenSpine = spine.Count;
        if (lenSpine == 0)
        {
            return origin;
        }

        if (lenSpine == 1)
        {
            return (Vec2)spine[0].point;
        }
        Vec2 closestPoint = origin;
        float minDistSqr = float.PositiveInfinity;
        for (int i = 0, lenMinusOne = lenSpine - 1; i < lenMinusOne; i++)
        {
            ProcessSegment(origin, (Vec2)spine[i].point, (Vec2)spine[i + 1].point, ref minDistSqr, ref closestPoint);
        }
        if (genericPropeties.loop)
            ProcessSegment(origin, (Vec2)spine[lenSpine - 1].point, (Vec2)spine[0].point, ref minDistSqr, ref closestPoint);
        return closestPoint;
    }

    private void ProcessSegment(Vec2 origin, Vec2 p1, Vec2 p2, ref float minDistSqr, ref Vec2 closestPoint)
    {
        Segment seg = new Segment(p1, p2);
        float distSqr = float.PositiveInfinity;
        Vec2 point = Vec2.zero;
        var dir = seg.Direction;
        // Zero-length segments are skipped, which avoids a division by zero inside the projection.
        if (dir.sqrMagnitude > 0f)
        {
            var wherep = seg.WhereIsPointOnSegment(origin);
            if (wherep < 0f)
            {
                var v = origin - seg.P1; distSqr = v.sqrMagnitude; point = seg.P1;
            }
            else if (wherep > 1f)
            {
                distSqr = (origin - seg.P2).sqrMagnitude; point = seg.P2;
            }
            else
            {
                distSqr = Utils.Sqr(seg.PointLineDistance(origin));
                point = seg.Project(wherep);
            }
            if (distSqr < minDistSqr)
            {
                minDistSqr = distSqr;
                closestPoint = point;
            }
        }
    }

    internal class Vertebra
    {
        internal int nodeIndex;
        internal Vector3 point;                    // this is the spine itself
        internal Vector3 rib;                      // this is the "rib", perpendicular to the spine
        internal float distance;                    // the distance from the start
        internal float distance2D;                  // the distance from the start, in 2D
        internal bool marked;
        private Vertebra() { }
        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, float distance2D)
        {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;
            this.distance2D = distance2D;
        }

    }

    /// <summary>
    /// Cubic Hermite from p0 to p1 with tangents m0 and m1, for t in 0..1.
    /// </summary>
    private Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * p0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * p1 + (t3 - t2) * m1;
    }
    private Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        var t2 = t * t;
        return (6 * t2 - 6 * t) * p0 + (3 * t2 - 4 * t + 1) * m0 + (-6 * t2 + 6 * t) * p1 + (3 * t2 - 2 * t) * m1;
    }

    /// <summary>
    /// Free leaves y unchanged. Planar puts y at center height, and FollowTerrain puts y at terrain
    /// height, plus bias in both cases.
    /// </summary>
    void LevelPoint(ref Vector3 point, float bias)
    {
        switch (genericPropeties.verticalType)
        {
            case VerticalType.Planar:
                point.y = center.y + bias;
                break;
            case VerticalType.FollowTerrain:
                point.y = Utils.GetRawTerrainHeight(point) + bias;
                break;
        }
    }

    /// <summary>
    /// Samples the segment from node i to node i+1. The ref arguments form a sliding window of four
    /// points and three lengths carried between calls.
    /// </summary>
    void InsertVertebra(ISplineNodeProvider host, int i, int pointCount, float resolution,
        ref Vector3 p0, ref Vector3 p1,
        ref Vector3 pprev, ref Vector3 pnext,
        ref float l01, ref float lprev, ref float lnext,
        ref float distance, ref float distance2D)
    {
        Vector3 m0 = Vector3.zero;
        Vector3 m1 = Vector3.zero;
        if (genericPropeties.loop)
        {
            // Shift the points.
            pprev = p0;
            p0 = p1;
            p1 = pnext;
            pnext = host.GetNodePoint((i + 2) % pointCount);

            lprev = l01;
            l01 = lnext;
            lnext = (pnext - p1).magnitude;

            // Catmull-Rom style tangent scaled by the segment's share of neighbouring lengths.
            // This keeps samples from bunching on uneven node spacing.
            m0 = ((p1 - pprev) * l01 / (lprev + l01));
            m1 = ((pnext - p0) * l01 / (l01 + lnext));
        }
        else
        {
            // Shift the points.
            pprev = p0;
            p0 = p1;
            p1 = pnext;
            pnext = (i < pointCount - 2) ? host.GetNodePoint(i + 2) : Vector3.zero;

            lprev = l01;
            l01 = lnext;
            lnext = (pnext - p1).magnitude;

            m0 = (i > 0) ? ((p1 - pprev) * l01 / (lprev + l01)) : p1 - p0;
            m1 = (i < pointCount - 2) ? ((pnext - p0) * l01 / (l01 + lnext)) : p1 - p0;

            // End tangents mirror the inner tangent about the segment axis, because there is no
            // node before the first or after the last.
            if (i == 0)
                m0 = -Vector3.Reflect(m1, (p1 - p0).normalized);

            if (i == pointCount - 2)
                m1 = -Vector3.Reflect(m0, (p1 - p0).normalized);
        }

        // Sample count is about length ÷ resolution. Example: length 25 with resolution 10 gives 2
        // samples at t=0 and t=0.5. A segment shorter than half the resolution gives zero samples
        // and then dt spans the whole segment.
        int points = Mathf.RoundToInt(l01 / resolution);
        float dt = points > 0 ? 1.0f / points : 1.0f;
        // Only the final open segment also emits its t=1 end sample; other segments leave that
        // point for the next segment's t=0.
        int wGamestart = i < (pointCount - 2) ? points : points + 1;

        for (int j = 0; j < wGamestart; j++)
        {
            float t = j * dt;
            Vector3 point0 = Hermit(p0, p1, m0, m1, t);
            Vector3 point1 = Hermit(p0, p1, m0, m1, t + dt);
            Vector3 dirN = HermitDeriv(p0, p1, m0, m1, t).normalized;
            Vector3 rib = Vector3.Cross(Vector3.up, dirN);


            LevelPoint(ref point0, 0);
            LevelPoint(ref point1, 0);

            spine.Add(new Vertebra(i, point0, rib, distance, distance2D));

            // Use distance from saved points to interpolated ones to avoid artifacts
            distance += (point1 - point0).magnitude;
            distance2D += ((Vec2)point1 - (Vec2)point0).magnitude;
        }
        if (i == pointCount - 2)
        {
            var spineTail = spine[spine.Count - 1];
            spineTail.nodeIndex = pointCount - 1;
            spine[spine.Count - 1] = spineTail;
        }
    }

    /// <summary>
    /// Resolution defaults to 1 when not positive.
    /// </summary>
    internal void UpdateSpine(ISplineNodeProvider host)
    {
        float resolution = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1f;
        if (genericPropeties.precision > 0)
        {
            PrecisionTessellateSpline(host, resolution, genericPropeties.precision);
        }
        else
            UpdateSpine(host, resolution);
    }

    /// <summary>
    /// Regenerates the spine.
    /// </summary>
    internal void UpdateSpine(ISplineNodeProvider host, float resolution)
    {
        spine.Clear();
        center = host.GetCenter();

        int pointCount = host.GetNodeCount();

        if (pointCount < 2)
            return;                 // no enough points

        // Seeds the window one step behind, so the first shift in InsertVertebra puts nodes 0 and
        // 1 into p0 and p1.
        Vector3 pprev = genericPropeties.loop ? host.GetNodePoint(pointCount - 1) : Vector3.zero;
        Vector3 p0 = host.GetNodePoint(0);
        Vector3 pnext = pprev;
        Vector3 p1 = host.GetNodePoint(1);
        float lprev = (p0 - pprev).magnitude;
        float l01 = lprev;
        float lnext = (p1 - p0).magnitude;

        float distance = 0;
        float distance2D = 0;

        for (int i = 0; i < pointCount - 1; ++i)
        {
            // The call passes p0 and pnext in swapped positions compared with InsertVertebra's
            // parameter order. The seeding above relies on that order.
            InsertVertebra(host, i, pointCount, resolution, ref pprev, ref p0, ref pnext, ref p1, ref lprev, ref l01, ref lnext, ref distance, ref distance2D);
        }
        if (genericPropeties.loop)
        {
            InsertVertebra(host, pointCount - 1, pointCount, resolution, ref pprev, ref p0, ref pnext, ref p1, ref lprev, ref l01, ref lnext, ref distance, ref distance2D);
        }
    }

    /// <summary>
    /// Samples at the finer precision, then marks samples about resolution apart, walking back from
    /// the end. Unmarked samples stay in the spine.
    /// </summary>
    internal void PrecisionTessellateSpline(ISplineNodeProvider host, float resolution, float precision)
    {
        UpdateSpine(host, precision);

        // Now it selects valid points among the preliminar discretization
        if (spine.Count > 0)
        {
            var prevD = spine[spine.Count - 1].distance;
            for (int i = spine.Count - 2; i >= 0; --i)
            {
                var dist = (prevD - spine[i].distance);
                if (dist >= resolution)
                {
                    prevD = spine[i].distance;
                    spine[i].marked = true;
                }
            }
        }

    }
}
