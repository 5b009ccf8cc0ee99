/*
 * A 2D physics step for bodies built from serialized prototypes. Body's constructor builds a shape
 * from a BodyPrototype, then derives mass, inverse mass and inverse moment, and drag coefficients
 * scaled by the body's drag cross sections. StepPosition moves a body by its current velocities,
 * syncs its shape, then calls HalfStepVelocity to apply throttle, quadratic drag and angular
 * damping. Shape.CalculateCollision picks a routine from a table indexed by both bodies' shape
 * types and returns a ContactManifold or the shared noContact. Resolve applies restitution
 * impulses through ApplyImpulse, filtered by type and class flags, and PositionalCorrection pushes
 * overlapping solid bodies apart.
 */
using System;
using UnityEngine;

namespace Kite.Physics2D
{
	/// <summary>
	/// UpdateProperties multiplies density by densityScaler and the drag inputs by dragScaler, so
	/// the raw values here are in unscaled units.
	/// </summary>
	[Serializable]
	public class BodyPrototype
	{
		public Shape.ShapeType shape;
		public float density;
		public float restitution;
		[Header("X: width, Z: length: shape dimensions and mass; Y: height: mass only")]
		public Vector3 size;
		[Header("Height of the body for drag cross section(e.g.: submerged part)")]
		public float dragHeight;
		public Vec2 dragCoefficient;
		public float radialDragCoefficient;
		public float steeringDragCoefficient;

		/// <summary>
		/// With the default 0.0001, a density of 1000 becomes an effective density of 0.1 for mass
		/// and moment.
		/// </summary>
		public float densityScaler = 0.0001f;
		public float dragScaler = 0.0001f;
	}

	internal class Body
	{
		/// <summary>
		/// Each value is its own bit, because Resolve tests a body's interactionFlags against the
		/// other body's bodyType as a flag.
		/// </summary>
		[FlagsAttribute]
		public enum BodyType
		{
			None,
			RigidBody = 1 << 0,
			Ghost	  = 1 << 1,
			Trigger   = 1 << 2,
			Irrelevant= 1 << 7,
		};

		/// <summary>
		/// Resolve tests ignoreFlags against the other body's bodyClass, so a body can skip contact
		/// responses from whole classes.
		/// </summary>
		[FlagsAttribute]
		public enum BodyClass
		{
			None,
			Unclassified = 1 << 0,
			Class1	     = 1 << 1,
			Class2		 = 1 << 2,
			World 		 = 1 << 3,
			// The first player's bodies are Class1, the others' Class2.
			Player1		 = Class1,
			Player2		 = Class2,
		}

		internal BodyType bodyType = BodyType.RigidBody;
		internal BodyType interactionFlags = BodyType.RigidBody;
		internal BodyClass bodyClass = BodyClass.Unclassified;
		internal BodyClass ignoreFlags;

		internal float mass;
		/// <summary>
		/// An inverse mass of 0 makes the body immovable: HalfStepVelocity, StepPosition and
		/// ApplyImpulse return at once.
		/// </summary>
		internal float inverseMass;
		internal float inverseMoment;
		/// <summary>
		/// Half of size.z and size.x. halfLength feeds the angular drag, and halfWidth scales
		/// ghost-to-ghost impulses.
		/// </summary>
		internal float halfLength;
		internal float halfWidth;
		internal float restitution;
		/// <summary>
		/// Starts at 0. It only takes the body's restitution when the body becomes a Ghost, and
		/// ContactManifold uses it as a floor.
		/// </summary>
		internal float restitutionOverride;
		internal Vec2 dragCoefficient;
		internal float radialDragCoefficient;
		internal float steeringDragCoefficient;
		internal Vec2 position;
		internal Vec2 velocity;
		internal Angle rotation;
		/// <summary>
		/// Spin from collision impulses. It is kept apart from steeringVelocity so that each can be
		/// damped on its own, and angularVelocity returns their sum.
		/// </summary>
		internal float impulseAngularVelocity;
		internal Shape shape;
		internal Vec2 throttle;
		internal float steering;
		internal float steeringVelocity;
		/// <summary>
		/// Multiplies the drag deceleration, so 1 leaves drag unchanged.
		/// </summary>
		internal float brakeFactor = 1.0f;

