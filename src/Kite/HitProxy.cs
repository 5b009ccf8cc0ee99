/*
 * Base for hit volumes queried by line and by sphere. The + operator returns the other side when
 * one side is null, and otherwise calls Combine, which by default wraps both in a
 * CompositeHitProxy.
 */
using UnityEngine;

namespace Kite {
public abstract class HitProxy {
    public abstract Vector3? IntersectLine(Vector3 start, Vector3 end);

    public abstract float? IntersectSphere(Vector3 center, float radius);

    protected HitProxy()
    {
    }

    public virtual HitProxy Combine(HitProxy other)
    {
        return new CompositeHitProxy(this, other);
    }

    public static HitProxy operator + (HitProxy h1, HitProxy h2)
    {
        if (h1 == null) {
            return h2;
        }
        if (h2 == null) {
            return h1;
        }
        return h1.Combine(h2);
    }
}

}
