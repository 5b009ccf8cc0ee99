using UnityEngine;
using Kite;


/// <summary>
/// This script manages a spline used for track construction.
/// </summary>
[ExecuteInEditMode]
public class Spline : MonoBehaviour, ISplineNodeProvider
{
    #region EDITOR SHARED VARIABLES

    /// <summary>
    /// Shared with editor scripts.
    /// </summary>
    public bool isDesign = true;
    #endregion

    [HideInInspector]
    public float SPLINE_SUBDIVISION = 10f;
    /// <summary>
    /// Used by IsInside and isDistanceToSplineLessThan as a quick reject. It must enclose the spine
    /// or those queries return false early.
    /// </summary>
    [HideInInspector]
    public Bounds bounds;

    public SplineData data = new SplineData();

    Spline()
    {
        data.genericPropeties.resolution = 1;
        data.genericPropeties.color = Color.green;
    }

    /// <summary>
    /// Uniform Catmull-Rom between p1 (t=0) and p2 (t=1). Spine sampling uses the Hermite form in
    /// SplineData instead.
    /// </summary>
    Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        return 0.5f * (
            (p1 * 2.0f) +
            (-p0 + p2) * t +
            (2.0f * p0 - 5.0f * p1 + 4 * p2 - p3) * (t * t) +
            (-p0 + 3.0f * p1 - 3.0f * p2 + p3) * (t * t * t));
    }

    /// <summary>
    /// Get the node (in game space) at the given index.
    /// Nodes could be null
    /// </summary>
    /// <param name="nodeIndex">Index of the node, zero based</param>
    /// <returns></returns>
    Transform GetNode(int nodeIndex)
    {
        // Scans the children in order and returns the nodeIndex-th child with a SplineNode
        // component. The index counts only node children, so other children are skipped.
        for (int i = 0, len = transform.childCount; i < len; i++)
        {
            var child = transform.GetChild(i);
            if (child.gameObject.GetComponent<SplineNode>() && nodeIndex-- == 0)
                return child;
        }
        return null;
    }

    /// <summary>
    /// Retrieves the center.
    /// </summary>
    /// <returns></returns>
    public Vector3 GetCenter()
    {
        return transform.position;
    }

    /// <summary>
    /// Gets a node in world coordinates at the given index
    /// </summary>
    /// <param name="nodeIndex">Index of the node in the spline, zero based</param>
    /// <returns></returns>
    public Vector3 GetNodePoint(int nodeIndex)
    {
        return GetNode(nodeIndex).position;
    }

    /// <summary>
    /// The number of nodes of this spline
    /// </summary>
    /// <returns></returns>
    public int GetNodeCount()
    {
        if (!transform)
            return 0;
        int count = 0;
        for (int i = 0, lenChildren = transform.childCount; i < lenChildren; i++)
        {
            var child = transform.GetChild(i);
            if (child.gameObject.GetComponent<SplineNode>())
                ++count;
        }
        return count;
    }

    /// <summary>
    /// Retrieves the closest point to the given point in the spline
    /// </summary>
    /// <param name="pos">A position, in world coordinates</param>
    /// <returns></returns>
    internal Vector3 GetClosestPointToPosition(Vector3 pos)
    {
        if (data.spine.Count == 0)
            data.UpdateSpine(this);

        Vector3 minPos = Vector3.zero;
        float minDist = float.MaxValue;

        for (int i = 0, len = data.spine.Count; i < len; i++)
        {
            Vector3 p = data.spine[i].point;
            var sqrM = (p - pos).sqrMagnitude;
            if (sqrM < minDist)
            {
                minDist = sqrM;
                minPos = p;
            }
        }

        return minPos;
    }

    /// <summary>
    /// 2D cross product on the XZ plane. Its sign tells which side of the line p1→p2 pos lies on.
    /// </summary>
    float IsLeft(Vector3 pos, Vector3 p1, Vector3 p2)
    {
        return (p2.x - p1.x) * (pos.z - p1.z) - (pos.x - p1.x) * (p2.z - p1.z);
    }

    /// <summary>
    /// Returns true if the given position is inside the spline. It takes into account
    /// the eventual height variations induced by slopes
    /// </summary>
    /// <param name="pos">Horizontal position to be tested</param>
    /// <returns></returns>
    internal bool IsInside(Vector3 pos)
    {
        if (!data.genericPropeties.loop)
            return false;

        var h = bounds.center;
        // Height is replaced with the bounds center height, so the bounds check ignores y.
        pos.y = h.y;
        if (!bounds.Contains(pos))
            return false;

        if (data.spine.Count == 0)
            data.UpdateSpine(this);

        int wn = 0;

        for (int i = 0, len = data.spine.Count; i < len; ++i)
        {
            Vector3 currPt = data.spine[i].point;
            // The last point wraps to the first to close the polygon.
            Vector3 nextPt = data.spine[i != data.spine.Count - 1 ? i + 1 : 0].point;

            if (currPt.z <= pos.z)
            {
                if (nextPt.z > pos.z)
                {
                    // IsLeft(currPt, nextPt, pos) measures currPt against the line nextPt→pos.
                    // This is the same sign as pos against currPt→nextPt, so upward crossings add
                    // one winding.
                    if (IsLeft(currPt, nextPt, pos) > 0f)
                        ++wn;
                }
            }
            else if (nextPt.z <= pos.z)
            {
                if (IsLeft(currPt, nextPt, pos) < 0f)
                    --wn;
            }
        }

        return wn != 0;
    }
    /// <summary>
    /// Returns true if a spine point lies closer than the given distance to the given point
    /// </summary>
    /// <param name="point">Position to be tested</param>
    /// <param name="maxDistance">Maximum distance</param>
    /// <returns></returns>
    internal bool isDistanceToSplineLessThan(Vector3 point, float maxDistance)
    {
        var boundPlusDelta = bounds;
        boundPlusDelta.Expand(maxDistance);

        if (!boundPlusDelta.Contains(point))
            return false;

        var maxDistanceSquared = maxDistance * maxDistance;
        // Does not rebuild an empty spine, so it returns false until the spine has been built.
        for (int i = 0, count = data.spine.Count; i != count; ++i)
        {
            if ((data.spine[i].point - point).sqrMagnitude < maxDistanceSquared)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Extrapolates one step past the last node. Example: last nodes at (0,0,0) and (1,0,0) give
    /// (2,0,0).
    /// </summary>
    private Vector3 CalculateTail()
    {
        int nodeCount = GetNodeCount();
        if (nodeCount > 1)
        {
            Vector3 p2 = GetNode(nodeCount - 1).position;
            Vector3 p1 = GetNode(nodeCount - 2).position;
            return 2 * p2 - p1;
        }
        if (nodeCount == 1)
            return GetNode(0).position + Vector3.left * data.genericPropeties.resolution;

        return transform.position;
    }

    void Start()
	{
	}

    internal void ServerStart()
    {
        data.UpdateSpine(this);
    }
}