		internal ServerUnit unit;
	
		/// <summary>
		/// Used only by GetTesterBody. All mass fields stay 0, so the body counts as immovable.
		/// </summary>
		private Body() {}
	
		/// <summary>
		/// Box, None and COUNT throw NotImplementedException. The shape must exist before
		/// UpdateProperties, because mass and moment come from it.
		/// </summary>
		internal Body(BodyPrototype bp, ServerUnit unit, Vec2 position, Angle rotation)
		{
			switch (bp.shape)
			{
				case Shape.ShapeType.Sphere:
					shape = new Sphere2D(position, rotation, bp.size);
					break;
				case Shape.ShapeType.Capsule:
					shape = new Capsule(position, rotation, bp.size);
					break;
				case Shape.ShapeType.HalfSpace:
					shape = new HalfSpace(position, rotation, Vector3.zero);
					break;
				default:
					throw new System.NotImplementedException();
			}

			this.position = position;
			this.rotation = rotation;
			velocity = Vec2.zero;
			impulseAngularVelocity = 0.0f;
			throttle = Vec2.zero;
			steering = 0.0f;
			steeringVelocity = 0.0f;

			this.unit = unit;
			if (unit != null)
			{
				// Player index 0 gets Class1, and any other index gets Class2.
				SetBodyClass(unit.state.player != 0 ? BodyClass.Class2 : BodyClass.Class1);
			}

			// bodyType is still RigidBody here, so the Ghost branch in UpdateProperties does not
			// run during construction.
			UpdateProperties(bp);
		}
	
		internal float angularVelocity
		{
			get { return impulseAngularVelocity + steeringVelocity;}
		}

		/// <summary>
		/// Only an exact Ghost copies restitution into restitutionOverride. A combined value such
		/// as Ghost|Trigger fails the equality test.
		/// </summary>
		internal void SetBodyType(BodyType bodyType, BodyType flags)
		{
			this.bodyType = bodyType;
			interactionFlags = flags;
			if (bodyType == BodyType.Ghost)
			{
				restitutionOverride = restitution;
			}
		}
	
		internal void SetBodyClass(BodyClass bodyClass)
		{
			this.bodyClass = bodyClass;
		}

		internal void SetIgnore(BodyClass ignoreFlags)
		{
			this.ignoreFlags = ignoreFlags;
		}
	
		/// <summary>
		/// Example: size x=2, z=4, dragHeight 1, dragScaler 0.0001 gives cxSect 0.0002 and czSect
		/// 0.0004. The sideways coefficient (x) is scaled by the long side's area, and the forward
		/// coefficient (z) by the frontal area.
		/// </summary>
		private void UpdateProperties(BodyPrototype bp)
		{
			mass = shape.GetMass(bp.density * bp.densityScaler);
			float moment = shape.GetMomentOfInertia(bp.density * bp.densityScaler);

			// A mass or moment of zero or less gives an inverse of 0, so the body does not respond
			// linearly or rotationally.
			inverseMass = (mass > 0.0f)? 1.0f/mass : 0.0f;
			inverseMoment = (moment > 0.0f)? 1.0f/moment : 0.0f;
			halfWidth = 0.5f * bp.size.x;
			halfLength = 0.5f * bp.size.z;
			restitution = bp.restitution;
			float cxSect = bp.size.x * bp.dragHeight * bp.dragScaler;
			float czSect = bp.size.z * bp.dragHeight * bp.dragScaler;
			dragCoefficient = bp.dragCoefficient;
			dragCoefficient.x *= czSect;
			dragCoefficient.z *= cxSect;

			radialDragCoefficient = bp.radialDragCoefficient * bp.dragHeight * bp.dragScaler;
			steeringDragCoefficient = bp.steeringDragCoefficient * bp.dragHeight * bp.dragScaler;
			if (bodyType == BodyType.Ghost)
			{
				restitutionOverride = restitution;
			}
		}
	
