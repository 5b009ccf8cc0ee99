using UnityEngine;

namespace Kite.Physics2D
{
    /// <summary>
    /// Capsule is just a segment with a radius.
    /// We only need radius and the segment as the parameters.because of
    /// we don't need rotation center.
    /// </summary>
    public class Capsule : Shape
    {
        public Segment segment;
        public float    radius;
        public float    height;

        #region Setup

        private Capsule() { }

        /// <summary>
        /// size.x is the diameter, size.y the height used only for mass, and size.z the full
        /// tip-to-tip length including both round ends.
        /// </summary>
        public Capsule(Vec2 center, Angle angle, Vector3 size)
        {
            shapeType = ShapeType.Capsule;
            segment   = new Segment(Vec2.zero, Vec2.zero);
            Update(center, angle, size);
        }

        #endregion Setup

        #region Properties

        public Vec2 p1
        {
            get { return segment.P1; }
            set { segment.P1 = value; }
        }

        public Vec2 p2
        {
            get { return segment.P2; }
            set { segment.P2 = value; }
        }

        public float length
        {
            get { return segment.SegmentLength + radius * 2; }
        }

       
        #endregion Properties

        #region Meat and  Potatoes

        public override void Update(Vec2 center, Angle angle, Vector3 size)
        {
            height = size.y;
            // A size of (2, 1, 6) gives radius 1 and a segment from center-2 to center+2 along the
            // angle, so the caps reach 3 from the center.
            SetProperties(center, angle, size.z, size.x * 0.5f);
        }

        public override void Update(Vec2 center, Angle angle)
        {
            // Re-derives the segment from the current tip-to-tip length, so moving or rotating
            // keeps the capsule's size; calling this before the sized overload works from a zero
            // radius.
            SetProperties(center, angle, length, radius);
        }

        private void SetProperties(Vec2 center, Angle angle, float length, float radius)
        {
            var angDir = angle.ToDir();
            var len    = length * 0.5f;

            // The segment ends sit one radius inside each tip; when length is below the diameter,
            // len - radius goes negative and p1 and p2 swap sides.
            var segDiff = angDir * (len - radius);
            p1 = center - segDiff;
            p2 = center + segDiff;

            this.radius = radius;
        }

        public bool Contains(Vec2 point)
        {
            return Vec2.Distance(segment.ClosestPointOnSegment(point), point) <= radius;
        }

        public bool Intersects(Capsule other, out Vec2 intersection, out Vec2 direction, out float penetration)
        {
            // Before the segments are tested, penetration holds the sum of the radii, and that sum
            // comes back unchanged when the segments cross.
            penetration = radius + other.radius;

            // very unlikely to happen, but if segments are really crossing each other
            if (segment.SegmentIntersection(other.segment, out intersection))
            {
                // Crossing segments give no separating distance, so the other segment's own axis
                // stands in as the contact direction.
                var dir = other.segment.Direction;
                direction = (dir).normalized;
                return true;
            }

            Vec2 closestPoint;
            float curDist = 0;
            // Tracks which capsule's endpoint won; only the last two checks, which use this
            // capsule's endpoints, set it.
            bool isFirstCap = false;

            // find closest from this,
            closestPoint = segment.ClosestPointOnSegment(other.segment.P1);
            curDist = Vec2.Distance(closestPoint, other.segment.P1);

            float minDist = curDist;
            Vec2 otherClosest = other.segment.P1;
            Vec2 deltaVect = closestPoint - other.segment.P1;
            // find closest from other
            isFirstCap = false;
            closestPoint = segment.ClosestPointOnSegment(other.segment.P2);
            curDist = Vec2.Distance(closestPoint, other.segment.P2);

            if (curDist < minDist)
            {
                minDist = curDist;
                otherClosest = other.segment.P2;
                deltaVect = closestPoint - other.segment.P2;
                isFirstCap = false;
            }

            closestPoint = other.segment.ClosestPointOnSegment(segment.P1);
            curDist = Vec2.Distance(closestPoint, segment.P1);

            if (curDist < minDist)
            {
                minDist = curDist;
                otherClosest = segment.P1;
                deltaVect = closestPoint - segment.P1;
                isFirstCap = true;
            }

            closestPoint = other.segment.ClosestPointOnSegment(segment.P2);
            curDist = Vec2.Distance(closestPoint, segment.P2);

            if (curDist < minDist)
            {
                minDist = curDist;
                otherClosest = segment.P2;
                deltaVect = closestPoint - segment.P2;
                isFirstCap = true;
            }

            // deltaVect points from the winning endpoint toward the closest point on the other
            // segment, so the split by radii needs to know which capsule owns each end.
            Capsule deltaCap = isFirstCap ? other : this;
            Capsule otherCap = isFirstCap ? this : other;
            // The contact point lies on the line between the two closest points, split in
            // proportion to the radii; with radii 1 and 3 and a distance of 4 it sits 1 from the
            // radius-1 segment.
            intersection = otherClosest + deltaVect * otherCap.radius / (deltaCap.radius + otherCap.radius);
            direction = deltaVect.normalized;
            // we have the order reversed so we need to reverse the direction
            if (isFirstCap)
            {
                // Flipping keeps direction pointing from the other capsule's side toward this one,
                // the same way round whichever endpoint won.
                direction = direction * -1;
            }
            // Clamped to zero so that a pair that is apart reports no penetration, even though a
            // negative gap was computed.
            penetration = Mathf.Max(penetration - minDist, 0);

            return minDist <= radius + other.radius;
        }

