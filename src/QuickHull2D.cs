/*
 * Builds a 2D convex hull from the x and z parts of Vec2 points, using the same incremental
 * quickhull steps as QuickHull. The directed edges are kept as an ordered ring. The constructor
 * starts with a triangle of extreme points, assigns outside points to edges, and then repeatedly
 * removes the edges one outside point sees and splices two new edges into the gap. Keeping the
 * ring ordered is what lets GetPoints return the hull vertices in sequence.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class QuickHull2D
{
    private readonly Vec2[] vertices;
    private readonly List<int> unassignedPoints;

    private const float Epsilon = 0.0001f;

    internal QuickHull2D(Vec2[] points)
    {
        vertices = points;

        //Initialize the unassigned points
        int count = vertices.Length;
        unassignedPoints = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            unassignedPoints.Add(i);
        }

        //build initial simplex
        CreateInitialSimplex();

        //Assign points to the initial lines
        AssignPointsToLines();

        //add one more point at each step
        while (true)
        {
            int? viewPoint = GetViewPoint();
            if (viewPoint == null)
            {
                break;
            }

            BuildCap(viewPoint.Value);

            AssignPointsToLines();
        }
    }

    /// <summary>
    /// Returns the points of the convex hull in edge order.
    /// </summary>
    internal Vec2[] GetPoints()
    {
        // Each edge contributes its start vertex, and each edge's v1 is the next edge's v0, so
        // this walks once around the hull.
        Vec2[] output = new Vec2[edges.Count];
        for (int i = 0; i < edges.Count; i++)
        {
            ref Vec2 refOut = ref output[i];
            refOut = vertices[edges[i].v0];
        }

        return output;
    }

    #region Helper classes

    //a line equation in the form of "dot(p, normal) + distance = 0".
    private struct Line
    {
        private Vec2 normal;
        private float distance;//the negative of the (perpendicular) distance from the origin

        internal Line(Vec2 p1, Vec2 p2)
        {
            // The normal is the edge direction turned a quarter turn, and distance makes Dot zero
            // at p1 and everywhere on the line.
            normal = new Vec2(p2.z - p1.z, p1.x - p2.x).normalized;
            distance = -Vec2.Dot(normal, p1);
        }

        internal float Dot(Vec2 p) //a positive value represents a point above this line
        {
            return p.x * normal.x + p.z * normal.z + distance;
        }
    }

    private class Edge
    {
        internal int v0;
        internal int v1;
        internal Line line;

        internal bool deleted;
        internal readonly List<int> assignedPoints = new List<int>();

        internal  bool IsVisible(Vec2 p) //a positive value represents a point above this line
        {
            return line.Dot(p) > Epsilon;
        }
    }
    #endregion

    #region Building the initial simplex and edge list

    private readonly List<Edge> edges = new List<Edge>();

    private void CreateInitialSimplex()
    {
        //Find the most extreme points along 2 axis directions.
        //Create an initial simplex from these when possible.
        int[] extremePoints = new int[2 * 2];

        //maximum+minimum values for points along each axis
        float[] extremeValues = new[]
        {
            float.MinValue, float.MinValue,
            float.MaxValue, float.MaxValue
        };

        foreach (int index in unassignedPoints)
        {
            Vec2 vertex = vertices[index];
            for (var i = 0; i < 2; ++i)
            {
                if (extremeValues[0 + i] < vertex[i])
                {
                    extremeValues[0 + i] = vertex[i];
                    extremePoints[2 * i + 0] = index;
                }

                if (extremeValues[2 + i] > vertex[i])
                {
                    extremeValues[2 + i] = vertex[i];
                    extremePoints[2 * i + 1] = index;
                }
            }
        }

        // Find the most separated points in the set, these will form the initial simplex.
        float furthest = 0.0f;
        int p1 = -1;
        int p2 = -1;

        //calculate initial simplex.
        for (var i = 0; i < 2 * 2 - 1; ++i)
        {
            for (int j = i + 1; j < 2 * 2; ++j)
            {
                float distance = (vertices[extremePoints[i]] - vertices[extremePoints[j]]).sqrMagnitude;
                if (furthest < distance)
                {
                    furthest = distance;
                    p1 = extremePoints[i];
                    p2 = extremePoints[j];
                }
            }
        }

        furthest = 0.0f;
        int p3 = -1;

        var line = new Line(vertices[p1], vertices[p2]);

        foreach (int index in unassignedPoints)
        {
            Vec2 vertex = vertices[index];
            float distance = Mathf.Abs(line.Dot(vertex));
            if (furthest < distance)
            {
                furthest = distance;
                p3 = index;
            }
        }

        //Make lines so that normals face outwards
        if (line.Dot(vertices[p3]) > 0)
        {
            // Swapping puts p3 on the negative side, so all three edges face outward and form the
            // ring p1, p2, p3, p1.
            Utils.Swap(ref p2, ref p1);
        }

        AddLine(p1, p2);
        AddLine(p2, p3);
        AddLine(p3, p1);
    }

    private void AddLine(int v0, int v1)
    {
        Edge edge = new Edge();
        edge.v0 = v0;
        edge.v1 = v1;
        edge.line = new Line(vertices[v0], vertices[v1]);
        edges.Add(edge);
    }

    /// <summary>
    /// Unlike AddLine, this places the edge at a given position so the ring order is kept.
    /// </summary>
    private void InsertLine(int idx, int v0, int v1)
    {
        Edge edge = new Edge();
        edge.v0 = v0;
        edge.v1 = v1;
        edge.line = new Line(vertices[v0], vertices[v1]);
        edges.Insert(idx, edge);
    }

    private void AssignPointsToLines()
    {
        foreach (int index in unassignedPoints)
        {
            Vec2 p = vertices[index];
            // As in QuickHull, the first edge that sees a point takes it, and points no edge sees
            // are discarded.
            foreach (Edge t in edges)
            {
                if (t.IsVisible(p))
                {
                    t.assignedPoints.Add(index);
                    break;
                }
            }
        }
        unassignedPoints.Clear();
    }

    private int? GetFurthestAssignedPoint(Edge edge)
    {
        int? furthest = null;
        float distance = 0;

        foreach (int index in edge.assignedPoints)
        {
            float assignedDistance = edge.line.Dot(vertices[index]);
            if (distance < assignedDistance)
            {
                distance = assignedDistance;
                furthest = index;
            }
        }

        return furthest;
    }

    private int? GetViewPoint()
    {
        foreach (Edge t in edges)
        {
            int? furthest = GetFurthestAssignedPoint(t);
            if (furthest != null)
            {
                return furthest;
            }
        }
        return null;
    }

    private void BuildCap(int viewPoint)
    {
        Vec2 viewVertex = vertices[viewPoint];
        foreach (Edge edge in edges)
        {
            if (edge.IsVisible(viewVertex))
            {
                // The visible edges form one run of the ring, and that run may wrap past the end
                // of the list.
                edge.deleted = true;
                unassignedPoints.AddRange(edge.assignedPoints);
            }
        }

        edges.RemoveAll(edge => edge.deleted);
        
        int idx = 0;
        // Looks for the gap left by the removed run: the first i whose previous edge does not end
        // where edge i starts. If the run wrapped, there is no gap and idx stays 0.
        for (int i = 1; i < edges.Count; i++)
        {
            if (edges[i - 1].v1 != edges[i].v0)
            {
                idx = i;
                break;
            }
        }

        int after = edges[idx].v0;
        // Example: ring A-B, B-C, C-D, D-A with B-C visible leaves A-B, C-D, D-A. Then idx is 1,
        // after is C and before is B. When idx is 0, before comes from the last edge.
        int before = edges[(idx <= 0 ? (edges.Count) : (idx)) - 1].v1;

        InsertLine(idx, viewPoint, after);
        // Inserting at the same index puts this edge ahead of the first one, giving A-B, B-P, P-C,
        // C-D, D-A.
        InsertLine(idx, before, viewPoint);
    }

    #endregion
}
