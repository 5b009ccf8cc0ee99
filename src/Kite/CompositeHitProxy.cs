/*
 * Answers line and sphere queries for a group of hit proxies by asking each member and keeping the
 * best answer: the line hit nearest to start, or the smallest sphere value.
 */
using System;
using UnityEngine;

namespace Kite {
public class CompositeHitProxy : HitProxy {
    private CompositeHitProxy()
    {
    }

    public CompositeHitProxy(HitProxy h1, HitProxy h2)
    {
        proxies = new HitProxy[]
        {
            h1,
            h2
        };
    }

    public override Vector3? IntersectLine(Vector3 start, Vector3 end)
    {
        Vector3? r = null;
        float minDist = float.MaxValue;
        foreach (HitProxy hitProxy in proxies) {
            Vector3? hit = hitProxy.IntersectLine(start, end);
            if (hit.HasValue) {
                // Squared distances order hits the same way as true distances, so no square root
                // is needed.
                float dist = (hit.Value - start).sqrMagnitude;
                if (dist < minDist) {
                    r = hit;
                    minDist = dist;
                }
            }
        }
        return r;
    }

    public override float? IntersectSphere(Vector3 center, float radius)
    {
        float? r = null;
        foreach (HitProxy hitProxy in proxies) {
            float? t = hitProxy.IntersectSphere(center, radius);
            if (t.HasValue) {
                // A member that returns null is ignored, so the result is null only when every
                // member misses.
                r = r.HasValue ? Mathf.Min(r.Value, t.Value) : t;
            }
        }
        return r;
    }

    public override HitProxy Combine(HitProxy other)
    {
        HitProxy[] oldProxies = proxies;
        int length = oldProxies.Length;
        // The array grows by one per call and this same object is returned, so a chain like a + b
        // + c builds one flat composite.
        proxies = new HitProxy[length + 1];
        Array.Copy(oldProxies, proxies, length);
        proxies[length] = other;
        return this;
    }

    private HitProxy[] proxies;
}

} // namespace Kite