        #endregion Meat and  Potatoes

        #region Static and Collisions

        internal static ContactManifold CalculateCapsuleVCapsuleCollision(Body a, Body b)
        {
            var lhs = (Capsule) a.shape;
            var rhs = (Capsule) b.shape;
            var intersection = Vec2.zero;
            var direction = Vec2.zero;
            var penetration = 0f;

            if (lhs.Intersects(rhs, out intersection, out direction, out penetration))
            {
                return new ContactManifold(a, b, new Vec2[] { intersection },
                                           direction, penetration);
            }

            return ContactManifold.noContact;
        }
        #endregion Static and Collisions

        #region Mass and Inertia

        public override float GetMass(float density)
        {
            // Circle area of both end caps plus the rectangle between them, extruded by height;
            // for radius 1, segment 4 and height 1 that is about 3.14 + 8 = 11.14 times density.
            return (radius * radius * Mathf.PI + segment.SegmentLength * 2 * radius) * height * density;
        }

        public static float GetCapsuleMass(BodyPrototype bp)
        {
            var height = bp.size.y;
            var radius = bp.size.x * 0.5f;

            // size.z is the tip-to-tip length, so the segment part is that length minus the
            // diameter, matching GetMass once the shape is built.
            var length = bp.size.z - 2 * radius;

            return (radius * radius * Mathf.PI + length * 2 * radius) * height * bp.density;
        }

        public override float GetMomentOfInertia(float density)
        {
            /*
			 * Following http://www.wolframalpha.com/input/?i=moment+of+inertia+cylinder+%2B+2+*+moment+of+inertia+of+half+sphere
			 * and
			 * http://www.csus.edu/indiv/l/lius/Rigid_Body_Applet/half_sphere.htm
			 * since we assume the capsule as 1 cylinder with 2 half spehere placed on each end
			 * we need the moment of innertia for both cylinder and half spheres
			 */
            var radius2 = radius * radius;
            var capDiam = 2 * radius;
            var capDiam2 = capDiam * capDiam;
            var length = segment.SegmentLength;
            var length2 = length * length;

            var cylinderVol = capDiam * length * height;
            // Mass of the straight box part only; the end caps are added below as separate terms.
            var mass = density * cylinderVol;
            //inertia of capsule from moment of inertia of 2 half spheres on each end and the cylinder for the straight part (from wolfram alpha)
            var capsuleInertia = mass * (capDiam2 + length2) / 12;

            var halfSphereVol = radius2 * Mathf.PI * height; //we don't do a half, we fo the vol per cilinder, a complete halfspLiten it in 2
            var halfSphereMass = density * halfSphereVol;
            var halfSphereInertia = halfSphereMass * 0.5f * radius2;
            var halfSphereInertiaLeft = 0.5f * halfSphereMass; //since the half sphere will use the diameter as offset it make the side of the half sphere at the center of the box
            var halfCylinderArea = 0.5f * halfSphereInertia;

            // from http://www.csus.edu/indiv/l/lius/Rigid_Body_Applet/half_sphere.htm
            // we compute the innerMomentForHalfSphere, and since
            // we are on the middle of the cube we need to call Dot() on the
            // position, so we call it directly to save some cpu

            var cm = 4 * radius / (3 * Mathf.PI);

            // inertia of half-spheres rotating around their local centres
            var localInertiasSum = halfCylinderArea - halfSphereInertiaLeft * cm * cm;

            // sum of distances of half-spheres squared multiplied by their masses
            var offset = cm + length * 0.5f;
            var distSum = localInertiasSum + halfSphereInertiaLeft * offset * offset;

            // The total is the box term plus two end-cap terms, each shifted out by half the
            // segment plus the cap's centroid offset.
            var inertia = capsuleInertia + 2 * distSum;
            return inertia;
        }

        #endregion Mass and Inertia
    }
}
