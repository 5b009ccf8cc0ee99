/*
 * Tests lines and spheres against an oriented box. bounds is axis-aligned in a local space placed
 * by offset and rotation, so each query moves its points into that space, tests them against
 * Bounds, and maps line hits back out.
 */
using System;
using UnityEngine;

namespace Kite {
public class HitBox : HitProxy {
    public HitBox()
    {
    }

    public Bounds bounds;
    public Vector3 offset;
    public Quaternion rotation;

    private Vector3 ToHitBoxSpace(Vector3 p)
    {
        return Quaternion.Inverse(rotation) * (p - offset);
    }

    private Vector3 FromHitBoxSpace(Vector3 p)
    {
        return rotation * p + offset;
    }

    public override Vector3? IntersectLine(Vector3 start, Vector3 end)
    {
        Vector3 n1 = ToHitBoxSpace(start);
        Vector3 n2 = ToHitBoxSpace(end);
        Vector3 dir = n2 - n1;
        Ray ray = new Ray(n1, dir);
        Vector3? result = null;
        float dist = -1;
        // Ray stores a normalized direction, so dist is in local units and can be compared with
        // the segment length.
        if (bounds.IntersectRay(ray, out dist)) {
            if (dist < 0) {
                // For a negative distance, start counts as the hit only if it lies inside the box.
                if (bounds.Contains(n1)) {
                    return start;
                }
            } else if (dist < dir.magnitude) {
                return FromHitBoxSpace(n1 + dir.normalized * dist);
            }
        }
        return result;
    }

    public override float? IntersectSphere(Vector3 center, float radius)
    {
        Vector3 c1 = ToHitBoxSpace(center);
        float radSqr = Utils.Sqr(radius);
        if (bounds.Contains(c1)) {
            return 0;
        }
        Vector3 pt = bounds.ClosestPoint(c1);
        float distSqr = (pt - c1).sqrMagnitude;
        // Returns the distance from the center to the nearest box point: a center 3 units away
        // with radius 5 gives 3.
        if (distSqr <= radSqr) {
            return Mathf.Sqrt(distSqr);
        }
        return null;
    }
}

}
