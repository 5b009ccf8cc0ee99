/*
 * Tests lines and spheres against a convex volume built from a mesh. The vertices are rotated and
 * moved into place, and QuickHull turns them into bounding planes. A point counts as inside when
 * Dot gives it a negative value for every plane. Line queries clip the segment against each plane
 * in turn, and sphere queries reject any sphere that lies fully on the outer side of a plane.
 */
using UnityEngine;

namespace Kite {
public class ConvexPoly : HitProxy {
    private ConvexPoly()
    {
    }

    public ConvexPoly(Mesh mesh, Quaternion q, Vector3 t)
    {
        Vector3[] vertices = mesh.vertices;
        int length = vertices.Length;
        for (int i = 0; i < length; ++i) {
            vertices[i] = q * vertices[i] + t;
        }

        QuickHull hull = new QuickHull(vertices);
        planes = hull.GetPlanes();
    }

    private static float Dot(Vector3 point, Plane plane)
    {
        // Matches the plane's signed distance: positive on the side the normal faces, which these
        // queries treat as outside.
        return point.x * plane.normal.x + point.y * plane.normal.y + point.z * plane.normal.z + plane.distance;
    }

    public override Vector3? IntersectLine(Vector3 start, Vector3 end)
    {
        float tFirst = 0.0f;
        float tLast = 1.0f;

        int length = planes.Length;
        for (int i = 0; i < length; ++i) {
            // For each plane:
            Plane plane = planes[i];

            float distStartPlane = Dot(start, plane);
            float distEndPlane = Dot(end, plane);

            if (distStartPlane >= 0) {
                if (distEndPlane >= 0) {
                    // If both ends are outside the same plane, no part of the segment can be
                    // inside.
                    return null;
                }
                // distStartPlane >= 0, distEndPlane < 0

                float t = distStartPlane / (distStartPlane - distEndPlane);
                // Entry parameter along the segment: start 2 and end -6 give t = 2 / 8 = 0.25. The
                // latest entry across all planes wins.
                if (tFirst < t) {
                    tFirst = t;
                }
            } else if (distEndPlane >= 0) {
                // distStartPlane < 0, distEndPlane >= 0

                float t = distStartPlane / (distStartPlane - distEndPlane);
                // Exit parameter; the earliest exit across all planes wins.
                if (tLast > t) {
                    tLast = t;
                }
            }
        }
        // When start is inside every plane, tFirst stays 0 and start itself is returned.
        if (tFirst < tLast) {
            return start + (end - start) * tFirst;
        }
        return null;
    }

    public override float? IntersectSphere(Vector3 center, float radius)
    {
        float dist = 0;
        int length = planes.Length;
        for (int i = 0; i < length; ++i) {
            Plane plane = planes[i];
            float distCenterPlane = Dot(center, plane);

            if (distCenterPlane >= radius) {
                return null;
            } else if (distCenterPlane > 0) {
                // Adds how far the center lies outside each plane it is outside of. Values 1 and 2
                // with radius 3 give 3, and a center inside every plane gives 0.
                dist += Mathf.Max(distCenterPlane, 0);
            }
        }
        return dist;
    }

    private readonly Plane[] planes;
}

} // namespace Kite