		/// <summary>
		/// Throttle is added in world space, without rotation. Velocity is then split into a
		/// sideways part (x, along the normal) and a forward part (z, along the heading). Each part
		/// gets quadratic drag of 498.5·v²·coefficient·inverseMass·deltaT.
		/// </summary>
		internal void HalfStepVelocity(float deltaT)
		{
			if (inverseMass == 0.0f)
			{
				return;
			}
			
			velocity += throttle * deltaT;
			Vec2 dir = rotation.ToDir();
			Vec2 normal = Vec2.Perpendicular(dir, -1f);
			Vec2 localVelocity = new Vec2(Vec2.Dot(velocity, normal), Vec2.Dot(velocity, dir));
			Vec2 sqrLocalVel = new Vec2(Utils.Sqr(localVelocity.x), Utils.Sqr(localVelocity.z));

			if (dragCoefficient.x > 0.0f || dragCoefficient.z > 0.0f)
			{
				Vec2 dragDeceleration = new Vec2(498.5f * sqrLocalVel.x * dragCoefficient.x * inverseMass * deltaT,
												      498.5f * sqrLocalVel.z * dragCoefficient.z * inverseMass * deltaT);
				dragDeceleration *= brakeFactor;
				// The clamp lets drag stop a component but never reverse it. Example: forward
				// speed 2, coefficient 0.001, inverseMass 1, deltaT 0.02 gives 0.03988, so the
				// forward speed drops to about 1.96.
				dragDeceleration.x = Mathf.Sign(localVelocity.x) * Mathf.Clamp(dragDeceleration.x, 0.0f, Mathf.Abs(localVelocity.x));
				dragDeceleration.z = Mathf.Sign(localVelocity.z) * Mathf.Clamp(dragDeceleration.z, 0.0f, Mathf.Abs(localVelocity.z));

				Vec2 dragAcceleration = dragDeceleration.x * normal + dragDeceleration.z * dir;
				velocity -= dragAcceleration;
			}

			// Impulse spin gets no acceleration, so it only decays. Steering spin is accelerated
			// by the steering input before its own drag.
			impulseAngularVelocity = CalculateAngularVelocity(impulseAngularVelocity, 0.0f, radialDragCoefficient, deltaT);
			steeringVelocity = CalculateAngularVelocity(steeringVelocity, steering, steeringDragCoefficient, deltaT);
		}

		/// <summary>
		/// The method adds acceleration·deltaT, then subtracts quadratic drag scaled by halfLength
		/// to the fourth power. Example: halfLength 2 gives sqrGirth 4, squared to 16. The drag
		/// times inverseMoment·deltaT is clamped to the current magnitude, so it cannot flip the
		/// spin direction.
		/// </summary>
		private float CalculateAngularVelocity(float current, float acceleration, float radialDragCoeff, float deltaT)
		{
			float acceleratedVelocity = current + acceleration * deltaT;

			if (radialDragCoeff > 0.0f)
			{
				float sqrGirth = Utils.Sqr(halfLength);
				sqrGirth *= sqrGirth;

				float sqrAngularVelocity = Utils.Sqr(acceleratedVelocity);
				float angularDeceleration = 498.5f * 0.5f * sqrAngularVelocity * radialDragCoeff * sqrGirth;

				float scaledAngularDeceleration = Mathf.Clamp(angularDeceleration * inverseMoment * deltaT, 0.0f, Mathf.Abs(acceleratedVelocity));

				acceleratedVelocity -= Mathf.Sign(acceleratedVelocity) * scaledAngularDeceleration;
			}

			return acceleratedVelocity;
		}
	
