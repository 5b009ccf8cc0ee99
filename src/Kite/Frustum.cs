/*
 * Tests spheres and axis-aligned boxes against the four side planes held in planes and returns 1,
 * 0 or -1 as the comments on the checks describe. Each test works from the value of a plane
 * expression, which is the dot product of a point with the plane normal plus the plane distance.
 * Dot gives that value at one point, and DotMin and DotMax give its extremes over a box.
 */
using UnityEngine;

namespace Kite
{
    public class Frustum
    {
        // Indices into planes, in the order the engine's frustum planes come.
        public enum PlaneType
        {
            Left,
            Right,
            Bottom,
            Top
        }

        public Frustum()
        {
            // The four planes start as default values and must be filled in before any check.
            planes = new Plane[4];
        }

        public Frustum(Plane[] planes)
        {
            // The array reference itself is stored, so later changes to the caller's array show up
            // here; the checks read only indices 0 to 3.
            this.planes = planes;
        }

        static float Dot(Vector3 point, Plane plane)
        {
            // This is the signed distance from the plane when the normal has unit length.
            return point.x * plane.normal.x + point.y * plane.normal.y + point.z * plane.normal.z + plane.distance;
        }

        static float DotMin(Vector3 point1, Vector3 point2, Plane plane)
        {
            // Taking the smaller product on each axis gives the lowest value the plane expression
            // reaches at any of the box's eight corners, without testing the corners one by one.
            return Mathf.Min(point1.x * plane.normal.x, point2.x * plane.normal.x)
                 + Mathf.Min(point1.y * plane.normal.y, point2.y * plane.normal.y)
                 + Mathf.Min(point1.z * plane.normal.z, point2.z * plane.normal.z) + plane.distance;
        }

        static float DotMax(Vector3 point1, Vector3 point2, Plane plane)
        {
            // The same per-axis choice with the larger product gives the highest value over all
            // eight corners.
            return Mathf.Max(point1.x * plane.normal.x, point2.x * plane.normal.x)
                 + Mathf.Max(point1.y * plane.normal.y, point2.y * plane.normal.y)
                 + Mathf.Max(point1.z * plane.normal.z, point2.z * plane.normal.z) + plane.distance;
        }

        // 完全に範囲内なら 1, 完全に範囲外なら -1, 交差していたら 0 を返す.
        public int CheckSphere(Vector3 center, float radius)
        {
            // 現在座標が範囲内にあるかチェック
            uint outCount = 0;
            for (uint side = 0u; side < 4u; ++side)
            {
                float distance = Dot(center, planes[side]);
                if (distance >= radius)
                {
                    // 面の内側に半径以上めり込んでいたらこの砲弾は範囲内
                    return 1;
                }
                else if (distance <= -radius)
                {
                    // 半径以上距離が離れていたらこの面に対しては外
                    ++outCount;
                }
            }
            // すべての辺で範囲外判定だった場合だけ範囲外.
            return outCount == 4u ? -1 : 0;
        }

        // 完全に範囲内なら 1, 完全に範囲外なら -1, 交差していたら 0 を返す.
        public int CheckBounds(Bounds bounds)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;

            // 現在座標が範囲内にあるかチェック
            uint outCount = 0;
            for (uint side = 0u; side < 4u; ++side)
            {
                if (DotMin(max, min, planes[side]) >= 0)
                {
                    return 1;
                }
                else if (DotMax(max, min, planes[side]) <= 0)
                {
                    ++outCount;
                }
            }
            // すべての辺で範囲外判定だった場合だけ範囲外.
            return outCount == 4u ? -1 : 0;
        }

        public Plane[] planes;    // 裏面を外向きとした面ベクトル
    }
}
