/*
 * Holds one candidate Dubins path: three segment lengths, two tangent points, a path type and the
 * turn direction of each segment. Instances compare by total length, so a collection of candidates
 * can be sorted shortest first. HasTurnaround flags paths whose arcs exceed half a circle.
 * CreateDrift turns an instance into a single straight segment.
 */
using System;
using UnityEngine;
using Kite;

public class OneDubinsPath : IComparable {
    
    public float totalLength;
    public float length1;
    public float length2;
    public float length3;
    public Kite.Vec2 tangent1;
    public Kite.Vec2 tangent2;
    public DubinsPathType pathType;
    public bool segment2Turning;
    public bool segment1TurningRight = false;
    public bool segment2TurningRight = false;
    public bool segment3TurningRight = false;

    public Kite.Vec2 startPos;
    public Kite.Vec2 goalPos;
    public float startHeading;
    public float goalHeading;
    public float turningRadius;
	
    private OneDubinsPath() {}
    /// <summary>
    /// The total is fixed here. Turn flags default to false until SetIfTurningRight is called, and
    /// the radius and endpoint fields stay unset.
    /// </summary>
    public OneDubinsPath(float length1, float length2, float length3, Vec2 tangent1, Vec2 tangent2, DubinsPathType pathType)
    {
        totalLength = length1 + length2 + length3;
        this.length1 = length1;
        this.length2 = length2;
        this.length3 = length3;
        this.tangent1 = tangent1;
        this.tangent2 = tangent2;
        this.pathType = pathType;
    }
    public void SetIfTurningRight(bool segment1TurningRight, bool segment2TurningRight, bool segment3TurningRight)
    {
        this.segment1TurningRight = segment1TurningRight;
        this.segment2TurningRight = segment2TurningRight;
        this.segment3TurningRight = segment3TurningRight;
    }
    public int CompareTo(System.Object obj)
    {
        // Only OneDubinsPath arguments are accepted; the cast throws InvalidCastException for
        // other types.
        OneDubinsPath other = (OneDubinsPath)obj;
        return totalLength.CompareTo(other.totalLength);
    }
    /// <summary>
    /// An arc longer than π·r turns more than 180 degrees; with r 10 that limit is about 31.4.
    /// </summary>
    public bool HasTurnaround(float radius)
    {
        float halfCircumference = radius * (float)System.Math.PI;
        // The middle segment is checked only for RLR and LRL, where it is an arc; the first and
        // third segments are always checked.
        if (pathType == DubinsPathType.RLR || pathType == DubinsPathType.LRL)
        {
            if (length2 > halfCircumference)
            {
                return true;
            }
        }
        if (length1 > halfCircumference || length3 > halfCircumference)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The whole straight-line distance goes into length1, with no turns. The startPos and goalPos
    /// fields are not assigned here.
    /// </summary>
    public void CreateDrift(Vec2 startPos, Vec2 goalPos, Vec2 tangent1, Vec2 tangent2)
    {
        var distance = (goalPos - startPos).magnitude;
        this.pathType = DubinsPathType.Drift;
        this.totalLength = distance;
        this.length1 = totalLength;
        this.length2 = 0;
        this.length3 = 0;
        this.tangent1 = tangent1;
        this.tangent2 = tangent2;
        this.segment2Turning = false;
        this.segment1TurningRight = false;
        this.segment2TurningRight = false;
        this.segment3TurningRight = false;

    }
}