		/// <summary>
		/// The body moves with the velocity from the previous step before new forces apply. Angular
		/// velocity is in radians per second and is converted to degrees for Angle. Immovable
		/// bodies skip this, and their shape is never re-synced.
		/// </summary>
		internal void StepPosition(float deltaT)
		{
			if (inverseMass == 0.0f)
			{
				return;
			}

			position += velocity * deltaT;
			rotation += Angle.FromDegrees(angularVelocity * deltaT * Mathf.Rad2Deg);
			
			shape.Update(position, rotation);

			HalfStepVelocity(deltaT);
		}
	
		/// <summary>
		/// The inputs persist and are read on every HalfStepVelocity until the next call.
		/// </summary>
		internal void Control(Vec2 throttle, float steering, float brake = 1.0f)
		{
			this.throttle = throttle;
			this.steering = steering;
			brakeFactor = brake;
		}
	
		/// <summary>
		/// contactVector is measured from the body's center. For two ghosts, the impulse is scaled
		/// by penetration/halfWidth clamped to [0,1]. Example: penetration 0.5 and halfWidth 1
		/// halve it. Ghosts do not report collisions to their unit.
		/// </summary>
		internal void ApplyImpulse(Body collider, Vec2 impulse, Vec2 contactVector, float penetration)
		{
			if (inverseMass == 0.0f)
			{
				return;
			}

			if (bodyType == BodyType.Ghost && collider.bodyType == BodyType.Ghost)
			{
				float fraction = Mathf.Clamp(penetration / halfWidth, 0.0f, 1.0f);
				impulse *= fraction;
			}

			Vec2 contact = contactVector + position;
			velocity += inverseMass * impulse;
			// The 2D cross product gives a scalar torque, which changes only the impulse spin.
			impulseAngularVelocity += inverseMoment * Vec2.Cross(contactVector, impulse);
			if (unit != null && bodyType != BodyType.Ghost)
			{
				unit.AddCollision(collider.unit, contact, impulse);
			}
		}

		/// <summary>
		/// Both spins and the linear velocity are cleared, but throttle, steering and brake inputs
		/// are kept.
		/// </summary>
		internal void Reset(Vec2 position, Angle rotation)
		{
			this.position = position;
			velocity = Vec2.zero;
			this.rotation = rotation;
			impulseAngularVelocity = 0.0f;
			steeringVelocity = 0.0f;
			shape.Update(position, rotation);
		}

		/// <summary>
		/// Returns a zero-size sphere at the origin whose mass fields stay 0, so it never moves.
		/// </summary>
		internal static Body GetTesterBody()
		{
			Body temperBody = new Body();
			temperBody.shape = new Sphere2D(Vec2.zero, Angle.Zero, Vector3.zero);
			return temperBody;
		}
	};

	/// <summary>
	/// Holds one overlap between a and b. In the sphere routines, normal points from b toward a.
	/// </summary>
	internal class ContactManifold
	{
		/// <summary>
		/// Shared empty manifold with null bodies, so hasContact is false.
		/// </summary>
		internal static ContactManifold noContact = new ContactManifold();

		private Body a;
		private Body b;
		private Vec2 normal;
		private float penetration;
		internal float Penetration { get { return penetration;}}
		private Vec2[] contacts;
		private float restitution;
		internal bool hasContact {get { return (a != null && b != null);}}

		internal ContactManifold(Body a, Body b, Vec2[] contacts, Vec2 normal, float penetration)
		{
			this.a = a;
			this.b = b;
			this.normal = normal;
			this.penetration = penetration;
			this.contacts = contacts;
			// Uses the lower of the two restitutions, raised to either override. Example: 0.2 and
			// 0.8 with no overrides give 0.2. A ghost with override 0.5 raises it to 0.5.
			restitution = Mathf.Max(Mathf.Min(a.restitution, b.restitution), a.restitutionOverride, b.restitutionOverride);
		}
	
