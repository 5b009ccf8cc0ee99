/*
 * Builds a 3D convex hull of a point array by incremental quickhull and returns it as face planes
 * or as edge point pairs. The constructor makes a tetrahedron from extreme points and gives each
 * point to the first face it lies outside. It then repeatedly takes an outside point, removes the
 * faces that point sees and joins the point to the horizon, until no face has outside points.
 * Points inside every face are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class QuickHull
{
    private readonly Vector3[] vertices;
    private readonly List<int> unassignedPoints;

    private const float Epsilon = 0.00001f;

    internal QuickHull(Vector3[] points)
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

        //Assign points to the initial triangles
        AssignPointsToTriangles();

        //add one more point at each step
        while (true)
        {
            int? viewPoint = GetViewPoint();
            if (viewPoint == null)
            {
                break;
            }

            BuildCap(viewPoint.Value);

            AssignPointsToTriangles();
        }
    }

    /// <summary>
    /// Returns a list of plane equations that represent the convex solid.
    /// </summary>
    internal Plane[] GetPlanes()
    {
        return triangles.Select(triangle => triangle.plane).ToArray();
    }

    /// <summary>
    /// Returns a description of the actual edges of the solid.
    /// </summary>
    internal Vector3[] GetEdges()
    {
        List<Vector3> points = new List<Vector3>();
        foreach (Triangle triangle in triangles)
        {
            // Each face adds three edges of two points each, so every hull edge appears once for
            // each of its two faces.
            points.Add(vertices[triangle.v0]); points.Add(vertices[triangle.v1]);
            points.Add(vertices[triangle.v1]); points.Add(vertices[triangle.v2]);
            points.Add(vertices[triangle.v2]); points.Add(vertices[triangle.v0]);
        }

        return points.ToArray();
    }

    #region Helper classes

    private class Triangle
    {
        internal int v0;
        internal int v1;
        internal int v2;
        internal Plane plane;

        internal bool deleted;
        internal readonly List<int> assignedPoints = new List<int>();

        internal bool IsVisible(Vector3 p)
        {
            // Only points more than Epsilon on the positive side count, so points on or near a
            // face are treated as inside.
            return Utils.Dot(p, plane) > Epsilon;
        }
    }

    private struct Edge
    {
        internal readonly int v0;
        internal readonly int v1;

        internal Edge(int v0, int v1) { this.v0 = v0; this.v1 = v1; }

        /// <summary>
        /// Direction is ignored: Edge(3,7) equals Edge(7,3), and the summed hash, 10 for both,
        /// agrees with that.
        /// </summary>
        public override bool Equals(object obj)
        {
            Edge other = (Edge)obj;
            return v0 == other.v0 && v1 == other.v1 || v0 == other.v1 && v1 == other.v0;
        }

        public override int GetHashCode()
        {
            int temp = v0;
            return temp.GetHashCode() + v1.GetHashCode();
        }
    }

    #endregion

    #region Building the initial simplex and triangle list

    private readonly List<Triangle> triangles = new List<Triangle>();
    private readonly HashSet<Edge> edges = new HashSet<Edge>();

    private void CreateInitialSimplex()
    {
        //Find the most extreme points along 3 axis directions.
        //Create an initial simplex from these when possible.
        int[] extremePoints = new int[2 * 3];

        //maximum+minimum values for points along each axis
        float[] extremeValues = new[]
        {
            float.MinValue, float.MinValue, float.MinValue,
            float.MaxValue, float.MaxValue, float.MaxValue
        };

        foreach (int index in unassignedPoints)
        {
            Vector3 vertex = vertices[index];
            for (var i = 0; i < 3; ++i)
            {
                if (extremeValues[0 + i] < vertex[i])
                {
                    extremeValues[0 + i] = vertex[i];
                    extremePoints[2 * i + 0] = index;
                }

                if (extremeValues[3 + i] > vertex[i])
                {
                    extremeValues[3 + i] = vertex[i];
                    extremePoints[2 * i + 1] = index;
                }
            }
        }

        // Find the most separated points in the set, these will form the initial simplex.
        float furthest = 0.0f;
        int p1 = -1;
        int p2 = -1;

        //calculate initial simplex.
        for (var i = 0; i < 2 * 3 - 1; ++i)
        {
            for (int j = i + 1; j < 2 * 3; ++j)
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
        Vector3 normal = new Vector3();
        for (var i = 0; i < 2 * 3; ++i)
        {
            // The squared length of the cross product grows with the triangle's area, so p3 is the
            // extreme point furthest from line p1 p2, and normal is the base triangle's normal.
            Vector3 perpendicular = Vector3.Cross(vertices[extremePoints[i]] - vertices[p1], vertices[extremePoints[i]] - vertices[p2]);
            float distance = perpendicular.sqrMagnitude;

            if (furthest < distance)
            {
                furthest = distance;
                p3 = extremePoints[i];
                normal = perpendicular;
            }
        }

        normal.Normalize();

        furthest = 0.0f;
        float offset = Vector3.Dot(vertices[p3], normal);
        int p4 = -1;

        foreach (int index in unassignedPoints)
        {
            Vector3 vertex = vertices[index];
            // p4 is the point furthest from the base plane, on either side.
            float distance = Mathf.Abs(Vector3.Dot(vertex, normal) - offset);
            if (furthest < distance)
            {
                furthest = distance;
                p4 = index;
            }
        }

        //Make triangles so that normals face outwards
        if (Vector3.Dot(vertices[p4], normal) - offset > 0)
        {
            // Flipping the base winding puts p4 behind it, so all four plane normals point away
            // from the interior.
            Utils.Swap(ref p2, ref p3);
        }

        AddTriangle(p1, p2, p3);
        AddTriangle(p4, p2, p1);
        AddTriangle(p4, p3, p2);
        AddTriangle(p4, p1, p3);
    }

    private void AddTriangle(int v0, int v1, int v2)
    {
        Triangle triangle = new Triangle();
        triangle.v0 = v0;
        triangle.v1 = v1;
        triangle.v2 = v2;
        triangle.plane = new Plane(vertices[v0], vertices[v1], vertices[v2]);
        triangles.Add(triangle);
    }

    private void AssignPointsToTriangles()
    {
        // Each point goes to the first face in list order that sees it, not to the nearest one.
        // Points that no face sees are lost when the list is cleared.
        foreach (int index in unassignedPoints)
        {
            Vector3 p = vertices[index];
            foreach (Triangle t in triangles)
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

    private int? GetFurthestAssignedPoint(Triangle triangle)
    {
        int? furthest = null;
        float distance = 0;

        foreach (int index in triangle.assignedPoints)
        {
            float assignedDistance = Utils.Dot(vertices[index], triangle.plane);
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
        // Returns the furthest point of the first face that has outside points, not the furthest
        // point overall.
        foreach (Triangle t in triangles)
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
        Vector3 viewVertex = vertices[viewPoint];
        // An edge shared by two visible faces is toggled twice and cancels out. Only the horizon
        // stays in edges, wound as in its visible face, so the new faces keep outward normals.
        foreach (Triangle triangle in triangles)
        {
            if (triangle.IsVisible(viewVertex))
            {
                ToggleEdge(new Edge(triangle.v0, triangle.v1));
                ToggleEdge(new Edge(triangle.v1, triangle.v2));
                ToggleEdge(new Edge(triangle.v2, triangle.v0));
                triangle.deleted = true;
                unassignedPoints.AddRange(triangle.assignedPoints);
            }
        }

        // Faces are flagged inside the loop and removed afterwards, because the list cannot change
        // while it is being enumerated.
        triangles.RemoveAll(triangle => triangle.deleted);

        foreach (var edge in edges)
        {
            AddTriangle(viewPoint, edge.v0, edge.v1);
        }

        edges.Clear();
    }

    private void ToggleEdge(Edge edge)
    {
        if (edges.Contains(edge))
        {
            edges.Remove(edge);
        }
        else
        {
            edges.Add(edge);
        }
    }

    #endregion
}
