/*
 * Stores an angle in degrees and wraps it into -180 to 180 on every set, so results of arithmetic,
 * interpolation and stepping come back normalized. Radians are converted on demand, and directions
 * map to Vec2 with 0 degrees along +z and 90 along +x.
 */
using System;
using UnityEngine;

// This class uses degrees as default unit.
// The reason behind it is simplicity.
namespace Kite
{
    [Serializable]
    public struct Angle
    {
        [SerializeField]
        private float angle;

        public float degrees
        {
            get { return angle; }
            // Wrapping example: 370 becomes 10 and -190 becomes 170, while exactly 180 and -180
            // are both left as they are.
            set
            {
                angle = value;
                while (angle > 180f)
                {
                    angle -= 360f;
                }
                while (angle < -180f)
                {
                    angle += 360f;
                }
            }
        }

        public float radian
        {
            get { return angle * Mathf.Deg2Rad; }
            set { degrees = value * Mathf.Rad2Deg; }
        }

        public static Angle Zero
        {
            get { return FromDegrees(0f); }
        }

        // Constructors.
        public static Angle FromDegrees(float value)
        {
            return new Angle {degrees = value};
        }

        public static Angle FromRadian(float value)
        {
            return new Angle {radian = value};
        }

        // Operators.
        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle {degrees = a.degrees + b.degrees};
        }

        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle {degrees = a.degrees - b.degrees};
        }

        public static Angle operator *(Angle a, float b)
        {
            return new Angle {degrees = a.degrees * b};
        }

        public static Angle operator *(float a, Angle b)
        {
            return new Angle {degrees = a * b.degrees};
        }

        public static float Sin(Angle value)
        {
            return Mathf.Sin(value.radian);
        }

        public static float Cos(Angle value)
        {
            return Mathf.Cos(value.radian);
        }

        public static Angle Abs(Angle value)
        {
            return new Angle {degrees = Mathf.Abs(value.degrees)};
        }

        /// <summary>
        /// Atan2(x, z) measures from +z toward +x, so (0, 1) gives 0 degrees and (1, 0) gives 90;
        /// ToDir reverses this as (sin, cos).
        /// </summary>
        public static Angle FromDir(Vec2 vec)
        {
            return new Angle {radian = Mathf.Atan2(vec.x, vec.z)};
        }

        public Vec2 ToDir()
        {
            return new Vec2(Mathf.Sin(radian), Mathf.Cos(radian));
        }

        /// <summary>
        /// (target - current) is the wrapped difference, so the step follows the shorter arc. From
        /// 170 toward -170 the difference is 20, so the angle moves toward 190 at most, which wraps
        /// back to -170.
        /// </summary>
        public static Angle MoveTowards(Angle current, Angle target, float maxDelta)
        {
            return new Angle
                {
                    degrees = Mathf.MoveTowards(current.degrees, current.degrees + (target - current).degrees, maxDelta)
                };
        }

        /// <summary>
        /// Also interpolates along the shorter arc, with t clamped to 0..1.
        /// </summary>
        public static Angle Lerp(Angle a, Angle b, float t)
        {
            return new Angle {degrees = a.degrees + ((b - a).degrees * Mathf.Clamp01(t))};
        }

        public static float AddAngles(float angle1, float angle2)
        {
            Angle a1 = Angle.FromDegrees(angle1);
            Angle a2 = Angle.FromDegrees(angle2);
            return (a1 + a2).degrees;
        }

        /// <summary>
        /// Cross product over dot product gives a signed angle that does not depend on the vectors'
        /// lengths. Going from (0, 1) to (1, 0) gives -90 degrees, the opposite sign of the FromDir
        /// difference.
        /// </summary>
        public static Angle AngleBetween(Vec2 vector1, Vec2 vector2)
        {
            float sin = vector1.x * vector2.z - vector2.x * vector1.z;
            float cos = vector1.x * vector2.x + vector1.z * vector2.z;
            return Angle.FromRadian(Mathf.Atan2(sin, cos));
        }
    }
}