		private ContactManifold() {}
	
		/// <summary>
		/// If either body is a Trigger, no impulse is applied. The trigger's unit is told of the
		/// overlap only if its interactionFlags include the other body's type.
		/// </summary>
		internal void Resolve()
		{
			if (a.bodyType == Body.BodyType.Trigger)
			{
				if (a.unit != null && Utils.HasFlag<Body.BodyType>(a.interactionFlags, b.bodyType))
				{
					a.unit.AddCollision(b.unit, Vec2.zero, Vec2.zero);
				}
				return;
			}
			else if (b.bodyType == Body.BodyType.Trigger)
			{
				if (b.unit != null && Utils.HasFlag<Body.BodyType>(b.interactionFlags, a.bodyType))
				{
					b.unit.AddCollision(a.unit, Vec2.zero, Vec2.zero);
				}
				return;
			}

			foreach (Vec2 contact in contacts)
			{
				Vec2 ar = contact - a.position;
				Vec2 br = contact - b.position;
				Vec2 relativeVelocity = b.velocity + Vec2.Cross(b.angularVelocity, br) - a.velocity - Vec2.Cross(a.angularVelocity, ar);
				float contactalVelocity = Vec2.Dot(relativeVelocity, normal);
				
				// With normal pointing from b to a, a negative value means the bodies are already
				// separating.
				if (contactalVelocity < 0.0f)
				{
					continue;
				}
			
				float aInvM = a.inverseMass;
				float bInvM = b.inverseMass;
				float aInvI = a.inverseMoment;
				float bInvI = b.inverseMoment;
				bool affectA = true;
				bool affectB = true;

				// If a does not interact with b's type, or ignores b's class, a is treated as
				// infinitely heavy. b then takes the whole response, as from a fixed wall.
				if (!Utils.HasFlag<Body.BodyType>(a.interactionFlags, b.bodyType) || Utils.HasFlag<Body.BodyClass>(a.ignoreFlags, b.bodyClass))
				{ 
					aInvM = 0.0f; aInvI = 0.0f;
					affectA = false;
				}
				if (!Utils.HasFlag<Body.BodyType>(b.interactionFlags, a.bodyType) || Utils.HasFlag<Body.BodyClass>(b.ignoreFlags, a.bodyClass))
				{ 
					bInvM = 0.0f; bInvI = 0.0f;
					affectB = false;
				}

				float arNormal = Vec2.Cross(ar, normal);
				float brNormal = Vec2.Cross(br, normal);
				
				float denominator = 	aInvM + bInvM +
									Utils.Sqr(arNormal) * aInvI +
									Utils.Sqr(brNormal) * bInvI;
							
				float impulse = -(1.0f + restitution) * contactalVelocity;
				impulse /= denominator;
				// Dividing by the contact count spreads one collision's impulse over all of its
				// contact points.
				impulse /= contacts.Length;

				Vec2 impulseVec = normal * impulse;
				if (affectA)
				{
					a.ApplyImpulse(b, -impulseVec, ar, penetration);
				}
				if (affectB)
				{
					b.ApplyImpulse(a, impulseVec, br, penetration);
				}
			}
		}
	
		/// <summary>
		/// This only applies when neither body is a Ghost or Trigger. Penetration under k_slop is
		/// left alone, and 40% of the rest is corrected, split by inverse mass. Example:
		/// penetration 0.25 with inverse masses 1 and 1 moves each body 0.04.
		/// </summary>
		internal void PositionalCorrection()
		{
			const float k_slop = 0.05f;
			const float percent = 0.4f;
			if (Utils.HasAnyFlag<Body.BodyType>(a.bodyType, Body.BodyType.Ghost|Body.BodyType.Trigger) ||
			    Utils.HasAnyFlag<Body.BodyType>(b.bodyType, Body.BodyType.Ghost|Body.BodyType.Trigger))
			{
				return;
			}

			Vec2 correction = Mathf.Max(penetration - k_slop, 0.0f) / (a.inverseMass + b.inverseMass) * normal * percent;
			a.position += correction * a.inverseMass;
			b.position -= correction * b.inverseMass;
		}
	}

