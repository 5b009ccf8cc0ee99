/*
 * A 2D segment from P1 to P2, built on the x and z components of Vec2, with intersection,
 * projection, distance and side tests. Most queries rest on WhereIsPointOnSegment, which returns
 * the projection ratio with 0 at P1 and 1 at P2. The side and distance tests use Normal, which is
 * the direction turned a quarter turn and normalised.
 */
using UnityEngine;

namespace Kite
{
    public partial class Segment
    {
        // プロパティ
        public Vec2 P1 {get; set;}
        public Vec2 P2 {get; set;}
        public float SegmentLength { get { return Vec2.Distance(P1, P2); } }
        public Vec2 Direction { get { return P2 - P1; } }
        public Vec2 Normal
        {
            get
            {
                // The direction (dx, dz) becomes (dz, -dx): for P1 (0,0) and P2 (1,0) the normal
                // is (0,-1).
                var normal = new Vec2(P2.z - P1.z, P1.x - P2.x);
                return normal.normalized;
            }
        }

        private Segment() { }
        public Segment(Vec2 p1, Vec2 p2)
        {
            P1 = p1;
            P2 = p2;
        }

        // 線分と線分の交点を求める
        public bool SegmentIntersection(Segment other, out Vec2 intersection)
        {
            // まずは直線として交差判定
            if (!LineIntersection(other, out intersection))
            {
                return false;
            }

            // 個々が線分上にあるかどうかチェックする
            float d1 = WhereIsPointOnSegment(intersection);
            float d2 = other.WhereIsPointOnSegment(intersection);
            // Both ratios count 0 and 1 as inside, so segments that only touch at an endpoint are
            // treated as intersecting.
            if (d1 < 0 || d1 > 1 ||
                d2 < 0 || d2 > 1)
            {
                return false;
            }

            intersection = P1 + d1 * Direction;
            return true;
        }
        // 直線と直線の交点を求める: false when the lines are parallel (or a segment has no length).
        public bool LineIntersection(Segment other, out Vec2 intersection)
        {
            Vec2 d1 = Direction;
            Vec2 d2 = other.Direction;
            float denominator = d1.x * d2.z - d1.z * d2.x;
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                intersection = Vec2.zero;
                return false;
            }
            Vec2 offset = other.P1 - P1;
            // t is the cross product of offset and d2 divided by that of d1 and d2. For (0,0) to
            // (2,0) against (1,-1) to (1,1), the denominator is 4, t is 0.5 and the intersection
            // is (1,0).
            float t = (offset.x * d2.z - offset.z * d2.x) / denominator;
            intersection = P1 + d1 * t;
            return true;
        }

        public bool IsPointOnLine(Vec2 point, float epsilon = 0.01f)
        {
            Vec2 d = P2 - P1;
            // The cross product divided by the squared length equals the perpendicular distance
            // divided by the length, so the tolerance grows with the segment. For a length-10
            // segment along x, a point 0.05 off gives 0.005 and passes.
            return Mathf.Abs(d.x * (point.z - P1.z) - d.z * (point.x - P1.x)) / d.sqrMagnitude < epsilon;
        }
        public bool IsPointOnSegment(Vec2 point, bool checkIsPointOnLine = true)
        {
            float ratio = WhereIsPointOnSegment(point);
            return (!checkIsPointOnLine || IsPointOnLine(point)) && (0 <= ratio && ratio <= 1);
        }

        // 線分の始点, 終点を 0.0, 1.0 とした場合に, 線分上の点が, どの位置にあるか, ratio を返す
        public float WhereIsPointOnSegment(Vec2 point)
        {
            Vec2 segDir = P2 - P1;
            Vec2 pntDir = point - P1;
            // For P1 (0,0), P2 (4,0) and the point (1,3), the ratio is 0.25; points beyond either
            // end give values outside 0 to 1.
            return Vec2.Dot(segDir, pntDir) / (segDir.sqrMagnitude);
        }

        // 線分の直線と, 点との距離のうち, 直線から外に出ている距離を返す
        public float PointLineDistance(Vec2 point)
        {
            Vec2 pnt2Line = point - P1;
            return Vec2.Dot(pnt2Line, Normal);
        }

        public Vec2 ClosestPointOnLine(Vec2 point)
        {
            float ratio = WhereIsPointOnSegment(point);
            return P1 + Direction * ratio;
        }

        public Vec2 ClosestPointOnSegment(Vec2 point)
        {
            float ratio = WhereIsPointOnSegment(point);
            // Clamping to the range 0 to 1 makes a point past either end snap to the nearer
            // endpoint.
            ratio = Mathf.Clamp01(ratio);
            return P1 + Direction * ratio;
        }

        public float PointSegmentDistance(Vec2 point)
        {
            Vec2 nearest = ClosestPointOnSegment(point);
            return Vec2.Distance(nearest, point);
        }

        // 線分間の距離を返す
        public float SegmentSegmentDistance(Segment otherSegment)
        {
            Vec2 dummy;
            if (SegmentIntersection(otherSegment, out dummy))
            {
                return 0.0f;
            }

            // When the segments don't cross, the closest pair always includes an endpoint, so
            // these four endpoint-to-segment distances cover every case.
            return Mathf.Min(PointSegmentDistance(otherSegment.P1), PointSegmentDistance(otherSegment.P2),
                             otherSegment.PointSegmentDistance(P1), otherSegment.PointSegmentDistance(P2));
        }

        // 線分の直線, 内積を使った判定
        public bool IsPointOnPositiveSide(Vec2 point)
        {
            Vec2 pnt = point - P1;
            return Vec2.Dot(pnt, Normal) > 0.0f;
        }

        // 直線に対して反射した点を返す
        public Vec2 ReflectPoint(Vec2 point)
        {
            return Vec2.Reflect(P1 - point, (P2 - P1).normalized) + P1;
        }

        public Vec2 Project(float ratio)
        {
            // ratio is not clamped, so values outside 0 to 1 extend past the endpoints.
            return P1 + Direction * ratio;
        }
    }
}
