/*
 * Represents a circle by center and radius, and finds where its edge crosses a segment by solving
 * a quadratic in the segment parameter t.
 */
using UnityEngine;

namespace Kite
{
    internal struct Circle
    {
        internal Vec2 c;
        internal float r;

        internal Circle(Vec2 c, float r)
        {
            this.c = c;
            this.r = r;
        }

        /// <summary>
        /// Crossings of the circle's edge with the segment: returns how many (0 to 2), i1 the one
        /// nearer P1 and i2 the other (both zero when missing).
        /// </summary>
        internal int IntersectWith(Segment segment, out Vec2 i1, out Vec2 i2)
        {
            i1 = Vec2.zero;
            i2 = Vec2.zero;
            Vec2 d = segment.Direction;
            Vec2 f = segment.P1 - c;
            // a, b and the last term are the coefficients of |f + t·d|² = r², so t counts
            // multiples of Direction from P1, and only roots in 0..1 lie on the segment.
            float a = Vec2.Dot(d, d);
            float b = 2f * Vec2.Dot(f, d);
            float discriminant = b * b - 4f * a * (Vec2.Dot(f, f) - r * r);
            // An a of zero means a zero-length direction, and a negative discriminant means the
            // line misses the circle.
            if (a == 0f || discriminant < 0f)
            {
                return 0;
            }
            float root = Mathf.Sqrt(discriminant);
            // With a positive, t1 is at most t2. Example: center (0, 0), r 1, P1 (-2, 0) and
            // Direction (4, 0) give a 16, b -16 and discriminant 64, so t1 is 0.25 and t2 is 0.75,
            // both on the segment, and the count is 2.
            float t1 = (-b - root) / (2f * a);
            float t2 = (-b + root) / (2f * a);
            int count = 0;
            if (t1 >= 0f && t1 <= 1f)
            {
                i1 = segment.Project(t1);
                count++;
            }
            // A tangent gives t1 equal to t2, which is counted once; if only t2 is in range, it
            // goes into i1.
            if (t2 >= 0f && t2 <= 1f && (count == 0 || t2 != t1))
            {
                if (count == 0)
                    i1 = segment.Project(t2);
                else
                    i2 = segment.Project(t2);
                count++;
            }
            return count;
        }
    }
}
