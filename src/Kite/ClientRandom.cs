/*
 * Supplies seeded pseudo-random numbers from process-wide static state, so every caller shares one
 * sequence and the same seed replays it. Two 16-bit multiply-with-carry generators are combined
 * into 32 bits, scaled into int or float ranges, and used to sample points in a ring or a
 * spherical shell.
 */
using UnityEngine;

namespace Kite
{
    internal static class ClientRandom
    {
        /// <summary>
        /// Both start at 1, so a run that is never seeded always yields the same sequence.
        /// </summary>
        static uint z = 1;
        static uint w = 1;

        static uint GetUint()
        {
            // Each keeps a 16-bit value in its low half and the carry in its high half; z shifted
            // up 16 bits plus w forms the output, wrapping on overflow.
            z = 36969 * (z & 65535) + (z >> 16);
            w = 18000 * (w & 65535) + (w >> 16);
            return (z << 16) + w;
        }

        internal static void SetSeed(int seed)
        {
            // The high 16 bits go to z and the low 16 bits go to w. Adding 1 keeps both nonzero,
            // because a zero state would stay zero.
            z = ((uint)seed >> 16);
            w = (uint)((seed & 65535));

            // Example: seed 0x00030005 leaves z at 3 and w at 5 here, which become 4 and 6.
            ++z;
            ++w;
        }

        internal static int Range(int min, int max)
        {
            int szRange = max - min;

            // GetUint divided by uint.MaxValue lies in 0..1, so the result falls in min..max and
            // reaches max only when GetUint returns uint.MaxValue. The long cast keeps the product
            // from overflowing.
            return (int)((GetUint() * (long)szRange) / uint.MaxValue) + min;
        }

        internal static float Range(float min, float max)
        {
            float range = (max - min);

            // Uses the same scaling as the int version, done in double.
            return (float)(((double)GetUint() * range) / uint.MaxValue) + min;
        }

        internal static Vec2 PosAround(Vec2 center, float minRad, float maxRad)
        {
            Angle sampledAngle = Angle.FromDegrees(Range(-180f, 180f));
            // The radius is the square root of a value drawn between Utils.Sqr of the two radii,
            // so with squared bounds the points spread evenly over the ring's area instead of
            // bunching near the inner edge.
            float sampledRadius = Mathf.Sqrt(Range(Utils.Sqr(minRad), Utils.Sqr(maxRad)));
            Vec2 radiusVector = sampledAngle.ToDir() * sampledRadius;
            return center + radiusVector;
        }

        internal static Vector3 PosAround3D(Vector3 center, float minRad, float maxRad)
        {
            // A uniform height z paired with a uniform angle theta spreads directions evenly over
            // the unit sphere, while the radius is drawn linearly between minRad and maxRad.
            float theta = Range(-Mathf.PI, Mathf.PI);
            float z = Range(-1.0f, 1f);
            float zRoot = Mathf.Sqrt(1f - (z * z));
            Vector3 randomDirection = new Vector3(Mathf.Cos(theta) * zRoot, z, Mathf.Sin(theta) * zRoot);
            float r = Range(minRad, maxRad);
            return center + (r * randomDirection);
        }
    }
}