	/// <summary>
	/// collisionMethods is indexed by the two shapes' ShapeType values, from None through
	/// HalfSpace. Pairs without a routine, including every Box pair and sphere versus half-space,
	/// return noContact.
	/// </summary>
	public abstract class Shape
	{
		public enum ShapeType
		{
			None,
			Sphere,
			Box,
			Capsule,
			HalfSpace,
			COUNT
		}
		protected ShapeType shapeType;

		internal delegate ContactManifold CollisionMethod(Body a, Body b);
		internal delegate float MassRequestMethod(BodyPrototype bp);
		private static CollisionMethod[,] collisionMethods= {
			{DefaultCollision, DefaultCollision, DefaultCollision, DefaultCollision, DefaultCollision},
			{DefaultCollision, Sphere2D.CalculateSphereVSphereCollision, DefaultCollision, Sphere2D.CalculateSphereVCapsuleCollision, DefaultCollision},
			{DefaultCollision, DefaultCollision, DefaultCollision, DefaultCollision, DefaultCollision},
			{DefaultCollision, Sphere2D.CalculateCapsuleVSphereCollision, DefaultCollision, Capsule.CalculateCapsuleVCapsuleCollision, HalfSpace.CalculateCapsuleVHalfspaceCollision},
			{DefaultCollision, DefaultCollision, DefaultCollision, HalfSpace.CalculateHalfspaceVCapsuleCollision, DefaultCollision},
		};

		/// <summary>
		/// Computes mass from a prototype without building a shape. The sphere routine uses the raw
		/// density, while Body's constructor multiplies it by densityScaler.
		/// </summary>
		private static MassRequestMethod[] massRequestMethods = 
		{
			DefaultGetMass, Sphere2D.GetSphereMass, DefaultGetMass, Capsule.GetCapsuleMass, DefaultGetMass,
		};

		internal static ContactManifold DefaultCollision(Body a, Body b)
		{
			return ContactManifold.noContact;
		}

		internal static ContactManifold CalculateCollision(Body a, Body b)
		{
			return collisionMethods[(int)a.shape.shapeType, (int)b.shape.shapeType](a,b);
		}

		public static float GetMass(BodyPrototype bp)
		{
			return massRequestMethods[(int)bp.shape](bp);
		}

		public static float DefaultGetMass(BodyPrototype bp)
		{
			return 0.0f;
		}
		
		/// <summary>
		/// The overload with size resets the dimensions. The one without size only moves the shape
		/// and keeps its size.
		/// </summary>
		public abstract void Update(Vec2 center, Angle angle, Vector3 size);
		public abstract void Update(Vec2 center, Angle angle);
		
		public abstract float GetMass(float density);
		public abstract float GetMomentOfInertia(float density);
	};

	/// <summary>
	/// A circle with radius size.x/2 whose angle is ignored. Mass uses the 3D sphere volume, and
	/// the moment is 2/5·m·r². Example: radius 1 and density 0.1 give mass ≈0.419 and moment
	/// ≈0.168.
	/// </summary>
	public class Sphere2D : Shape
	{
		private Vec2 center;
		private float radius;
		
		const float sphereVolumeFactor = 4.0f/3.0f;
		const float sphereMomentFactor = 2.0f/5.0f;

		private Sphere2D() {}

		public Sphere2D(Vec2 center, Angle angle, Vector3 size)
		{
			shapeType = ShapeType.Sphere;
			Update(center, angle, size);
		}

