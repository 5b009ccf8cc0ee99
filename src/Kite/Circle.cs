using UnityEngine;

namespace Kite
{
    /// <summary>
    /// A circle given by center c and radius r.
    /// </summary>
    internal struct Circle
    {
        internal Vec2 c;
        internal float r;

        internal Circle(Vec2 c, float r)
        {
            this.c = c;
            this.r = r;
        }
    }
}
