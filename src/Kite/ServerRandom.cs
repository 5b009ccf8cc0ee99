/*
 * Produces repeatable pseudo-random numbers from two 16-bit multiply-with-carry generators whose
 * state, z and w, is shared by every method. SetSeed fixes the state and each Range call advances
 * it once. The position helpers draw in a fixed order, so the same seed and call sequence give the
 * same values. The state can also be added to a checksum or written to a log to compare runs.
 */
using System;
using System.IO;
using KiteExternal;
using UnityEngine;

namespace Kite
{
    internal static class ServerRandom
    {
        /// <summary>
        /// A state word of zero stays zero under the update in GetUint.
        /// </summary>
        private static uint z = 1, w = 1;   // Don't set 0!
        private static uint GetUint()
        {
            z = 36969 * (z & 65535) + (z >> 16);
            w = 18000 * (w & 65535) + (w >> 16);
            return (z << 16) + w;
        }

        internal static void SetSeed(int seed)
        {
            // Don't address to zero value
            z = (uint)(((uint)seed >> 16) + 1);
            // The seed is split into its high and low 16 bits, each plus 1; a seed of -1 gives
            // 65536 for both.
            w = (uint)((seed & 65535) + 1);
        }

        internal static void AddToChecksum(CrcCalculator crc)
        {
            crc.Write(z);
            crc.Write(w);
        }

        internal static void ConsistencyLog(TextWriter tw)
        {
            tw.WriteLine("Seed " + z.ToString("x8") + " / " + w.ToString("x8"));
        }

        // minInclusive<= x <maxInclusive
        internal static int Range(int min, int max)
        {
            int span = max - min;
            // Scales the 32-bit draw into the span with 64-bit arithmetic: for 0 to 10, a draw of
            // half of uint.MaxValue gives 4.
            return (int)((long)GetUint() * span / uint.MaxValue) + min;
        }

        // min<= x <max
        internal static float Range(float min, float max)
        {
            float span = max - min;
            return (float)((double)GetUint() * (double)span / (double)uint.MaxValue) + min;
        }

        // center を中心に半径 minRad ～ maxRad の円内でランダムな位置を算出.
        internal static Vec2 PosAround(Vec2 center, float minRad, float maxRad)
        {
            Angle ang = Angle.FromDegrees(Range(-180.0f, 180.0f));
            // Drawing the squared radius evenly and taking its root spreads points evenly over the
            // ring's area rather than bunching them near the centre.
            float rad = Mathf.Sqrt(Range(Utils.Sqr(minRad), Utils.Sqr(maxRad)));

            return center + ang.ToDir() * rad;
        }

        // center を中心に半径 minRad ～ maxRad の球内でランダムな位置を算出.
        internal static Vector3 PosAround3D(Vector3 center, float minRad, float maxRad)
        {
            // x-z 平面の角度はそのまま
            float angXZ = Range(-180.0f * Mathf.Deg2Rad, 180.0f * Mathf.Deg2Rad);

            // y は -1～ 1 でランダム. 上から見て単位円になるような値にする
            float y = Range(-1.0f, 1.0f);
            // A uniform y with this axis radius spreads the directions evenly over the unit
            // sphere.
            float axisR = Mathf.Sqrt(1.0f - y * y);

            // 方向
            Vector3 dir = new Vector3(Mathf.Cos(angXZ) * axisR, y, Mathf.Sin(angXZ) * axisR);

            // 大きさ
            float r = Range(minRad, maxRad);

            // 方向 * 大きさの位置
            return center + r * dir;
        }
    }
}
