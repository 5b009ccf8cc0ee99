// Stand-in for the Unity engine: physics (Physics queries, colliders, Rigidbody, PolygonCollider2D).
// Queries test the box and mesh colliders the game made, simply; rigidbodies keep their state and
// take forces into their velocity; no simulation steps run.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }

	public struct RaycastHit
	{
		internal Collider hitCollider;
		public Vector3 point { get; set; }
		public float distance { get; set; }
		public Collider collider => hitCollider;
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = -5;
		internal static readonly List<Collider> colliders = new List<Collider>();
		static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

		static IEnumerable<Collider> Candidates(int layerMask)
		{
			colliders.RemoveAll(c => c == null);
			foreach (Collider c in colliders.ToArray())
				if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
		{
			hitInfo = default(RaycastHit);
			bool found = false;
			foreach (Collider c in Candidates(layerMask))
			{
				if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance)) { hitInfo = hit; found = true; }
			}
			return found;
		}

		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (Collider c in Candidates(layerMask)) if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
			return hits.ToArray();
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
		{
			List<Collider> result = new List<Collider>();
			foreach (Collider c in Candidates(layerMask)) if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) result.Add(c);
			return result.ToArray();
		}

		/// <summary>
		/// Pairs are only recorded here and nothing in this stub reads them, whereas in Unity the
		/// two colliders then stop colliding with each other in the simulation.
		/// </summary>
		public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
		{
			int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
			(int, int) key = a < b ? (a, b) : (b, a);
			if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
		}
	}

	public class Collider : Component
	{
		public Collider() { Physics.colliders.Add(this); }

		public bool enabled { get; set; } = true;

		// The shape's box in the collider's local space.
		internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

		public Bounds bounds
		{
			get
			{
				Bounds local = LocalBounds;
				Vector3 c = local.center, e = local.extents;
				Bounds world = new Bounds(transform.TransformPoint(c), Vector3.zero);
				for (int i = 0; i < 8; i++)
					world.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
				return world;
			}
		}

		/// <summary>
		/// For colliders other than BoxCollider, this gives the nearest point of the world-aligned
		/// box around the shape. OverlapSphere may therefore report a mesh collider that the sphere
		/// only reaches inside that box, while Unity tests against the shape itself.
		/// </summary>
		internal virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

		internal bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = default(RaycastHit);
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin), direction = toLocal.MultiplyVector(ray.direction);
			if (!LocalRaycast(origin, direction, out float t) || t < 0f || t > maxDistance) return false;
			hitInfo = new RaycastHit { hitCollider = this, distance = t, point = ray.GetPoint(t) };
			return true;
		}

		// Distance along the local ray, in units of the ray's (world, unit-length) direction.
		// A ray that starts inside the box does not hit it, as in the engine.
		internal virtual bool LocalRaycast(Vector3 origin, Vector3 direction, out float t) => LocalRayBox(LocalBounds, origin, direction, out t) && t >= 0f;

		// Slab test: whether the ray's line meets the box ahead, and where it enters (negative when
		// the ray starts inside).
		internal static bool LocalRayBox(Bounds box, Vector3 origin, Vector3 direction, out float t)
		{
			t = 0f;
			float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
			Vector3 min = box.min, max = box.max;
			for (int axis = 0; axis < 3; axis++)
			{
				float o = origin[axis], d = direction[axis];
				if (Math.Abs(d) < 1e-12f)
				{
					if (o < min[axis] || o > max[axis]) return false;
					continue;
				}
				float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
				if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
				tMin = Math.Max(tMin, t1);
				tMax = Math.Min(tMax, t2);
				if (tMin > tMax) return false;
			}
			t = tMin;
			return tMax >= 0f;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		internal override Bounds LocalBounds => new Bounds(center, size);

		internal override Vector3 ClosestPoint(Vector3 position)
		{
			Vector3 local = transform.InverseTransformPoint(position), min = center - size * 0.5f, max = center + size * 0.5f;
			return transform.TransformPoint(new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z)));
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
		internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;

		// Nearest triangle the local ray meets on its front side (clockwise, as the engine winds them).
		internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t)
		{
			t = float.PositiveInfinity;
			if (sharedMesh == null || !LocalRayBox(sharedMesh.bounds, origin, direction, out _)) return false;
			Vector3[] v = sharedMesh.vertices;
			int[] tri = sharedMesh.triangles;
			for (int i = 0; i + 2 < tri.Length; i += 3)
			{
				Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
				Vector3 p = Vector3.Cross(direction, e2);
				float det = Vector3.Dot(e1, p);
				if (det < 1e-12f) continue;
				Vector3 s = origin - a;
				float u = Vector3.Dot(s, p) / det;
				if (u < 0f || u > 1f) continue;
				Vector3 q = Vector3.Cross(s, e1);
				float w = Vector3.Dot(direction, q) / det;
				if (w < 0f || u + w > 1f) continue;
				float d = Vector3.Dot(e2, q) / det;
				if (d >= 0f && d < t) t = d;
			}
			return !float.IsPositiveInfinity(t);
		}
	}

	public class Rigidbody : Component
	{
		public float mass { get; set; } = 1f;
		public float drag { get; set; }
		public float angularDrag { get; set; } = 0.05f;
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public bool isKinematic { get; set; }
		public float maxAngularVelocity { get; set; } = 7f;

		// The change of velocity a force gives in one fixed step (or at once, for impulses).
		Vector3 DeltaV(Vector3 force, ForceMode mode)
		{
			// The change lands on the velocity at once, whereas Unity gathers Force and
			// Acceleration until the next physics step.
			switch (mode)
			{
				case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
				case ForceMode.Impulse: return force / mass;
				default: return force * Time.fixedDeltaTime / mass;
			}
		}

		// Torque is taken against a unit inertia per unit of mass.
		void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
		{
			if (isKinematic) return;
			Vector3 w = angularVelocity + DeltaV(torque, mode);
			angularVelocity = w.magnitude > maxAngularVelocity ? w.normalized * maxAngularVelocity : w;
		}
		public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);

		// Pushes away from the explosion (its centre lowered by the upwards modifier), falling off
		// linearly to nothing at the radius.
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
		{
			// Here the transform's position is used and no torque is added. Unity applies the push
			// at the point of the body's colliders closest to the explosion and can add spin.
			Vector3 position = transform.position;
			float distance = (position - explosionPosition).magnitude;
			if (explosionRadius > 0f && distance > explosionRadius) return;
			Vector3 direction = (position - (explosionPosition - new Vector3(0f, upwardsModifier, 0f))).normalized;
			float falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
			if (!isKinematic) velocity += DeltaV(direction * explosionForce * falloff, mode);
		}
	}

	public class PolygonCollider2D : Behaviour
	{
		readonly List<Vector2[]> paths = new List<Vector2[]> { new Vector2[0] };

		public void SetPath(int index, Vector2[] points)
		{
			while (paths.Count <= index) paths.Add(new Vector2[0]);
			paths[index] = (Vector2[])points.Clone();
		}

		// Even-odd test over all paths, in the collider's local plane.
		public bool OverlapPoint(Vector2 point)
		{
			Vector3 local3 = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
			float x = local3.x, y = local3.y;
			bool inside = false;
			foreach (Vector2[] p in paths)
				for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
					if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x) inside = !inside;
			return inside;
		}
	}
}
