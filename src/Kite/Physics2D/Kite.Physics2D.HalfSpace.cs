using UnityEngine;

namespace Kite.Physics2D
{
    /// <summary>
    /// half space is a convex set that is described by a plane(line to map to 2D?).
    /// fixed, infinity, static mass, mass=0;
    /// </summary>
    public class HalfSpace : Shape
    {
        /// <summary>
        /// boundary, the center of position on the shape.
        /// direction, 0 for left, +-180 for right. 90 for down, -90 for up
        /// </summary>
        private Vec2 boundary;

        /// <summary>
        /// Kept as an angle rather than a normal; the collision test reads its absolute value in
        /// degrees to choose an axis.
        /// </summary>
        private Angle direction;

        #region Setup
        private HalfSpace()
        {
        }

        public HalfSpace(Vec2 center, Angle angle, Vector3 size)
        {
            shapeType = ShapeType.HalfSpace;
            Update(center, angle, size);
        }


        #endregion Setup

        #region Meat and  Potatoes

        public override void Update(Vec2 center, Angle angle, Vector3 size)
        {
            Update(center, angle);
        }

        public override void Update(Vec2 center, Angle angle)
        {
            boundary = center;
            direction = angle;
        }

        #endregion Meat and  Potatoes

        #region Mass and Intertia

        public override float GetMass(float density)
        {
            // Zero mass stands for an immovable body; World skips pairs in which both bodies have
            // zero inverse mass.
            return 0;
        }

        public override float GetMomentOfInertia(float density)
        {
            return 0;
        }

        #endregion Mass and Intertia

        internal static ContactManifold CalculateHalfspaceVCapsuleCollision(Body a, Body b)
        {
            // Swaps the arguments so one routine covers both orders, with the capsule always
            // first.
            return CalculateCapsuleVHalfspaceCollision(b,a);
        }

        internal static ContactManifold CalculateCapsuleVHalfspaceCollision(Body a, Body b)
        {
            var ca = (Capsule)a.shape;
            var hs = (HalfSpace)b.shape;
            var hsDir = Angle.Abs(hs.direction);
            var angle = hsDir.degrees;

            // the hs is X oriented, so X is constant, so the distance is (=) to Y - constant
            // or we can call distance on the halfspace orientation, same as orientation normal。
            if (angle < 45 || angle > 135)
            {
                float xDwn;
                if (angle > 135)
                {
                    // we substract the "y" height, this give us the right sign based on the normal
                    xDwn = hs.boundary.z - ca.p1.z;
                }
                else
                {
                    xDwn = ca.p1.z - hs.boundary.z; //we are down
                }

                float xUp;
                if (angle > 135)
                {
                    xUp = hs.boundary.z - ca.p2.z;
                }
                else
                {
                    xUp = ca.p2.z - hs.boundary.z;
                }
                // Only the endpoint with the smaller signed distance (the deeper one) is tested; a
                // capsule that crosses the boundary reports just that one end.
                if (xDwn < xUp)
                {
                    return GenerateCapsuleContact(a, b, ca, hs, ca.p1, hs.direction.ToDir(), xDwn);
                }

                return GenerateCapsuleContact(a, b, ca, hs, ca.p2, hs.direction.ToDir(), xUp);
            }

            // the hs is Y oriented, so Y is constant, so the distance is (=) to X - constant
            var yLeft = hs.direction.degrees < 0 ? (hs.boundary.x - ca.p1.x) : (ca.p1.x - hs.boundary.x);
            var yRight = hs.direction.degrees < 0 ? (hs.boundary.x - ca.p2.x) : (ca.p2.x - hs.boundary.x);

            if (yLeft < yRight)
            {
                return GenerateCapsuleContact(a, b, ca, hs, ca.p1, hs.direction.ToDir(), yLeft);
            }
            return GenerateCapsuleContact(a, b, ca, hs, ca.p2, hs.direction.ToDir(), yRight);
        }

        private static ContactManifold GenerateCapsuleContact(Body a, Body b, Capsule ca, HalfSpace hs, Vec2 closePoint, Vec2 reflection, float distance)
        {
            // distance is signed along the normal, so any end within one radius of the line,
            // including one far behind it, counts as touching.
            if (distance <= ca.radius)
            {
                // The point is set halfway into the overlap along the normal: at distance 0.5 with
                // radius 1 it lies 0.25 along the normal from the end.
                var colPoint = closePoint + reflection * (distance + (distance - ca.radius) * 0.5f);
                // The penetration passed here is distance minus radius, which is zero or negative.
                return new ContactManifold(a, b, new Vec2[] { colPoint }, reflection, distance - ca.radius);
            }
            return ContactManifold.noContact;
        }

    }
}
