/*
 * Builds a road surface mesh from the child transforms that carry a RoadNode. UpdateSpine samples
 * a cubic Hermite curve through consecutive nodes into the spine list. Each sample (a vertebra)
 * holds a point, a sideways rib, the distance travelled so far and per-node shape values, which
 * are then blended between nodes. UpdateMesh first removes untracked tiles and then picks one of
 * two meshing modes. In FollowTerrain mode, when not dragging, it builds one grid-aligned mesh per
 * terrain parcel the road crosses; otherwise it cuts the spine into batches of ribbon meshes. Each
 * RoadRenderer owns one hidden "RoadTile" child that renders with materialClone, which Start fills
 * in. UpdateSpine has to run before UpdateMesh, because the meshes are built only from the spine
 * list.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Unity runs Start and the other messages in the editor as well, so the tiles can be built without
/// entering play mode.
/// </summary>
[ExecuteInEditMode]
public class Road : MonoBehaviour
{
    /// <summary>
    /// Shared shape and rendering settings, read by both meshing paths and by the spine sampler.
    /// </summary>
    [System.Serializable]
    public class RoadProperties
    {
        /// <summary>
        /// Selects how LevelPoint sets heights. FollowTerrain, when not dragging, also selects
        /// per-parcel grid meshing in UpdateMesh.
        /// </summary>
        public SplineData.VerticalType verticalType;
        /// <summary>
        /// World units per spine sample in InsertVertebra. The spline-aligned mesh also uses it,
        /// raised to at least 1, as the vertex spacing across the road.
        /// </summary>
        public float resolution;
        /// <summary>
        /// Width, as a fraction of the road width, of the alpha ramps that RibCurve builds at each
        /// faded edge.
        /// </summary>
        public float detailSmooth;
        public Material material;
        public int layer;
        /// <summary>
        /// Full road width in world units. It is also the length that one texture repeat spans
        /// across the road.
        /// </summary>
        public float width;
        /// <summary>
        /// Sideways shift of every cross-section along the rib, added to each vertebra's own
        /// offset.
        /// </summary>
        public float offset;
        /// <summary>
        /// Height added by LevelPoint above the road plane or the terrain in the spline-aligned
        /// mesh.
        /// </summary>
        public float bias;
    }

    [System.Serializable]
    public class RoadSurfaceProperties
    {
        public RoadType roadType;

        public bool drawOnAreas;
        public bool useAlpha;

    }

    public enum RoadType
    {
        Dirt,
        Solid,
        Other
    };

    /// <summary>
    /// Instance field initializers run before this body, so genericPropeties and surfaceProperties
    /// already exist when the defaults are written here.
    /// </summary>
    private Road()
    {
        this.genericPropeties.resolution = 1f;
        this.genericPropeties.detailSmooth = 0.2f;
        this.genericPropeties.width = 10f;
        this.genericPropeties.bias = 0.05f;
        this.surfaceProperties.roadType = RoadType.Other;
        this.surfaceProperties.drawOnAreas = false;
        this.surfaceProperties.useAlpha = true;
    }



    internal bool forceNoDrag;

    public RoadProperties genericPropeties = new RoadProperties();
    public RoadSurfaceProperties surfaceProperties = new RoadSurfaceProperties();

    // Internal data
    List<Vertebra> spine = new List<Vertebra>();

    [HideInInspector]
    public float SPLINE_SUBDIVISION = 10f;

    /// <summary>
    /// Length in world units of one spline-aligned tile. Divided by resolution, it gives the
    /// vertebrae per tile, and 0 means a single tile.
    /// </summary>
    internal float maxSegmentLength = 20.0f;

    /// <summary>
    /// Uniform Catmull-Rom segment between p1 and p2, with p0 and p3 as neighbours. At t=0 it gives
    /// 0.5*(2*p1) = p1, and at t=1 it gives p2.
    /// </summary>
    Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        return 0.5f * (
            (2.0f * p1) +
            (-p0 + p2) * t +
            (2.0f * p0 - 5.0f * p1 + 4.0f * p2 - p3) * (t * t) +
            (-p0 + 3.0f * p1 - 3.0f * p2 + p3) * (t * t * t));
    }

    /// <summary>
    /// Cubic Hermite point from p0 (t=0) to p1 (t=1), leaving p0 along tangent m0 and arriving at
    /// p1 along tangent m1.
    /// </summary>
    Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * p0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * p1 + (t3 - t2) * m1;
    }

    /// <summary>
    /// Derivative of Hermit with respect to t, term by term (for example d/dt of 2t³-3t²+1 is
    /// 6t²-6t). InsertVertebra uses it as the curve direction.
    /// </summary>
    Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        float t2 = t * t;
        return (6 * t2 - 6 * t) * p0 + (3 * t2 - 4 * t + 1) * m0 + (-6 * t2 + 6 * t) * p1 + (3 * t2 - 2 * t) * m1;
    }

    /// <summary>
    /// nodeIndex counts only children that carry a RoadNode, so the n-th node is returned even
    /// when other children sit between nodes.
    /// </summary>
    Transform GetNode(int nodeIndex)
    {
        for (int i = 0, n = transform.childCount; i < n; i++)
        {
            var node = transform.GetChild(i);
            if (node.gameObject.GetComponent<RoadNode>())
            {
                // Post-decrement compares before decrementing, so nodeIndex 0 matches the first
                // RoadNode child, 1 the second, and so on.
                if (nodeIndex-- == 0)
                {
                    return node;
                }
            }
        }

        return null;
    }

    int GetNodeCount()
    {
        // Unity's overloaded bool check, which is also false for a destroyed object, so a
        // torn-down road reports zero nodes.
        if (!transform)
        {
            return 0;
        }

        var count = 0;
        for (int i = 0, n = transform.childCount; i < n; i++)
        {
            var node = transform.GetChild(i);
            if (node.gameObject.GetComponent<RoadNode>())
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns a point just past the last node. With nodes at (0,0,0) and (10,0,0) it gives
    /// 2*(10,0,0)-(0,0,0) = (20,0,0).
    /// </summary>
    Vector3 CalculateTail()
    {
        var nodeCount = GetNodeCount();

        if (nodeCount > 1)
        {
            return 2.0f * GetNode(nodeCount - 1).position - GetNode(nodeCount - 2).position;
        }

        if (nodeCount == 1)
        {
            // A single node has no direction to extend, so the point is placed one resolution step
            // to the left of it.
            return GetNode(0).position + Vector3.left * genericPropeties.resolution;
        }

        return transform.position;
    }

    /// <summary>
    /// Planar puts the point at the road object's height plus bias, and FollowTerrain puts it at
    /// the terrain height plus bias. Any other value leaves y as sampled.
    /// </summary>
    internal void LevelPoint(ref Vector3 point, float bias)
    {
        switch (genericPropeties.verticalType)
        {
            case SplineData.VerticalType.Planar:
                point.y = transform.position.y + bias;
                break;
            case SplineData.VerticalType.FollowTerrain:
                point.y = Utils.GetRawTerrainHeight(point) + bias;
                break;
        }
    }

    void Start()
    {
        // The argument true lets the search include inactive objects. The result is the shared
        // material of the first MeshRenderer on this object or its children, and CreateMesh
        // assigns it to every tile.
        materialClone = GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
    }

    /// <summary>
    /// One sample of the road centre line, produced by InsertVertebra in order from the first node
    /// to the last.
    /// </summary>
    struct Vertebra {
        internal int nodeIndex;
        internal Vector3 point;
        /// <summary>
        /// Horizontal side direction, Cross(up, tangent). Its length is 1 only when the tangent is
        /// level.
        /// </summary>
        internal Vector3 rib;
        /// <summary>
        /// Running sum of chord lengths between samples. It drives the UVs along the road and the
        /// blending between nodes.
        /// </summary>
        internal float distance;
        internal float offset;
        internal float leftAlpha;
        internal float rightAlpha;
        internal float widthScale;

        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, RoadNode nodeInfo)
        {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;

            this.offset = 0;
            this.leftAlpha = 1;
            this.rightAlpha = 1;
            this.widthScale = 1;

            // Unity null check. Without a RoadNode the neutral values stay: offset 0, both alphas
            // 1 and widthScale 1.
            if (nodeInfo)
            {
                this.offset = nodeInfo.nodeProperties.offset;
                this.leftAlpha = nodeInfo.nodeProperties.leftAlpha;
                this.rightAlpha = nodeInfo.nodeProperties.rightAlpha;
                this.widthScale = nodeInfo.nodeProperties.widthScale;
            }
        }
    }

    /// <summary>
    /// Piecewise-linear opacity profile across the road, with parameter 0 at one edge and 1 at the
    /// other. leftAlpha and rightAlpha are the fractions faded out from each edge. Example: left
    /// 0.2, right 0.3 and smooth 0.1 give the points (0,0),(0.1,0),(0.2,1),(0.7,1),(0.8,0),(1,0).
    /// </summary>
    struct RibCurve
    {
        List<Vector2> points;

        internal RibCurve(float leftAlpha, float rightAlpha, float smooth)
        {
            points = new List<Vector2>();

            // From here on rightAlpha is the position where the right fade starts, measured from
            // the left edge.
            rightAlpha = 1f - rightAlpha;
            float leftTransition = leftAlpha - smooth;
            float rightTransition = rightAlpha + smooth;

            if (leftAlpha > 0f)
            {
                points.Add(new Vector2(0f, 0f));
            }
            // The two fades overlap, so there is no full plateau, only one peak at their midpoint.
            // Its height drops by 2*overlap/smooth. For example, left 0.5, right 0.5 and smooth
            // 0.2 give overlap 0 and a full peak at 0.5 with zeros at 0.3 and 0.7.
            if (leftAlpha >= rightAlpha)
            {
                // Determine peak width
                float scale = 1f - Mathf.Clamp((2 * (leftAlpha - rightAlpha) / smooth), 0f, 1f);
                float mid = (leftAlpha + rightAlpha) / 2f;
                if (leftTransition > 0f && leftTransition < mid)
                {
                    points.Add(new Vector2(leftTransition, 0f));
                }
                points.Add(new Vector2(mid, scale));
                if (rightTransition < 1f && rightTransition > mid)
                {
                    points.Add(new Vector2(rightTransition, 0f));
                }
            }
            else
            {
                if (leftTransition > 0f)
                {
                    points.Add(new Vector2(leftTransition, 0f));
                }
                points.Add(new Vector2(leftAlpha, 1f));
                points.Add(new Vector2(rightAlpha, 1f));
                if (rightTransition < 1f)
                {
                    points.Add(new Vector2(rightTransition, 0f));
                }
            }
            if (rightAlpha < 1f)
            {
                points.Add(new Vector2(1f, 0f));
            }
        }

        /// <summary>
        /// Walks the points in x order and lerps between the pair that brackets param. Mathf.Lerp
        /// clamps its factor, so a param below the first x takes the first y.
        /// </summary>
        internal float GetValue(float param)
        {
            var prev = points[0];

            for (int i = 1, n = points.Count; i < n; i++)
            {
                if (param <= points[i].x)
                {
                    var w = (param - prev.x) / (points[i].x - prev.x);
                    return Mathf.Lerp(prev.y, points[i].y, w);
                }

                prev = points[i];
            }

            return 0; // This should never happen
        }
    }

    /// <summary>
    /// Owns one tile: a hidden child GameObject with its own Mesh. UpdateMesh reuses the renderers
    /// by list position.
    /// </summary>
    class RoadRenderer
    {
        internal GameObject container;
        internal MeshFilter meshFilter;
        internal MeshRenderer meshRenderer;
        internal Mesh mesh;

        /// <summary>
        /// DestroyImmediate is used because this also runs in edit mode, where deferred Destroy is
        /// not allowed.
        /// </summary>
        internal void Destroy()
        {
            if (container)
            {
                DestroyImmediate(container);
            }
        }
        /// <summary>
        /// The tile sits at the road's local origin with identity rotation, which is why both
        /// update methods write vertices relative to the road's position and rotation.
        /// </summary>
        void CreateMesh(Road spline)
        {
            container = new GameObject("RoadTile");
            container.transform.parent = spline.gameObject.transform;
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.layer = LayerMask.NameToLayer("Roads");
            container.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;

            mesh = new Mesh();
            meshFilter = container.AddComponent<MeshFilter>();
            meshFilter.mesh = mesh;
            meshRenderer = container.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (spline.gameObject.GetComponent<Water>())
            {
                container.AddComponent<WaterTile>();
                container.layer = 4; // Built-in water layer
            }

            meshRenderer.sharedMaterial = spline.materialClone;
        }

        /// <summary>
        /// Builds a ribbon from up to count vertebrae starting at startIdx. Each vertebra adds one
        /// row of count2+1 vertices across the width, and neighbouring rows are joined by quads.
        /// </summary>
        internal void UpdateMeshSplineAligned(Road spline, RoadProperties props, int startIdx, int count)
        {
            if (mesh)
            {
                mesh.Clear();
            }
            else
            {
                this.CreateMesh(spline);
            }

            // Get texture data to calculate UV mapping and aspect ratio
            var tex = spline.GetComponent<Water>() ? null : props.material ? props.material.mainTexture : null;
            var position = spline.transform.position;
            var worldToLocal = Quaternion.Inverse(spline.transform.rotation);
            var texHeight = tex ? tex.height / 64f : 10;
            var texWidth = tex ? tex.width / 64f : 10;
            // Keeps the texture aspect ratio while stretching one repeat across the full width. A
            // 256x512 texture with width 10 gives texWidth = 4*10/8 = 5, so the texture repeats
            // every 5 units of road distance.
            texWidth *= (props.width / texHeight);
            texHeight = props.width;

            // Make sure we have:
            //  - a predictable resolution. If the resolution is unspecified or too low, use a 
            //     default of 1 unit per segment.
            //  - at least 1 segment
            var resolution = Mathf.Max(spline.genericPropeties.resolution, 1.0f);
            // Example: width 10 and resolution 1 give 10 segments spaced res2 = 1 unit apart.
            // Resolution 3 gives round(3.33) = 3 segments of 3.33 units each.
            var count2 = Mathf.Max(Mathf.RoundToInt(texHeight / resolution), 1);
            var res2 = texHeight / (float)count2;
            // Rows are limited by the end of the spine. With 45 vertebrae, startIdx 40 and count
            // 21, only 5 rows are built.
            var count3 = Mathf.Min(spline.spine.Count - startIdx, count);

            // If there aren't enough vertebrae, return
            if (count3 <= 1)
            {
                return;
            }

            // Generate arrays for the results
            var count4 = count2 + 1;
            // Vertex index of row r, column j is r*count4 + j. For 10 segments and 5 rows that is
            // 55 vertices and 10*4*6 = 240 triangle indices.
            var capacity = (count2 + 1) * count3;
            var newVertices = new Vector3[capacity];
            var normals = new Vector3[capacity];
            var colors = new Color32[capacity];
            var uv = new Vector2[capacity];
            var newTriangles = new int[(count2 * (count3 - 1) * 6)];
            var triangleCount = 0;

            // Go through all the vertebras and create road cross sections
            for (int i = startIdx, startCount = startIdx + count3; i < startCount; i++)
            {
                var vertebra = spline.spine[i];

                // Generate the rib curve
                var ribCurve = new RibCurve(vertebra.leftAlpha, vertebra.rightAlpha, spline.genericPropeties.detailSmooth);

                // Generate cross section points
                for (int j = 0; j <= count2; j++)
                {
                    // Column j runs from -width/2 to +width/2 along the rib, shifted by both
                    // offsets. With width 10, column 0 sits at -5 and column 10 at +5.
                    var point = spline.spine[i].point + spline.spine[i].rib * ((float)j * res2 - (texHeight * 0.5f) + props.offset + vertebra.offset);
                    spline.LevelPoint(ref point, props.bias);
                    // Converts to the tile's local space by removing the road's position and
                    // rotation.
                    newVertices[triangleCount] = worldToLocal * (point - position);
                    // Terrain normals are stored for every mode, but they are applied to the mesh
                    // only in FollowTerrain mode.
                    normals[triangleCount] = Utils.GetTerrainNormal((Vec2)point);

                    // Fraction across the road from 0 to 1. It indexes the rib curve, whose 0..1
                    // value becomes the vertex colour alpha (0..255).
                    float alpha = (float)j / count2;
                    float param = ribCurve.GetValue(alpha);
                    colors[triangleCount] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(param * 255));

                    uv[triangleCount].x = (spline.spine[i].distance / texWidth);
                    // widthScale stretches the texture around the centre. With widthScale 2, v
                    // spans 0.25..0.75 across the ribbon, so the painted band looks half as wide.
                    uv[triangleCount].y = ((alpha - 0.5f) / Mathf.Max(vertebra.widthScale, 0) + 0.5f);

                    // Update the vertex index
                    triangleCount = triangleCount + 1;
                }
            }

            // Connect all the vertices generated with triangles
            {
                // triangleCount is reused here as the index of the top-left vertex of the current
                // quad, starting again at row 0.
                triangleCount = 0;
                var m = 0;
                for (int i = 0, n = count3 - 1; i < n; i++)
                {
                    for (int j = 0; j < count2; j++)
                    {
                        // Use these vertices to determine the two triangles that comprise a rectangle
                        //   A-C
                        //   |\|
                        //   B-D
                        newTriangles[m++] = triangleCount + 1;
                        newTriangles[m++] = triangleCount;
                        newTriangles[m++] = triangleCount + count4 + 1;
                        newTriangles[m++] = triangleCount + count4 + 1;
                        newTriangles[m++] = triangleCount;
                        newTriangles[m++] = triangleCount + count4;

                        // Go to the next vertex
                        triangleCount = triangleCount + 1;
                    }

                    // The last vertex is skipped since otherwise we'd be calculating triangles at h+1
                    triangleCount = triangleCount + 1;
                }

                // Update mesh triangles and calculate the remaining values
                mesh.vertices = newVertices;
                mesh.colors32 = colors;
                mesh.uv = uv;
                mesh.triangles = newTriangles;
                // FollowTerrain meshes take the terrain normals so lighting matches the ground.
                // Other modes derive normals from the triangles.
                if (spline.genericPropeties.verticalType == SplineData.VerticalType.FollowTerrain)
                {
                    mesh.normals = normals;
                }
                else
                {
                    mesh.RecalculateNormals();
                }
                Utils.CalculateMeshTangents(mesh);
                // The argument false keeps the CPU-side copy of the mesh data, so it stays
                // readable after upload.
                mesh.UploadMeshData(false);
            }
        }

        /// <summary>
        /// Builds a terrain-hugging mesh on a 1-unit grid over the parcel's bounds. Each grid
        /// vertex gets road UVs by locating it between the two nearest ribs. Only vertices inside
        /// the road band are kept, and all others are removed after triangulation.
        /// </summary>
        internal void UpdateMeshGridAligned(Road spline, RoadProperties props, int startIdx, int count, Parcel parcel)
        {
            if (mesh)
            {
                mesh.Clear();
            }
            else
            {
                this.CreateMesh(spline);
            }

            // Get texture data to calculate UV mapping and aspect ratio
            var tex = spline.GetComponent<Water>() ? null : props.material ? props.material.mainTexture : null;
            var position = spline.transform.position;
            var worldToLocal = Quaternion.Inverse(spline.transform.rotation);
            var texHeight = tex ? tex.height / 64f : 10;
            var texWidth = tex ? tex.width / 64f : 10;
            texWidth *= (props.width / texHeight);
            texHeight = props.width;

            var xMin = parcel.MinX;
            var zMin = parcel.MinZ;
            var xMax = parcel.MaxX;
            var zMax = parcel.MaxZ;
            // Vertices per grid row. A parcel from 0 to 16 in x and z has 17 per row, 289 vertices
            // and at most 16*16*6 = 1536 indices.
            var vertexRowCount = xMax - xMin + 1;
            var vertexCount = (xMax - xMin + 1) * (zMax - zMin + 1);
            var vertexIndexCount = (xMax - xMin) * (zMax - zMin) * 6;
            var vertices = new List<Vector3>(vertexCount);
            var normals = new List<Vector3>(vertexCount);
            var uv = new List<Vector2>(vertexCount);
            var colors = new List<Color32>(vertexCount);
            var newTriangles = new List<int>(vertexIndexCount);
            var keepVertexActive = new bool[vertexCount];
            var keepIndexActive = new bool[vertexCount];

            // Go through all the vertices generated by the mesh (these vertices are NOT the road vertices)
            var i = 0;
            for (var z = zMin; z <= zMax; z++)
            {
                for (var x = xMin; x <= xMax; x++)
                {
                    var point = new Vector3(x, 0, z);
                    // gridAlignedBias lifts the surface slightly above the terrain it samples.
                    point.y = Utils.GetRawTerrainHeight(point) + gridAlignedBias;
                    vertices.Add(worldToLocal * (point - position));

                    // Find the nearest road vertex
                    int sqrPointIdx = 0;
                    float sqrPointDist = float.MaxValue;
                    // Linear search limited to the vertebrae that reached this parcel (startIdx ..
                    // startIdx+count-1), comparing 3D squared distances.
                    for (int j = startIdx; j < startIdx + count; ++j)
                    {
                        var otherPoint = spline.spine[j].point;
                        var sqrOtherDist = (point - otherPoint).sqrMagnitude;
                        if (sqrOtherDist < sqrPointDist)
                        {
                            sqrPointDist = sqrOtherDist;
                            sqrPointIdx = j;
                        }
                    }

                    // Set the normal
                    var point2 = (Vec2)point;
                    var normal = Utils.GetTerrainNormal(point2);
                    normals.Add(normal);

                    // Cache uvs for later Uv/Color calculation
                    var uvPoint = new Vector2();

                    // The next step is to determine where this point lands across the road and calculate UV & Colors
                    // This determines if this mesh vertex is within bounds for the road mesh
                    var isOutBounds = true;

                    // Project the current point
                    var cSegment = new Segment((Vec2)spline.spine[sqrPointIdx].point, (Vec2)(spline.spine[sqrPointIdx].point + spline.spine[sqrPointIdx].rib));

                    // 'downSegment' and 'upSegment' are the segments that define the lower bound and the upper bound of our rectangle
                    // Those segments are the ribs of the road edges
                    var upSegment = cSegment;
                    var downSegment = cSegment;
                    Segment otherUpSegment;

                    // 'projectSegment' is the segment that defines both the vertex projected position, and the length from south to north
                    // The south and north ends of this segment are along the lower and upper bounds
                    var projectSegment = cSegment;

                    // We have to make sure the segments are valid. This means that we are not using them for point 0 or n because we wouldn't have enough
                    // segments for lower/upper bounds.
                    // We apply a 'reflection' to make it work.
                    if (cSegment.IsPointOnPositiveSide(point2))
                    {
                        // The point lies before the nearest rib, so the rib behind it (idx-1) and
                        // the nearest rib bound the cell. otherUpSegment joins the P1 ends of the
                        // two ribs.
                        if (sqrPointIdx > 0)
                        {
                            upSegment = new Segment((Vec2)spline.spine[sqrPointIdx - 1].point, (Vec2)(spline.spine[sqrPointIdx - 1].point + spline.spine[sqrPointIdx - 1].rib));
                            downSegment = cSegment;
                            otherUpSegment = new Segment(upSegment.P1, downSegment.P1);
                        }
                        else
                        {
                            // Before the first vertebra there is no earlier rib. The index moves
                            // to 1, and the point is projected by mirroring it across the spine
                            // from vertebra 0 to 1. isOutBounds=false keeps such vertices from
                            // being marked active.
                            sqrPointIdx++;

                            isOutBounds = false;
                            otherUpSegment = new Segment((Vec2)spline.spine[sqrPointIdx - 1].point, (Vec2)spline.spine[sqrPointIdx].point);
                            var reflection = otherUpSegment.ReflectPoint(point2);
                            projectSegment = new Segment(point2, reflection);
                        }
                    }
                    else
                    {
                        // The point lies after the nearest rib, so the nearest rib and the next
                        // one bound the cell.
                        if (sqrPointIdx < spline.spine.Count - 1)
                        {
                            upSegment = cSegment;
                            downSegment = new Segment((Vec2)spline.spine[sqrPointIdx + 1].point, (Vec2)(spline.spine[sqrPointIdx + 1].point + spline.spine[sqrPointIdx + 1].rib));

                            otherUpSegment = new Segment(upSegment.P1, downSegment.P1);
                        }
                        else
                        {
                            // Past the last vertebra the cell is taken as the last two vertebrae,
                            // with the same mirroring as at the start.
                            sqrPointIdx--;

                            isOutBounds = false;
                            otherUpSegment = new Segment((Vec2)spline.spine[sqrPointIdx].point, (Vec2)spline.spine[sqrPointIdx + 1].point);
                            var reflection = otherUpSegment.ReflectPoint(point2);
                            projectSegment = new Segment(point2, reflection);
                        }
                    }

                    // Determine where this point projects across the road
                    if (isOutBounds)
                    {
                        Vec2 interpointDown;
                        // The two rib lines meet on the inner side of a bend. The line from the
                        // point to that meeting point crosses otherUpSegment where this point sits
                        // along the road. When the ribs report no intersection, the mirror image
                        // across otherUpSegment is used instead.
                        if (upSegment.LineIntersection(downSegment, out interpointDown))
                        {
                            // intersection found
                            projectSegment = new Segment(point2, interpointDown);
                        }
                        else
                        {
                            // no intersection found, painting outside the mesh
                            var reflectedpoint = otherUpSegment.ReflectPoint(point2);
                            projectSegment = new Segment(point2, reflectedpoint);
                        }
                    }

                    // From now we use all the segments. The main objective is to calculate the UVs and Colors

                    if (!projectSegment.LineIntersection(otherUpSegment, out var interpointUp))
                    {
                        return;
                    }

                    // The result serves as the blend factor between the two bounding vertebrae.
                    // Its distances are lerped unclamped to give the along-road UV.
                    float interpointu = otherUpSegment.WhereIsPointOnSegment(interpointUp);
                    var interpoint2 = new Segment(point2, interpointUp);

                    // Distance from the point to its crossing on the spine, which is its distance
                    // across the road.
                    var interpointlength = interpoint2.SegmentLength;

                    // Lerp UVs across the specific road segment we're in
                    if (cSegment.IsPointOnPositiveSide(point2) && sqrPointIdx > 0)
                    {
                        // The vertebra pair picked here is the same pair that built
                        // otherUpSegment, including the shifted index at either end of the spine.
                        uvPoint.x = Mathf.LerpUnclamped(spline.spine[sqrPointIdx - 1].distance, spline.spine[sqrPointIdx].distance, interpointu);
                        uvPoint.x = uvPoint.x / texWidth;
                    }
                    else
                    {
                        uvPoint.x = Mathf.LerpUnclamped(spline.spine[sqrPointIdx].distance, spline.spine[sqrPointIdx + 1].distance, interpointu);
                        uvPoint.x = uvPoint.x / texWidth;
                    }

                    // Across-road UV in units of the road width. A point 3 units from the centre
                    // of a 10-unit road gives 0.3, and after the sign and the +0.5 shift below it
                    // lands at 0.2 or 0.8.
                    uvPoint.y = interpointlength / texHeight;

                    // The sign tells which side of the centre line the point is on, judged by its
                    // direction against the rib.
                    if (Vec2.Dot(upSegment.Direction, interpoint2.Direction) > 0)
                        uvPoint.y = -uvPoint.y;

                    uvPoint.y = uvPoint.y + 0.5f; // Move the road to the middle

                    // origUv keeps the position before widthScale is applied, so the opacity
                    // follows the real road edges while only the texture is stretched.
                    var origUv = uvPoint;
                    var vertebra = spline.spine[sqrPointIdx];
                    uvPoint.y = uvPoint.y - 0.5f; // Center the Uv
                    uvPoint.y = uvPoint.y / Mathf.Max(vertebra.widthScale, 0);
                    uvPoint.y = uvPoint.y + 0.5f; // Restore

                    // Generate the rib curve
                    var ribCurve = new RibCurve(vertebra.leftAlpha, vertebra.rightAlpha, spline.genericPropeties.detailSmooth);
                    // The opacity comes from the nearest vertebra's blended alphas, evaluated at
                    // the unscaled across-road position.
                    var param = ribCurve.GetValue(origUv.y);

                    // A vertex is kept when its scaled v lies in 0..1. With widthScale 2 that is
                    // an unscaled v of -0.5..1.5, a band twice the road width.
                    if (isOutBounds && uvPoint.y >= 0 && uvPoint.y <= 1)
                    {
                        keepVertexActive[i] = true;
                    }

                    uv.Add(uvPoint);
                    colors.Add(new Color32(255, 255, 255, (byte)Mathf.RoundToInt(param * 255)));

                    ++i;
                }
            }

            // Triangulate the mesh
            i = 0;
            // i is the lower-left vertex of cell (x, z). The extra ++i after each row skips the
            // last column, which starts no cell.
            for (var z = zMin; z < zMax; z++)
            {
                for (var x = xMin; x < xMax; x++)
                {
                    // A cell is emitted if any of its four corners is active, so the band edge is
                    // covered by whole grid cells.
                    if (keepVertexActive[i] || keepVertexActive[i + 1] || keepVertexActive[i + vertexRowCount] || keepVertexActive[i + vertexRowCount + 1])
                    {
                        newTriangles.Add(i + 1);
                        newTriangles.Add(i);
                        newTriangles.Add(i + vertexRowCount + 1);
                        newTriangles.Add(i + vertexRowCount + 1);
                        newTriangles.Add(i);
                        newTriangles.Add(i + vertexRowCount);

                        keepIndexActive[i] = true;
                        keepIndexActive[i + 1] = true;
                        keepIndexActive[i + vertexRowCount] = true;
                        keepIndexActive[i + vertexRowCount + 1] = true;
                    }

                    ++i;
                }

                ++i;
            }

            // Walks backwards so that removing a vertex does not move the indices still to be
            // checked. Triangle indices above a removed vertex are shifted down by one.
            i = vertices.Count - 1;
            for (; i >= 0; --i)
            {
                if (!keepIndexActive[i])
                {
                    vertices.RemoveAt(i);
                    normals.RemoveAt(i);
                    uv.RemoveAt(i);
                    colors.RemoveAt(i);

                    // Cost is vertices × indices. Removed vertices are not used by any triangle,
                    // so only higher indices change.
                    for (var k = 0; k < newTriangles.Count; ++k)
                    {
                        if (newTriangles[k] >= i)
                            newTriangles[k]--;
                    }
                }
            }

            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uv.ToArray();
            mesh.colors32 = colors.ToArray();
            mesh.triangles = newTriangles.ToArray();

            Utils.CalculateMeshTangents(mesh);
            mesh.UploadMeshData(false);
        }
    }

    /// <summary>
    /// Height in world units that grid-aligned vertices sit above the raw terrain height.
    /// </summary>
    private const float gridAlignedBias = 0.02f;
    /// <summary>
    /// While true, UpdateMesh uses spline-aligned tiles even in FollowTerrain mode.
    /// </summary>
    private bool dragging;
    Material material;
    Material materialClone;

    /// <summary>
    /// Rebuilds spine from the current RoadNode children. With fewer than 2 nodes the spine stays
    /// empty and UpdateMesh builds nothing.
    /// </summary>
    void UpdateSpine()
    {
        spine.Clear();

        // Determine the total amount of work and work-per-vertex
        var nodeCount = GetNodeCount();
        if (nodeCount < 2)
        {
            return;
        }

        // A resolution of 0 or below falls back to 1 unit per sample.
        var splineResolution = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1;
        // These locals seed the sliding window that InsertVertebra shifts by one node per call.
        // After the first shift, p0 is node 0, p1 is node 1 and pNext is node 2.
        var cPrev = Vector3.zero;
        var c0 = GetNode(0).position;
        var cPrev3 = cPrev;
        var c3 = GetNode(1).position;

        // Determine length of each overall section
        float sectionLength0 = (c0 - cPrev).magnitude;
        float sectionLengthPrev = sectionLength0;
        float sectionLength1 = (c3 - c0).magnitude;

        float splineDistance = 0f;

        // Update spline vertices
        for (int i = 0; i < nodeCount - 1; i++)
        {
            // Each call appends the samples of the segment from node i to node i+1. Only the last
            // segment also appends a sample at t=1.
            InsertVertebra(i, nodeCount, splineResolution, ref cPrev, ref c0, ref cPrev3, ref c3, ref sectionLength0, ref sectionLengthPrev, ref sectionLength1, ref splineDistance);
        }

        // Interpolate widthScales from node to node
        var vertebra0 = new Vertebra();
        var vertebra1 = new Vertebra();

        var spineVertCount = spine.Count;
        var index0 = -1;
        var index1 = -1;
        var startDist = 0.0f;
        var lenInv = 0.0f;

        // Pass two blends offset, alphas and widthScale along each segment. Each node's first
        // vertebra keeps its own values, and the vertebrae after it are lerped toward the next
        // node's first vertebra by distance.
        for (int i = 0; i < spineVertCount; ++i)
        {
            var vertebra = spine[i];
            // A new nodeIndex marks the start of a segment. The inner loop finds the first
            // vertebra of the next node to serve as the blend target.
            if (vertebra.nodeIndex > index0)
            {
                var vert = spine[i];
                index0 = vert.nodeIndex;
                var vertPos = spine[i];
                startDist = vertPos.distance;
                vertebra0 = spine[i];
                index1 = index0 + 1;
                for (int j = i; j < spineVertCount; ++j)
                {
                    var innerVert = spine[j];
                    if (innerVert.nodeIndex == index1)
                    {
                        var vert2 = spine[j];
                        // lenInv holds the distance between the two node vertebrae and is used as
                        // the divisor below.
                        lenInv = vert2.distance - spine[i].distance;
                        vertebra1 = spine[j];
                        break;
                    }
                }
            }
            else
            {
                var vert = spine[i];
                // Example: node vertebrae at distances 0 and 20, with widthScales 1 and 3. A
                // vertebra at distance 5 gets t = 0.25 and widthScale 1.5.
                float t = (vert.distance - startDist) / lenInv;
                var tempSpine = spine[i];
                tempSpine.offset = Mathf.Lerp(vertebra0.offset, vertebra1.offset, t);
                tempSpine.leftAlpha = Mathf.Lerp(vertebra0.leftAlpha, vertebra1.leftAlpha, t);
                tempSpine.rightAlpha = Mathf.Lerp(vertebra0.rightAlpha, vertebra1.rightAlpha, t);
                tempSpine.widthScale = Mathf.Lerp(vertebra0.widthScale, vertebra1.widthScale, t);
                spine[i] = tempSpine;
            }
        }
    }

    /// <summary>
    /// Iterates from the end because DestroyImmediate removes the child at once and shifts later
    /// child indices.
    /// </summary>
    void Cleanup()
    {
        // Tiles that are not tracked by the renderer list (for example after a reload) are removed.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i).gameObject;
            // Only "RoadTile" children without a RoadNode qualify, so road nodes are never removed
            // here.
            if (child.name == "RoadTile" && !child.GetComponent<RoadNode>() && !Renderers.Exists(r => r.container == child))
            {
                DestroyImmediate(child);
            }
        }
    }

    /// <summary>
    /// Applies the queue and flags from material onto materialClone, using the configured layer.
    /// </summary>
    private void SetMaterialFlags()
    {
        SetMaterialFlags(material, materialClone, genericPropeties.layer);
    }

    /// <summary>
    /// The queue starts at 2451, just past Unity's AlphaTest queue of 2450. Layer 3 gives 2454, and
    /// higher layers draw later, over lower ones.
    /// </summary>
    public static void SetMaterialFlags(Material src, Material dest, int layer)
    {
        // Render road right after alpha-tested geometry
        dest.renderQueue = 2451 + layer;

        // Apply Kite-specific flags
        if (src.shader.name.StartsWith("Kite Standard"))
        {
            // Only the src shader's name is checked. The property and the keyword are set on dest.
            dest.SetFloat("_SnowFade", 0f);
            dest.EnableKeyword("_CLAMP_V");
        }
    }

    /// <summary>
    /// Mutable pair that records the first (First) and last (Second) vertebra index that touched a
    /// parcel.
    /// </summary>
    class Tuple
    {
        public Tuple(int first, int second)
        {
            this.First = first;
            this.Second = second;
        }

        public int First
        {
            get; set;
        }

        public int Second
        {
            get; set;
        }
    }

    /// <summary>
    /// Cleanup runs first so stale tiles go even when the spine is too short to build anything.
    /// </summary>
    void UpdateMesh()
    {
        Cleanup();

        // Determine the total amount of work and work-per-vertex
        if (spine.Count < 2)
        {
            // With under 2 vertebrae the current tiles are left as they are.
            return;
        }

        if (genericPropeties.verticalType == SplineData.VerticalType.FollowTerrain && !dragging)
        {
            // Parcels are gathered per vertebra by testing the line between its two road edges
            // against every parcel in the index rectangle between the edges' parcels.
            var grid = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.roadParcelGrid;
            var selectedParcels = new Dictionary<Parcel, Tuple>();

            var width = genericPropeties.width;
            for (var i = 0; i < spine.Count; i++)
            {
                // The two road edges at this vertebra, half the width to each side along the rib.
                var pA = spine[i].point + spine[i].rib * width / 2;
                var pP = (Vec2)pA;
                var cA = grid.GetParcelOfPoint(pP);

                var mA = spine[i].point - spine[i].rib * width / 2;
                var mP = (Vec2)mA;
                var cM = grid.GetParcelOfPoint(mP);

                var xMin = Mathf.Min(cA.gridPositionX, cM.gridPositionX);
                var xMax = Mathf.Max(cA.gridPositionX, cM.gridPositionX);
                var zMin = Mathf.Min(cA.gridPositionZ, cM.gridPositionZ);
                var zMax = Mathf.Max(cA.gridPositionZ, cM.gridPositionZ);

                for (var x = xMin; x <= xMax; ++x)
                {
                    for (var z = zMin; z <= zMax; ++z)
                    {
                        var c = grid.GetParcelByIndex(x, z);

                        var segment = new Segment(pP, mP);

                        // sameSide means every corner is on the positive side, and otherSide means
                        // at least one is. Both are true only when the edge line splits the
                        // parcel's corners.
                        var sameSide = segment.IsPointOnPositiveSide(new Vec2(c.MinX, c.MinZ)) &&
                                            segment.IsPointOnPositiveSide(new Vec2(c.MinX, c.MaxZ)) &&
                                            segment.IsPointOnPositiveSide(new Vec2(c.MaxX, c.MinZ)) &&
                                            segment.IsPointOnPositiveSide(new Vec2(c.MaxX, c.MaxZ));
                        var otherSide = segment.IsPointOnPositiveSide(new Vec2(c.MinX, c.MinZ)) ||
                                        segment.IsPointOnPositiveSide(new Vec2(c.MinX, c.MaxZ)) ||
                                        segment.IsPointOnPositiveSide(new Vec2(c.MaxX, c.MinZ)) ||
                                        segment.IsPointOnPositiveSide(new Vec2(c.MaxX, c.MaxZ));

                        if (!sameSide && otherSide)
                        {
                            // Later vertebrae overwrite Second, so the pair ends as the first and
                            // last hit. Hits at 4 and 9 give a range of 6 vertebrae.
                            if (selectedParcels.ContainsKey(c))
                            {
                                selectedParcels[c].Second = i;
                            }
                            else
                            {
                                selectedParcels.Add(c, new Tuple(i, i));
                            }
                        }
                    }
                }
            }

            var totalCount = selectedParcels.Count;
            // Renderers beyond the number of parcels are destroyed from the end. The rest are
            // reused in dictionary order, so a tile may switch parcels between updates.
            for (var i = Renderers.Count - 1; i >= totalCount; --i)
            {
                Renderers[i].Destroy();
                Renderers.RemoveAt(i);
            }

            var rId = 0;
            foreach (var pair in selectedParcels)
            {
                if (Renderers.Count < rId + 1)
                {
                    Renderers.Add(new RoadRenderer());
                }

                Renderers[rId++].UpdateMeshGridAligned(this, genericPropeties, pair.Value.First,
                    pair.Value.Second - pair.Value.First + 1, pair.Key);
            }
        }
        else
        {
            // Vertebrae per tile. With maxSegmentLength 20 and resolution 1 that is 20, and 45
            // vertebrae need ceil(45/20) = 3 tiles.
            var recommendedSplitVertexCount =
                maxSegmentLength != 0 ? (int)(maxSegmentLength / (genericPropeties.resolution > 0 ? genericPropeties.resolution : 1)) : spine.Count;
            var recommendedBatchCount = maxSegmentLength != 0
                ? Mathf.CeilToInt((float)spine.Count / (float)recommendedSplitVertexCount)
                : 1;

            var totalCount2 = recommendedBatchCount;
            for (var i = Renderers.Count - 1; i >= totalCount2; --i)
            {
                Renderers[i].Destroy();
                Renderers.RemoveAt(i);
            }

            var rId2 = 0;

            for (var i = 0; i < recommendedBatchCount; ++i)
            {
                if (Renderers.Count < i + 1)
                {
                    Renderers.Add(new RoadRenderer());
                }

                // Each tile takes one extra vertebra, so neighbouring tiles share a row and leave
                // no gap. Starts are 0, 20 and 40, and the last tile is trimmed to the 5 vertebrae
                // that remain.
                Renderers[i].UpdateMeshSplineAligned(this, genericPropeties, rId2, recommendedSplitVertexCount + 1);

                rId2 += recommendedSplitVertexCount;
            }
        }
    }

    /// <summary>
    /// Appends the samples for segment i (node i to node i+1). The ref arguments carry the node
    /// window, the segment lengths and the running distance from one call to the next.
    /// </summary>
    private void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1,
        ref Vector3 pPrev, ref Vector3 pNext, ref float length01, ref float lengthPrev, ref float lengthNext, ref float splineDistance)
    {
        // Shifts the window one node forward. Past the last node, pNext becomes zero, and the end
        // tangent is then replaced below.
        pPrev = p0;
        p0 = p1;
        p1 = pNext;
        pNext = i < pointCount - 2 ? GetNode(i + 2).position : Vector3.zero;

        lengthPrev = length01;
        length01 = lengthNext;

        // Length from node i+1 to node i+2, used to scale the next tangent.
        lengthNext = (pNext - p1).magnitude;

        // Interior tangents span the neighbouring nodes, scaled by this segment's share of the two
        // chord lengths. This is a chord-length-weighted Catmull-Rom style tangent.
        var T0 = (i <= 0) ? p1 - p0 : (p1 - pPrev) * length01 / (lengthPrev + length01);
        var T1 = (i >= pointCount - 2) ? p1 - p0 : (pNext - p0) * length01 / (length01 + lengthNext);

        // The first tangent is T1 mirrored across the segment direction. If the segment runs along
        // x and T1 = (1,0,1), T0 becomes (1,0,-1).
        if (i == 0)
        {
            T0 = -Vector3.Reflect(T1, (p1 - p0).normalized);
        }

        // The last segment mirrors T0 the same way. With only two nodes both tangents equal p1-p0,
        // which gives a straight line.
        if (i == pointCount - 2)
        {
            T1 = -Vector3.Reflect(T0, (p1 - p0).normalized);
        }

        // Interpolate vertices
        int count = Mathf.Max(Mathf.RoundToInt(length01 / resolution), 1);
        // Example: a 25-unit segment at resolution 1 gives 25 samples at t = 0, 0.04, …, 0.96.
        // Only the last segment adds t = 1.
        float even = 1.0f / count;

        // Look for node
        RoadNode node = GetNode(i).GetComponent<RoadNode>();

        // Build dynamic shape
        for (int j = 0, n = (i < pointCount - 2) ? count : count + 1; j < n; j++)
        {
            // Every sample in this segment carries node i's RoadNode values until UpdateSpine
            // blends them.
            float t = j * even;

            var ps = Hermit(p0, p1, T0, T1, t);
            var pdst = Hermit(p0, p1, T0, T1, t + even);
            // The derivative gives the tangent whose cross product with up forms the rib.
            var deriv = HermitDeriv(p0, p1, T0, T1, t).normalized;

            // Calc Ribs
            Vector3 sidepoint = Vector3.Cross(Vector3.up, deriv);

            // Each sample stores the distance reached before it, so the first vertebra of the road
            // has distance 0.
            spine.Add(new Vertebra(i, ps, sidepoint, splineDistance, node));

            // Adds the chord to the next sample as an approximation of the arc length.
            splineDistance += (pdst - ps).magnitude;
        }

        // Assign end vertebra spline data for node interpolation
        if (i == pointCount - 2)
        {
            // The final vertebra is retagged as the last node with that node's values, so blending
            // in UpdateSpine has an end point.
            var sp1 = GetNode(i + 1).GetComponent<RoadNode>();
            var vert = spine[spine.Count - 1];
            vert.nodeIndex = pointCount - 1;

            if (sp1 != null)
            {
                vert.offset = sp1.nodeProperties.offset;
                vert.leftAlpha = sp1.nodeProperties.leftAlpha;
                vert.rightAlpha = sp1.nodeProperties.rightAlpha;
                vert.widthScale = sp1.nodeProperties.widthScale;
            }

            spine[spine.Count - 1] = vert;
        }
    }

    /// <summary>
    /// Tiles indexed by slot. UpdateMesh grows, trims and reuses them, and Cleanup keeps only
    /// children listed here.
    /// </summary>
    private List<RoadRenderer> Renderers = new List<RoadRenderer>();
}
