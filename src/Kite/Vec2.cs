using System;
using UnityEngine;

namespace Kite
{
	/// <summary>
	/// A vector on the ground plane: x is world x and z is world z (the height is left out).
	/// Angles are degrees measured from +z toward +x, as Angle.FromDir and ToDir measure them.
	/// </summary>
	[Serializable]
	public struct Vec2 : IEquatable<Vec2>
	{
		public float x;
		public float z;

		public Vec2(float x, float z)
		{
			this.x = x;
			this.z = z;
		}

		public static Vec2 zero { get { return new Vec2(0f, 0f); } }
		public static Vec2 one { get { return new Vec2(1f, 1f); } }
		public static Vec2 forward { get { return new Vec2(0f, 1f); } }
		public static Vec2 back { get { return new Vec2(0f, -1f); } }
		public static Vec2 right { get { return new Vec2(1f, 0f); } }
		public static Vec2 left { get { return new Vec2(-1f, 0f); } }

		// 0 is x and 1 is z.
		public float this[int index]
		{
			get { return index == 0 ? x : z; }
			set { if (index == 0) x = value; else z = value; }
		}

		public float sqrMagnitude { get { return x * x + z * z; } }
		public float magnitude { get { return Mathf.Sqrt(x * x + z * z); } }

		public Vec2 normalized
		{
			get
			{
				Vec2 v = this;
				v.Normalize();
				return v;
			}
		}

		// Too short a vector becomes zero, as the engine's vectors do.
		public void Normalize()
		{
			float m = magnitude;
			if (m > 1e-5f)
			{
				x /= m;
				z /= m;
			}
			else
			{
				x = 0f;
				z = 0f;
			}
		}

		public static float Dot(Vec2 a, Vec2 b)
		{
			return a.x * b.x + a.z * b.z;
		}

		// The height (y) part of the 3D cross product of the two ground vectors; positive when b
		// lies clockwise of a seen from above, the way Angle grows.
		public static float Cross(Vec2 a, Vec2 b)
		{
			return a.z * b.x - a.x * b.z;
		}

		// An angular speed about the up axis (clockwise positive) crossed with a vector: the
		// velocity of the point at a.
		public static Vec2 Cross(float s, Vec2 a)
		{
			return new Vec2(s * a.z, -s * a.x);
		}

		public static Vec2 Cross(Vec2 a, float s)
		{
			return new Vec2(-s * a.z, s * a.x);
		}

		public static float Distance(Vec2 a, Vec2 b)
		{
			return (a - b).magnitude;
		}

		/// <summary>
		/// Turns the vector by the degrees from +z toward +x: forward turned by 90 is right.
		/// </summary>
		public static Vec2 Rotate(Vec2 v, float degrees)
		{
			float rad = degrees * Mathf.Deg2Rad;
			float s = Mathf.Sin(rad);
			float c = Mathf.Cos(rad);
			return new Vec2(v.x * c + v.z * s, v.z * c - v.x * s);
		}

		/// <summary>
		/// The vector turned a quarter counter-clockwise (to its left), times the sign: forward gives
		/// left for 1 and right for -1.
		/// </summary>
		public static Vec2 Perpendicular(Vec2 v, float sign = 1f)
		{
			return new Vec2(-v.z * sign, v.x * sign);
		}

		// The heading of a direction in degrees, from +z toward +x.
		public static float DirToAngle(Vec2 dir)
		{
			return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
		}

		public static float DirToAngle(Vector3 dir)
		{
			return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
		}

		public static bool Approximately(Vec2 a, Vec2 b)
		{
			return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.z, b.z);
		}

		// Mirrors the direction about the line through the origin with the given normal.
		public static Vec2 Reflect(Vec2 inDirection, Vec2 inNormal)
		{
			return inDirection - 2f * Dot(inDirection, inNormal) * inNormal;
		}

		public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.x + b.x, a.z + b.z); }
		public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.x - b.x, a.z - b.z); }
		public static Vec2 operator -(Vec2 a) { return new Vec2(-a.x, -a.z); }
		public static Vec2 operator *(Vec2 a, float d) { return new Vec2(a.x * d, a.z * d); }
		public static Vec2 operator *(float d, Vec2 a) { return new Vec2(a.x * d, a.z * d); }
		public static Vec2 operator /(Vec2 a, float d) { return new Vec2(a.x / d, a.z / d); }
		public static bool operator ==(Vec2 a, Vec2 b) { return a.x == b.x && a.z == b.z; }
		public static bool operator !=(Vec2 a, Vec2 b) { return !(a == b); }

		// A ground offset added to a world position moves it on the ground and keeps its height;
		// a world position added to a ground vector gives a ground vector.
		public static Vector3 operator +(Vector3 a, Vec2 b) { return new Vector3(a.x + b.x, a.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vec2 b) { return new Vector3(a.x - b.x, a.y, a.z - b.z); }
		public static Vec2 operator +(Vec2 a, Vector3 b) { return new Vec2(a.x + b.x, a.z + b.z); }
		public static Vec2 operator -(Vec2 a, Vector3 b) { return new Vec2(a.x - b.x, a.z - b.z); }

		// The ground position of a world position: its x and z.
		public static implicit operator Vec2(Vector3 v) { return new Vec2(v.x, v.z); }
		// A world position on the ground plane, at height 0.
		public static implicit operator Vector3(Vec2 v) { return new Vector3(v.x, 0f, v.z); }

		public bool Equals(Vec2 other) { return x == other.x && z == other.z; }
		public override bool Equals(object other) { return other is Vec2 && Equals((Vec2)other); }
		public override int GetHashCode() { return x.GetHashCode() ^ (z.GetHashCode() << 2); }
		public override string ToString() { return string.Format("({0:F1}, {1:F1})", x, z); }
		public string ToString(string format) { return "(" + x.ToString(format) + ", " + z.ToString(format) + ")"; }
	}
}