		public override void Update(Vec2 center, Angle angle, Vector3 size)
		{
			SetProperties(center, angle, size.x * 0.5f);
		}
	
		public override void Update(Vec2 center, Angle angle)
		{
			SetProperties(center, angle, radius);
		}

		private void SetProperties(Vec2 center, Angle angle, float radius)
		{
			this.center = center;
			this.radius = radius;
		}
	
		public bool Contains(Vec2 point)
		{
			return (point - center).sqrMagnitude <= radius * radius;
		}
	
		/// <summary>
		/// Measures from this center to the closest point on the capsule's segment. The contact
		/// point lies on that line, other.radius/(sum of radii) of the way from the segment toward
		/// this center. Penetration is floored at 0, and touching counts as a hit.
		/// </summary>
		public bool Intersects(Capsule other, out Vec2 intersection, out Vec2 direction, out float penetration)
		{
			penetration = (radius + other.radius);
			Vec2 closest = other.segment.ClosestPointOnSegment(center);
			float distance = Vec2.Distance(closest, center);
			
			direction = center - closest;
			intersection = closest + direction * other.radius/(radius + other.radius);
			direction.Normalize();
			penetration = Mathf.Max(penetration - distance, 0.0f);
			return (distance <= radius + other.radius);
		}
	
		/// <summary>
		/// Example: two radius-1 circles with centers 1.5 apart give penetration 0.5 and a contact
		/// point at the midpoint. direction points from other toward this.
		/// </summary>
		public bool Intersects(Sphere2D other, out Vec2 intersection, out Vec2 direction, out float penetration)
		{
			penetration = (radius + other.radius);
			float distance = Vec2.Distance(center, other.center);
			direction = center - other.center;
			intersection = other.center + direction * other.radius/(radius + other.radius);
			direction.Normalize();
			penetration = Mathf.Max(penetration - distance, 0.0f);
			return (distance <= radius + other.radius);
		}
	
		internal static ContactManifold CalculateSphereVSphereCollision(Body a, Body b)
		{
			Sphere2D sA = (Sphere2D)a.shape;
			Sphere2D sB = (Sphere2D)b.shape;

			Vec2 intersection = Vec2.zero;
			Vec2 direction = Vec2.zero;
			float penetration = 0.0f;
			if (sA.Intersects(sB, out intersection, out direction, out penetration))
			{
				return new ContactManifold(a, b, new Vec2[] {intersection}, direction, penetration);
			}
			return ContactManifold.noContact;				
		}

		internal static ContactManifold CalculateSphereVCapsuleCollision(Body a, Body b)
		{
			Sphere2D sphere = (Sphere2D)a.shape;
			Capsule capsule = (Capsule)b.shape;

			Vec2 intersection = Vec2.zero;
			Vec2 direction = Vec2.zero;
			float penetration = 0.0f;
			if (sphere.Intersects(capsule, out intersection, out direction, out penetration))
			{
				return new ContactManifold(a, b, new Vec2[] {intersection}, direction, penetration);
			}
			return ContactManifold.noContact;
		}

		/// <summary>
		/// Swaps the arguments, so the returned manifold's first body is the sphere and its normal
		/// points from the capsule toward the sphere.
		/// </summary>
		internal static ContactManifold CalculateCapsuleVSphereCollision(Body a, Body b)
		{
			return CalculateSphereVCapsuleCollision(b,a);
		}
	
		public override float GetMass(float density)
		{
			return sphereVolumeFactor * radius * radius * radius * Mathf.PI * density;
		}

		public static float GetSphereMass(BodyPrototype bp)
		{
			float r = bp.size.x * 0.5f;
			return sphereVolumeFactor * r * r * r * Mathf.PI * (bp.density * 1.0f);
		}
	
		public override float GetMomentOfInertia(float density)
		{
			float rSqr = radius * radius;
			float m = GetMass(density);
			return sphereMomentFactor * m * rSqr;
		}
	};
}
