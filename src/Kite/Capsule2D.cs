/*
 * Models a 2D capsule as a segment swept by a radius, and tests points and other capsules against
 * it. Height is the segment length plus both end caps, and SetProperties builds the segment from a
 * center, heading in degrees, height and radius so that the two agree. Intersects first tries a
 * direct crossing of the two segments, and otherwise takes the smallest endpoint-to-segment gap as
 * the contact.
 */
namespace Kite
{
    public class Capsule2D
    {
        public Segment segment;
        public float radius;

        private Capsule2D()
        {
        }

        public Capsule2D(Vec2 p1, Vec2 p2, float radius)
        {
            this.segment = new Segment(p1, p2);
            this.radius = radius;
        }

        public Capsule2D(Vec2 center, float angle, float height, float radius)
        {
            this.segment = new Segment(Vec2.zero, Vec2.zero);
            this.SetProperties(center, angle, height, radius);
        }

        public Vec2 p1
        {
            get
            {
                return segment.P1;
            }
            set
            {
                segment.P1 = value;
            }
        }

        public Vec2 p2
        {
            get
            {
                return segment.P2;
            }
            set
            {
                segment.P2 = value;
            }
        }

        /// <summary>
        /// Example: endpoints 6 apart with radius 2 give a height of 10.
        /// </summary>
        public float height
        {
            get
            {
                return segment.SegmentLength + radius * 2.0f;
            }
        }

        /// <summary>
        /// Each endpoint sits halfHeight - radius from center along the heading. With height 10 and
        /// radius 2 they lie 3 units either side, so height reads back as 10.
        /// </summary>
        public void SetProperties(Vec2 center, float angle, float height, float radius)
        {
            Vec2 dir = Angle.FromDegrees(angle).ToDir();
            float halfHeight = height * 0.5f;
            Vec2 extent = dir * (halfHeight - radius);
            p1 = center - extent;
            p2 = center + extent;
            this.radius = radius;
        }

        /// <summary>
        /// True when the point lies no farther than radius from the segment, end caps included.
        /// </summary>
        public bool Contains(Vec2 point)
        {
            return segment.PointSegmentDistance(point) <= this.radius;
        }

        public bool Intersects(Capsule2D other, out Vec2 intersection, out Vec2 direction)
        {
            // When the segments cross, this returns the crossing point and the other segment's
            // unit direction, and the radii are ignored.
            if (segment.SegmentIntersection(other.segment, out intersection))
            {
                direction = other.segment.Direction.normalized;
                return true;
            }
            else
            {
                Vec2 closeP, vDiff;
                float dist;

                // Find the closest panel of this segment to the panel/point provided,
                // and return the deepest penetration out of each.
                closeP = segment.ClosestPointOnSegment(other.segment.P1);
                dist = Vec2.Distance(closeP, other.segment.P1);

                // The smallest of the four endpoint-to-segment gaps wins, and inverted records
                // that the winning endpoint belongs to this capsule rather than to other.
                float deepest = dist;
                Vec2 localPanel = other.segment.P1;
                Vec2 penetrationVector = closeP - other.segment.P1;
                bool inverted = false;

                closeP = segment.ClosestPointOnSegment(other.segment.P2);
                dist = Vec2.Distance(closeP, other.segment.P2);

                if (dist < deepest)
                {
                    deepest = dist;
                    localPanel = other.segment.P2;
                    penetrationVector = closeP - other.segment.P2;
                    inverted = false;
                }

                // Check same panel, but for this P1
                closeP = other.segment.ClosestPointOnSegment(this.segment.P1);
                dist = Vec2.Distance(closeP, this.segment.P1);

                if (dist < deepest)
                {
                    deepest = dist;
                    localPanel = this.segment.P1;
                    penetrationVector = closeP - this.segment.P1;
                    inverted = true;
                }

                closeP = other.segment.ClosestPointOnSegment(this.segment.P2);
                dist = Vec2.Distance(closeP, this.segment.P2);

                if (dist < deepest)
                {
                    deepest = dist;
                    localPanel = this.segment.P2;
                    penetrationVector = closeP - this.segment.P2;
                    inverted = true;
                }

                Capsule2D myCapsule = (inverted ? other : this);
                Capsule2D otherCapsule = (inverted ? this : other);

                // The contact sits between the endpoint and its closest point, split by the radii.
                // When not inverted, a gap of 5 with this radius 1 and other radius 4 puts it 4
                // units from other's endpoint.
                intersection = localPanel + (penetrationVector * otherCapsule.radius / (myCapsule.radius + otherCapsule.radius));
                direction = penetrationVector.normalized;
                // Flipping keeps direction pointing from other toward this in both cases.
                if (inverted)
                {
                    direction = direction * -1;
                }

                // The out values are filled even when this returns false.
                return (deepest <= this.radius + other.radius);
            }
        }
    }
}
