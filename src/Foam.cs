/*
 * Turns a chain of child nodes that carry a FoamNode into a flat, semi-transparent strip mesh.
 * UpdateSpine fits a Hermite curve through the node positions and samples it into the spine list.
 * Each sample holds a point, a sideways rib vector, the distance travelled along the curve and
 * node settings blended between neighbouring nodes. UpdateMesh cuts the spine into tiles of about
 * maxSegmentLength and keeps one FoamRenderer per tile. Each renderer lays a row of vertices
 * across every sample it covers, with vertex alpha shaped by a RibCurve. UpdateMesh reads the
 * spine, so UpdateSpine has to run first after the nodes change.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

[ExecuteInEditMode]
public class Foam : MonoBehaviour
{
    [System.Serializable]
    public class FoamProperties
    {
        public float resolution;
        public float detailSmooth;
        public Material material;
        public int layer;
        public float width;
        public float offset;
        public float bias;
        public bool left;
    }

    const float gridAlignedBias = 0.02f;

    /// <summary>
    /// One sample of the curve: rib is the horizontal direction across the strip and distance is
    /// the length travelled from the first node. Without a FoamNode both alphas default to 1, which
    /// makes the RibCurve zero across the whole width; FoamNode's own defaults of 0 give full alpha
    /// instead.
    /// </summary>
    struct Vertebra {
        internal int       nodeIndex;
        internal Vector3   point;
        internal Vector3   rib;
        internal float     distance;
        internal float     offset;
        internal float     leftAlpha;
        internal float     rightAlpha;
        internal float     widthScale;
        
        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, FoamNode nodeInfo) {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;
            offset = 0.0f;
            leftAlpha = 1.0f;
            rightAlpha = 1.0f;
            widthScale = 1.0f;
            if (nodeInfo) {
                offset = nodeInfo.nodeProperties.offset;
                leftAlpha = nodeInfo.nodeProperties.leftAlpha;
                rightAlpha = nodeInfo.nodeProperties.rightAlpha;
                widthScale = nodeInfo.nodeProperties.widthScale;
            }
        }
    }

    /// <summary>
    /// Piecewise-linear alpha profile across the strip, with param 0 at one edge and 1 at the
    /// other. leftAlpha is where full alpha starts from the 0 edge, rightAlpha is measured back
    /// from the 1 edge, and smooth is the length of the ramp down to zero. Example with 0.3, 0.3
    /// and smooth 0.2: the points are (0,0), (0.1,0), (0.3,1), (0.7,1), (0.9,0) and (1,0), so param
    /// 0.2 gives 0.5.
    /// </summary>
    struct RibCurve {
        List<Vector2> points;

        internal RibCurve(float leftAlpha, float rightAlpha, float smooth) {
            points = new List<Vector2>();
            rightAlpha = 1.0f - rightAlpha;
            float lt = leftAlpha - smooth;
            float rt = rightAlpha + smooth;

            if (leftAlpha > 0.0f)
                points.Add(new Vector2(0.0f, 0.0f));

            // The two ranges meet or cross, so the plateau shrinks to one peak at their midpoint.
            // Its height falls from 1 to 0 as the overlap grows to half of smooth.
            if (leftAlpha >= rightAlpha) {
                float middepth = 1.0f - Mathf.Clamp(2.0f*(leftAlpha - rightAlpha)/smooth, 0.0f, 1.0f);
                float pmid = 0.5f*(leftAlpha + rightAlpha);
                if (lt > 0.0f && lt < pmid)
                    points.Add(new Vector2(lt, 0.0f));
                points.Add(new Vector2(pmid, middepth));
                if (rt < 1.0f && rt > pmid)
                    points.Add(new Vector2(rt, 0.0f));
            } else {
                if (lt > 0.0f)
                    points.Add(new Vector2(lt, 0.0f));
                points.Add(new Vector2(leftAlpha, 1.0f));
                points.Add(new Vector2(rightAlpha, 1.0f));
                if (rt < 1.0f)
                    points.Add(new Vector2(rt, 0.0f));
            }
            if (rightAlpha < 1.0f)
                points.Add(new Vector2(1.0f, 0.0f));
        }

        /// <summary>
        /// Walks the points left to right to find the first one at or past param, then interpolates
        /// linearly from the point before it. A param beyond the last point gives 0. The
        /// constructor always adds the peak or plateau points, so points[0] exists.
        /// </summary>
        internal float GetValue(float param) {
            Vector2 c, n;
            c = points[0];
            for (int i = 1, count = points.Count; i < count; ++i) {
                n = points[i];
                if (param <= n.x) {
                    float t = (param - c.x)/(n.x - c.x);
                    return Mathf.Lerp(c.y, n.y, t);
                } else
                    c = points[i];
            }
            return 0;
        }
    }

    /// <summary>
    /// Owns one tile of the strip: a hidden child GameObject named FoamTile with its own mesh,
    /// created on the first update and removed by Destroy. Cleanup relies on that name and the
    /// HideInHierarchy flag to find leftover tiles.
    /// </summary>
    class FoamRenderer {
        internal GameObject container;
        internal MeshFilter meshFilter;
        internal MeshRenderer meshRenderer;
        internal Mesh mesh;

        internal void Destroy() {
            if (container)
                DestroyImmediate(container);
        }

        void CreateMesh(Foam spline) {
            container = new GameObject("FoamTile");
            container.transform.parent = spline.gameObject.transform;
            container.layer = spline.gameObject.layer;
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;
            mesh = new Mesh();
            mesh.name = "FoamTileMesh";
            meshFilter = container.AddComponent<MeshFilter>();
            meshFilter.mesh = mesh;
            meshRenderer = container.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.sharedMaterial = spline.genericPropeties.material;
        }

        /// <summary>
        /// Rebuilds the mesh from count spine samples starting at startIdx, clamped to the samples
        /// that remain. Each sample becomes a rib of segments+1 vertices across the width, and
        /// consecutive ribs are joined by two triangles per segment.
        /// </summary>
        internal void UpdateMeshSplineAligned(Foam spline, FoamProperties props, int startIdx, int count) {
            if (mesh)
                mesh.Clear();
            else
                CreateMesh(spline);

            Vector3 pos = spline.transform.position;
            Quaternion invRot = Quaternion.Inverse(spline.transform.rotation);

            // shadow_width ends up equal to props.width: a width of 6 gives 5*(6/5) = 6, so uv.x
            // advances by one for each strip width of distance.
            float width = 5, shadow_width = 5;
            shadow_width *= props.width/width;
            width = props.width;

            float segment_length = Mathf.Max(spline.genericPropeties.resolution, 1);
            // With width 6 and resolution 1 this gives 6 segments of 1 unit. A resolution below 1
            // is treated as 1, and at least one segment is kept.
            int segments = Mathf.Max(Mathf.RoundToInt(width/segment_length), 1);
            float index_step = width/segments;

            int splineCount = Mathf.Min(spline.spine.Count - startIdx, count);
            // Fewer than two samples cannot form a quad, so the mesh is left cleared.
            if (splineCount <= 1)
                return;

            int       ribVertexCount = segments + 1;
            int       vertexCount = ribVertexCount*splineCount;
            int       triplesCount = segments*(splineCount - 1)*6;
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals  = new Vector3[vertexCount];
            Color32[] colors   = new Color32[vertexCount];
            Vector2[] uvs      = new Vector2[vertexCount];
            int[]     triples  = new int[triplesCount];
            
            int vertexIndex = 0;
            for (int i = startIdx, n = startIdx + splineCount; i < n; ++i) {
                Vertebra v = spline.spine[i];
                var ribCurve = new RibCurve(v.leftAlpha, v.rightAlpha, spline.genericPropeties.detailSmooth);
                for (int r = 0; r <= segments; ++r) {
                    // Offsets run from -width/2 to +width/2 around the sample, shifted by the tile
                    // offset and the blended per-sample offset. With width 6 and no offsets, r =
                    // 0..6 gives -3..3.
                    Vector3 vert_ws = spline.spine[i].point + spline.spine[i].rib*(r*index_step - width/2 + props.offset + v.offset);
                    // Setting every vertex to the spline's height plus bias keeps the strip level
                    // whatever the node heights are.
                    spline.LevelPoint(ref vert_ws, props.bias);
                    // Stored relative to the spline's position and rotation, which matches the
                    // container's zero local position and identity rotation; scale is not removed.
                    vertices[vertexIndex] = invRot*(vert_ws - pos);
                    normals[vertexIndex] = Utils.GetTerrainNormal(vert_ws);
                    float param = (float)r/segments;
                    float alpha = ribCurve.GetValue(param);
                    colors[vertexIndex] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha*255));
                    uvs[vertexIndex].x = spline.spine[i].distance/shadow_width;
                    // widthScale stretches v around 0.5: with widthScale 2, param 0 and 1 map to
                    // 0.25 and 0.75.
                    float v_param = (param - 0.5f)/Mathf.Max(v.widthScale, 0.0f) + 0.5f;
                    uvs[vertexIndex].y = v_param;
                    vertexIndex++;
                }
            }
                
            vertexIndex = 0;
            // The quad for segment p between ribs i and i+1 uses vertices k, k+1, k+ribVertexCount
            // and k+ribVertexCount+1. With 6 segments the first quad is 0, 1, 7, 8.
            for (int i = 0, triIdx = 0; i < splineCount - 1; ++i) {
                for (int p = 0; p < segments; p++) {
                    triples[triIdx++] = vertexIndex + 1;
                    triples[triIdx++] = vertexIndex;
                    triples[triIdx++] = vertexIndex + ribVertexCount + 1;
                    triples[triIdx++] = vertexIndex + ribVertexCount + 1;
                    triples[triIdx++] = vertexIndex;
                    triples[triIdx++] = vertexIndex + ribVertexCount;
                    vertexIndex++;
                }
                // Skips the last vertex of the rib, which starts no quad, so vertexIndex lands on
                // the first vertex of the next rib.
                vertexIndex++;
            }
            
            mesh.vertices = vertices;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = triples;
 
            mesh.RecalculateNormals();
            Utils.CalculateMeshTangents(mesh);
            // Passing false keeps the CPU copy of the mesh, so the same mesh can be cleared and
            // refilled on the next update.
            mesh.UploadMeshData(false);
        }
    }

    private Material material;
    public FoamProperties genericPropeties = new FoamProperties();
    /// <summary>
    /// Curve samples in order from the first node to the last, rebuilt by UpdateSpine and read by
    /// each FoamRenderer over an index range.
    /// </summary>
    private List<Vertebra> spine = new List<Vertebra>();

    [HideInInspector]
    public float   SPLINE_SUBDIVISION = 10.0f;
    /// <summary>
    /// Length of one tile. UpdateMesh divides it by resolution to get samples per tile; a value of
    /// 0 puts the whole spine in one tile.
    /// </summary>
    internal float maxSegmentLength   = 20.0f;

    Foam() {
        genericPropeties.resolution = 1;
        genericPropeties.detailSmooth = 0.2f;
        genericPropeties.width = 6;
        genericPropeties.bias = 0.01f;
    }

    /// <summary>
    /// Uniform Catmull-Rom between p1 and p2: t = 0 returns p1 and t = 1 returns p2.
    /// </summary>
    Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
        return (p1*2.0f + (-p0 + p2)*t + (p0*2.0f - p1*5.0f + p2*4.0f - p3)*(t*t) + (-p0 + p1*3.0f - p2*3.0f + p3)*(t*t*t))*0.5f;
    }

    /// <summary>
    /// Cubic Hermite curve from p0 (t = 0) to p1 (t = 1) with tangents m0 and m1. HermitDeriv is
    /// its derivative in t, which gives the curve direction.
    /// </summary>
    Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        float tt = t*t, ttt = tt*t;
        return (2*ttt - 3*tt + 1)*p0 + (ttt - 2*tt + t)*m0 + (-2*ttt + 3*tt)*p1 + (ttt - tt)*m1;
    }

    Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        float tt = t*t;
        return (6*tt - 6*t)*p0 + (3*tt - 4*t + 1)*m0 + (-6*tt + 6*t)*p1 + (3*tt - 2*t)*m1;
    }

    /// <summary>
    /// Returns the nodeIndex-th child that has a FoamNode; other children are skipped.
    /// </summary>
    Transform GetNode(int nodeIndex) {
        for (int i = 0, count = transform.childCount; i < count; ++i) {
            Transform child = transform.GetChild(i);
            if (child.gameObject.GetComponent<FoamNode>() && nodeIndex-- == 0)
                return child;
        }
        return null;
    }

    /// <summary>
    /// Counts only children with a FoamNode, the same children GetNode indexes, and returns 0 if
    /// the transform is gone.
    /// </summary>
    int GetNodeCount() {
        if (!transform)
            return 0;
        int count = 0;
        for (int i = 0, n = transform.childCount; i < n; ++i) {
            var child = transform.GetChild(i);
            if (child.gameObject.GetComponent<FoamNode>())
                count++;
        }
        return count;
    }

    /// <summary>
    /// Extrapolates a point past the last node by mirroring the second-to-last one: nodes at
    /// (1,0,0) and (4,0,0) give (7,0,0). A single node gives a point resolution units to its left,
    /// and no nodes gives the object's own position.
    /// </summary>
    private Vector3 CalculateTail() {
        int nodes = GetNodeCount();
        if (nodes > 1) {
            return 2.0f*GetNode(nodes - 1).position - GetNode(nodes - 2).position;
        }
        if (nodes == 1) {
            return GetNode(0).position + Vector3.left*genericPropeties.resolution;
        }
        return transform.position;
    }

    /// <summary>
    /// Only y changes: it is set to the spline's height plus bias.
    /// </summary>
    internal void LevelPoint(ref Vector3 point, float bias) {
        point.y = transform.position.y + bias;
    }
    
    void Start() {}
    void Update() {}
    
    /// <summary>
    /// Builds the samples for the segment from node i to node i+1. The ref arguments are a sliding
    /// window kept by UpdateSpine: each call shifts p0, p1 and pnext one node forward and loads
    /// node i+2, together with the matching segment lengths and the running distance.
    /// </summary>
    void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev, ref Vector3 pnext, ref float l01, ref float lprev, ref float lnext, ref float distance) {
        pprev = p0;
        p0 = p1;
        p1 = pnext;
        pnext = (i < pointCount - 2) ? GetNode(i + 2).position : Vector3.zero;
        lprev = l01;
        l01 = lnext;
        lnext = (pnext - p1).magnitude;
        Vector3 b0, b1;
        // Each tangent is the chord across the neighbouring nodes, scaled by this segment's share
        // of the combined length, so a short segment beside a long one gets a proportionally short
        // tangent.
        b0 = (i > 0) ? (p1 - pprev)*l01/(lprev + l01) : (p1 - p0);
        b1 = (i < pointCount - 2) ? (pnext - p0)*l01/(l01 + lnext) : (p1 - p0);
        // An end has no neighbour, so its tangent mirrors the other tangent about the segment
        // direction: the part along the segment is kept and the sideways part is flipped. With
        // only two nodes both tangents become p1 - p0 and the segment is straight.
        if (i == 0) {
            b0 = -Vector3.Reflect(b1, (p1 - p0).normalized);
        }
        
        if (i == pointCount - 2) {
            b1 = -Vector3.Reflect(b0, (p1 - p0).normalized);        
        }
    
        // A segment shorter than resolution/2 still gets one part, so param stays finite.
        int parts = Mathf.Max(Mathf.RoundToInt(l01/resolution), 1);
        float param = 1.0f/parts;
        
        var nodeInfo = GetNode(i).GetComponent<FoamNode>();
        
        // Inner segments stop before t = 1 because the next segment starts there; the last segment
        // takes one more sample so the final node is included. A length of 10 at resolution 1
        // gives 10 samples, or 11 on the last segment.
        for(int j = 0, jcount = (i < pointCount - 2)? parts : parts + 1; j < jcount; ++j) {
            float t = j*param;
            Vector3 tan1 = Hermit(p0, p1, b0, b1, t);
            Vector3 tan2 = Hermit(p0, p1, b0, b1, t + param);
            Vector3 dir = HermitDeriv(p0, p1, b0, b1, t).normalized;
            // Crossing with up gives a horizontal vector perpendicular to the curve direction,
            // which serves as the rib across the strip.
            Vector3 left = Vector3.Cross(Vector3.up, dir);
            spine.Add(new Vertebra(i, tan1, left, distance, nodeInfo));
            // distance grows by the straight chord to the next sample, not by the exact arc.
            distance += (tan2 - tan1).magnitude;
        }

        // The last sample sits on the final node, so it gets that node's index and settings.
        // UpdateSpine needs it as the end point when it blends the last segment.
        if (i == pointCount - 2) {
            var nextInfo = GetNode(i + 1).GetComponent<FoamNode>();
            var vertebra = spine[spine.Count - 1];
            vertebra.nodeIndex = pointCount - 1;
            if (nextInfo != null) {
                vertebra.offset = nextInfo.nodeProperties.offset;
                vertebra.leftAlpha = nextInfo.nodeProperties.leftAlpha;
                vertebra.rightAlpha = nextInfo.nodeProperties.rightAlpha;
                vertebra.widthScale = nextInfo.nodeProperties.widthScale;
            }
            spine[spine.Count - 1] = vertebra;
        }
    }

    /// <summary>
    /// Rebuilds spine from the current nodes. Fewer than two nodes leaves it empty, which makes
    /// UpdateMesh remove all tiles.
    /// </summary>
    void UpdateSpine() {
        spine.Clear();

        int pointCount = GetNodeCount();
        if (pointCount < 2) {
            return;
        }

        float resolution = (genericPropeties.resolution > 0.0f)? genericPropeties.resolution : 1.0f;      
        // p0 and pprev start at zero only to prime the window. The first InsertVertebra call
        // shifts node 0 into p0 and node 1 into p1, and its i == 0 branch replaces the tangent
        // that used the zero values.
        Vector3 p0 = Vector3.zero, p1 = GetNode(0).position, pprev = p0, pnext = GetNode(1).position;
        float l01, lprev = l01 = (p1 - p0).magnitude, lnext = (pnext - p1).magnitude;         
        float distance = 0.0f;
                    
        for(int i = 0; i < pointCount - 1; ++i) {
            InsertVertebra(i, pointCount, resolution, ref p0, ref p1, ref pprev, ref pnext, ref l01, ref lprev, ref lnext, ref distance);
        }

        Vertebra from = new Vertebra(), to = new Vertebra();
        int vertebraCount = spine.Count;
        int prevNodeIndex = -1;
        int nextNodeIndex = -1;
        float iDistance = 0.0f, totalDistance = 0.0f;
        // The first sample of each node keeps that node's own settings and becomes from. to is the
        // first sample of the next node, found by a forward search. Every sample in between blends
        // from toward to by its share of the distance: from at 10, to at 20 and a sample at 15
        // give alpha 0.5.
        for (int i = 0; i < vertebraCount; ++i) {
            if (spine[i].nodeIndex > prevNodeIndex) {
                prevNodeIndex = spine[i].nodeIndex;
                iDistance = spine[i].distance;
                from = spine[i];
                nextNodeIndex = prevNodeIndex + 1;
                for (int j = i; j < vertebraCount; ++j) {
                    if (spine[j].nodeIndex == nextNodeIndex) {
                        totalDistance = spine[j].distance - spine[i].distance;
                        to = spine[j];
                        break;
                    }
                }
            } else {
                var v = spine[i];
                float alpha = (v.distance - iDistance)/totalDistance;
                v.offset = Mathf.Lerp(from.offset, to.offset, alpha);
                v.leftAlpha = Mathf.Lerp(from.leftAlpha, to.leftAlpha, alpha);
                v.rightAlpha = Mathf.Lerp(from.rightAlpha, to.rightAlpha, alpha);
                v.widthScale = Mathf.Lerp(from.widthScale, to.widthScale, alpha);
                spine[i] = v;
            }
        }
    }
    
    /// <summary>
    /// Tile renderers in spine order; tile i starts at sample i*tile_steps.
    /// </summary>
    private List<FoamRenderer> Renderers = new List<FoamRenderer>();
    
    /// <summary>
    /// Runs only while no renderers are tracked, and removes hidden FoamTile children that no
    /// FoamRenderer refers to. It walks backwards because destroying a child shifts the indices of
    /// the children after it.
    /// </summary>
    private void Cleanup() {
        if (Renderers.Count > 0)
            return;
        for (int i = transform.childCount - 1; i >= 0; --i) {
            var child = transform.GetChild(i).gameObject;
            if (child.name == "FoamTile" && (child.hideFlags & HideFlags.HideInHierarchy) != 0 && !child.GetComponent<FoamNode>())
                DestroyImmediate(child);
        }
    }

    private void SetMaterialFlags() {
        SetMaterialFlags(genericPropeties.material, genericPropeties.layer);
    }

    /// <summary>
    /// The render queue is 2496 plus layer, so layer 4 gives 2500 and strips on higher layers draw
    /// later. The queue is assigned only when the value differs.
    /// </summary>
    public static void SetMaterialFlags(Material material, int layer) {
        int queue = 2496 + layer;
        if (material && material.renderQueue != queue)
            material.renderQueue = queue;
    }

    private void UpdateMesh() {
        Cleanup();
        
        if (spine.Count < 2) {
            foreach (var r in Renderers)
                r.Destroy();
            Renderers.Clear();
            return;
        }

        // With maxSegmentLength 20 and resolution 1, each tile covers 20 samples, and 45 samples
        // need ceil(45/20) = 3 tiles.
        int tile_steps = (maxSegmentLength != 0.0f)? (int)(maxSegmentLength/genericPropeties.resolution) : spine.Count;
        int tiles = (maxSegmentLength != 0.0f)? Mathf.CeilToInt((float)spine.Count/(float)tile_steps) : 1;
        // Renderers beyond the needed count are destroyed from the end. The remaining ones are
        // reused, with their meshes cleared and refilled.
        for (int i = Renderers.Count - 1; i >= tiles; --i) {
            Renderers[i].Destroy();
            Renderers.RemoveAt(i);
        }

        int start = 0;
        for (int i = 0; i < tiles; ++i) {
            if (Renderers.Count < i + 1)
                Renderers.Add(new FoamRenderer());
            // Each tile gets one sample more than it advances, so neighbouring tiles share a rib
            // and meet without a gap. The last tile, starting at 40, gets the 5 remaining samples.
            Renderers[i].UpdateMeshSplineAligned(this, genericPropeties, start, tile_steps + 1);
            start += tile_steps;
        }
    }
}
