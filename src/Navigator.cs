/*
 * Plans a route from a start point to a goal, charging extra cost for cutting into the avoid
 * circles of enemy huge units that lie along the straight line between the two points. The search
 * is A* and runs over several calls. FindNavigationPath collects those units as buoys, sorted by
 * how far along the line each one sits. It then seeds the open list with the start point and runs
 * the first step. UpdateNavigation must be called again until it returns true. Each step expands
 * one node into passing points on either side of every later buoy, plus the goal, so a route only
 * moves forward in buoy order.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

public class Navigator
{
    /// <summary>
    /// Multiplies the straight-line distance to the goal that is used as h; at 1, h equals that
    /// distance.
    /// </summary>
    const float HeuristicScale = 1f;
    /// <summary>
    /// These are the buoy indices of the start and goal nodes; being negative, they never match a
    /// position in navBuoys, so GetRoutePenetration excludes no buoy for them, and expanding the
    /// start node considers every buoy from index 0.
    /// </summary>
    const int startBuoy = -1;
    const int goalBuoy = -2;
    
    internal enum Status
    {
        Idle,
        Processing,
        Success,
        Fail
    }
    
    /// <summary>
    /// A search node ordered by f = g + h through CompareTo; fromNode links back toward the start
    /// during the search, and toNode is filled only by BuildPath, so the finished route can be
    /// walked forwards.
    /// </summary>
    class NavNode : System.IComparable<NavNode>, IIndexable
    {
        public int buoyIndex;
        public Vec2 pos;
        public float g;
        public float h;
        public NavNode fromNode;
        public NavNode toNode;
        /// <summary>
        /// The deepest cut into any buoy circle made by the leg ending at this node, as returned by
        /// GetRoutePenetration.
        /// </summary>
        public float penetration;

        NavNode()
        {
        }

        public NavNode(NavNode fromNode, int buoyIndex)
        {
            this.fromNode = fromNode;
            this.buoyIndex = buoyIndex;
        }
        
        public float f { get { return g + h; } }

        public int CompareTo(NavNode other)
        {
            return f.CompareTo(other.f);
        }

        int index;
        /// <summary>
        /// Storage required by IIndexable; Navigator itself never reads it.
        /// </summary>
        public int Index { get { return index; } set { index = value; } }
    }

    /// <summary>
    /// An avoided unit holds its circle center and radius, its position along the route line as
    /// routeRange, and the best g and h seen for any node placed beside it, which TryAddOpenNode
    /// uses to drop nodes that improve on neither.
    /// </summary>
    class NavigationBuoy
    {
        public Vec2 position;
        public float range;
        public float routeRange;
        public float minH = float.MaxValue;
        public float minG = float.MaxValue;
    }
    
    Vec2 startPos;
    Vec2 goalPos;
    ServerUnit exception;
    /// <summary>
    /// At -1 the exception unit is left out of the buoys until ConfigureException gives it a
    /// non-negative range.
    /// </summary>
    float exceptionRange = -1f;
    
    List<NavigationBuoy> navBuoys = new List<NavigationBuoy>();
    PriorityQueue<NavNode> openList = new PriorityQueue<NavNode>();
    
    /// <summary>
    /// Avoid radii are chosen per hugeUnitIndex, with the index clamped to the array bounds, so
    /// with one entry every unit gets that radius; a negative radius leaves the unit out.
    /// </summary>
    float[] hostileAvoidRanges = new float[1] { 200f };
    float[] friendlyAvoidRanges = new float[1] { -1f };

    internal List<Vec2> path = new List<Vec2>();
    Status status = Status.Idle;

    internal float maxPenetration;

    internal Status CurrentStatus
    {
        get { return status; }
    }

    internal void ConfigureAvoidRanges(float[] hostileAvoidRanges, float[] friendlyAvoidRanges)
    {
        this.hostileAvoidRanges = hostileAvoidRanges;
        this.friendlyAvoidRanges = friendlyAvoidRanges;
    }

    internal void ConfigureException(ServerUnit exception, float exceptionRange)
    {
        this.exception = exception;
        this.exceptionRange = exceptionRange;
    }

    /// <summary>
    /// Rebuilds navBuoys from scratch, so every buoy's minG and minH start again at float.MaxValue.
    /// </summary>
    void CollectNavigationBuoys(ServerUnit host, Vec2 from, Vec2 to)
    {
        var segment = new Segment(from, to);
        
        navBuoys.Clear();
        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (unit.IsDeadOrDestroyed)
                continue;

            float range = -1f;
            if (unit == exception)
            {
                range = exceptionRange;
            }
            else
            {
                var playerAlignment = host.GetUnitAlignment(unit.state.player);
                // The radius is picked by alignment with hugeUnitIndex clamped into the array; for
                // example, index 3 with a one-entry array reads entry 0.
                range = playerAlignment == Unit.UnitAlignment.Enemy ? hostileAvoidRanges[Mathf.Clamp(unit.prototype.hugeUnitIndex, 0, hostileAvoidRanges.Length - 1)] : friendlyAvoidRanges[Mathf.Clamp(unit.prototype.hugeUnitIndex, 0, friendlyAvoidRanges.Length - 1)];
            }
            if (range < 0)
                continue;

            // Only enemy units become buoys, whichever range was picked above.
            if (host.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Enemy)
                continue;

            Vec2 pos = unit.ServerPosition;
            {
                // Keeps only units whose position along from→to, as WhereIsPointOnSegment reports
                // it, falls within 0..1, so units before the start or past the goal are ignored.
                float t = segment.WhereIsPointOnSegment(pos);
                if (t < 0 || t > 1f)
                    continue;

                navBuoys.Add(new NavigationBuoy
                {
                    position = pos,
                    range = range,
                    routeRange = t
                });
            }
        }
        
        // Sorting by routeRange puts buoy indices in route order, which OpenNeighbours relies on
        // by looking only at higher indices.
        navBuoys.Sort((b1, b2) => b1.routeRange.CompareTo(b2.routeRange));
    }
    
    /// <summary>
    /// Starts a new search and runs its first step, returning true only if that step already
    /// finished; with no buoys, the start node expands straight to the goal.
    /// </summary>
    internal bool FindNavigationPath(ServerUnit host, Vec2 from, Vec2 to)
    {
        CollectNavigationBuoys(host, from, to);

        openList.Clear();
        startPos = from;
        goalPos = to;
        
        TryAddOpenNode(null, null, startBuoy, startPos, 0f, 0f);

        return UpdateNavigation();
    }

    /// <summary>
    /// Re-walks path from fromIdx, starting at the host's current position, against buoys
    /// re-collected from there to goalPos. A leg fails if it cuts deeper than the larger of
    /// minPenetration and maxPenetration*penetrationThreshold; for example, maxPenetration 40 and
    /// minPenetration 30 give a limit of 54.
    /// </summary>
    internal bool ValidatePath(ServerUnit host, int fromIdx, float minPenetration)
    {
        Vec2 lastPoint = host.ServerPosition;
        CollectNavigationBuoys(host, lastPoint, goalPos);
        for (;fromIdx < path.Count; fromIdx ++)
        {
            var segment = new Segment(lastPoint, path[fromIdx]);
            if (GetRoutePenetration(segment, startBuoy, goalBuoy) > Mathf.Max(minPenetration, maxPenetration * penetrationThreshold))
                return false;

            lastPoint = path[fromIdx];
        }

        return true;
    }

    /// <summary>
    /// Processes at most one node per call. True means finished, with status Success or Fail and
    /// path filled. False means Processing, so the caller must call again. An exhausted open list
    /// falls back to the straight start-to-goal line.
    /// </summary>
    internal bool UpdateNavigation()
    {
        while (true)
        {
            if (openList.empty)
            {
                BuildStraightPath();
                status = Status.Fail;
                return true;
            }

            var node = openList.Pop();
            if (node.buoyIndex == goalBuoy)
            {
                BuildPath(node);
                status = Status.Success;
                return true;
            }

            OpenNeighbours(node);
            status = Status.Processing;
            return false;
        }
    }

    /// <summary>
    /// For every buoy after the node's own, tries the two points that lie range away from its
    /// center along the perpendicular of the approach direction, one on each side, and then tries
    /// the goal itself.
    /// </summary>
    void OpenNeighbours(NavNode node)
    {
        for (int buoyIdx = node.buoyIndex + 1, l = navBuoys.Count; buoyIdx < l; buoyIdx ++)
        {
            var toBuoy = navBuoys[buoyIdx];
            var pos = toBuoy.position;
            var range = toBuoy.range;
            var dir = Vec2.Perpendicular((pos - node.pos).normalized, 1f);
            TryAddNeighbour(node, toBuoy, pos + dir * range, node.buoyIndex, buoyIdx, node.g);
            TryAddNeighbour(node, toBuoy, pos - dir * range, node.buoyIndex, buoyIdx, node.g);
        }

        TryAddNeighbour(node, null, goalPos, node.buoyIndex, goalBuoy, node.g);
    }

    /// <summary>
    /// Drops points outside LevelLimits. The new g is the parent's g plus the leg's length. The
    /// buoys at both ends of the leg are left out of its penetration, because the leg ends on their
    /// rims.
    /// </summary>
    void TryAddNeighbour(NavNode fromNode, NavigationBuoy toBuoy, Vec2 to, int fromBuoyIdx, int toBuoyIdx, float cost)
    {
        if (!MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(to))
            return;
        
        var segment = new Segment(fromNode.pos, to);
        var penetration = GetRoutePenetration(segment, fromBuoyIdx, toBuoyIdx);
        
        TryAddOpenNode(fromNode, toBuoy, toBuoyIdx, to, penetration, cost + (to - fromNode.pos).magnitude);
    }
    
    /// <summary>
    /// Each unit of penetration adds penetrationWeight to g, and children take node.g as their base
    /// cost, so penalties build up along a route. A node beside a buoy is kept only if its g or its
    /// h beats that buoy's record, and then both records take this node's values. Goal nodes are
    /// never pruned. Returns h, or float.MaxValue when the node is pruned.
    /// </summary>
    float TryAddOpenNode(NavNode fromNode, NavigationBuoy toBuoy, int buoyIndex, Vec2 pos, float penetration, float g)
    {
        var nodeG = g + penetrationWeight * penetration;
        var nodeH = (goalPos - pos).magnitude * HeuristicScale;

        if (toBuoy != null)
        {
            if (nodeH < toBuoy.minH || nodeG < toBuoy.minG)
            {
                toBuoy.minG = nodeG;
                toBuoy.minH = nodeH;
            }
            else
            {
                return float.MaxValue;
            }
        }
        
        var node = new NavNode(fromNode, buoyIndex);
        node.pos = pos;
        node.penetration = penetration;
        node.g = nodeG;
        node.h = nodeH;
        
        openList.Add(node);
        return node.h;
    }

    float penetrationWeight = 2f;
    float penetrationThreshold = 1.35f;

    /// <summary>
    /// Returns the single deepest intrusion of the segment into any buoy circle other than the two
    /// excepted indices, not a sum; for example, range 200 at distance 150 gives 50.
    /// </summary>
    float GetRoutePenetration(Segment path, int except1, int except2)
    {
        float r = 0;
        
        for (int i = 0, l = navBuoys.Count; i < l; i ++)
        {
            if (i == except1 || i == except2)
                continue;

            var buoy = navBuoys[i];
            float distance = Mathf.Abs(path.PointSegmentDistance(buoy.position));
            if (distance > buoy.range)
                continue;

            float pen = Mathf.Clamp(buoy.range - distance, 0f, buoy.range);
            r = Mathf.Max(r, pen);
        }

        return r;
    }

    /// <summary>
    /// Applies the same measure to a single point, checked against every buoy with no exceptions.
    /// </summary>
    float GetPointPenetration(Vec2 point)
    {
        float r = 0;
        
        for (int i = 0, l = navBuoys.Count; i < l; i ++)
        {
            var buoy = navBuoys[i];
            var distance = (buoy.position - point).magnitude;
            if (distance > buoy.range)
                continue;

            var pen = Mathf.Clamp(buoy.range - distance, 0f, buoy.range);
            r = Mathf.Max(r, pen);
        }

        return r;
    }
    
    /// <summary>
    /// First walks back from the goal node, setting toNode links, and then walks forward from the
    /// start, so path runs from start to goal with the start position as path[0]; maxPenetration
    /// ends up as the worst leg along the route.
    /// </summary>
    void BuildPath(NavNode arrivalNode)
    {
        path.Clear();
        maxPenetration = 0f;

        var node = arrivalNode;
        while (node.fromNode != null)
        {
            node.fromNode.toNode = node;
            node = node.fromNode;
        }
        
        while (node != null)
        {
            path.Add(node.pos);
            maxPenetration = Mathf.Max(maxPenetration, node.penetration);
            node = node.toNode;
        }
    }

    void BuildStraightPath()
    {
        path.Clear();
        maxPenetration = 0f;
        path.Add(startPos);
        path.Add(goalPos);
    }
}
