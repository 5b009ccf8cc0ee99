/*
 * Builds a ground-surface area from its child objects that carry SurfaceAreaNode, taken in sibling
 * order as a closed loop. UpdateSpine samples a cubic Hermite curve through the nodes, with
 * tangents taken from neighbouring nodes. It drops each sample onto the terrain and stores it as a
 * Vertebra together with the running 3D and x/z distance. UpdateMesh turns the samples into a
 * triangle fan around their centroid in a hidden child object, and IsPointInArea tests that mesh
 * in x/z after a bounds check. UpdateBounds, UpdateMesh and the spine queries read the list that
 * only UpdateSpine fills, so UpdateSpine must run before them. Fade switches the visibility of all
 * areas together through a shared static flag.
 */
using UnityEngine;

using System.Collections.Generic;
using System;
using Kite;

[ExecuteInEditMode]
public partial class SurfaceArea : MonoBehaviour {
  
    [HideInInspector]
    public float SPLINE_SUBDIVISION = 10.0f;

    /// <summary>
    /// One sample of the outline.
    /// </summary>
    internal class Vertebra
    {
        /// <summary>
        /// The index of the node where this sample's segment starts. The final sample of the
        /// second-to-last segment is relabelled to the last node.
        /// </summary>
        internal int nodeIndex;
        internal Vector3 point;
        /// <summary>
        /// A horizontal vector perpendicular to the curve direction at this sample.
        /// </summary>
        internal Vector3 rib;
        /// <summary>
        /// The arc length from the first sample to this one, summed over the chords between
        /// levelled samples. distance2D is the same length measured in x/z only.
        /// </summary>
        internal float distance;
        internal float distance2D;

        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, float distance2D)
        {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;
            this.distance2D = distance2D;
        }
    }

    [Serializable]
    public struct AreaProperties
    {
        [HideInInspector]
        public int surfaceIndex; // Terrain type

        public float resolution;

        public bool cullVegetation;
    }

    public AreaProperties genericPropeties;

    internal Bounds bounds;
    internal Bounds bounds2D;

    Vector3 _minPos;
    Vector3 _maxPos;

    internal Vector3 minPos
    {
        get
        {
            return _minPos;
        }
        set
        {
            _minPos = value;
        }
    }

    internal Vector3 maxPos
    {
        get
        {
            return _maxPos;
        }
        set
        {
            _maxPos = value;
        }
    }

	private static bool fade = true;

	List<Vertebra> spine = new List<Vertebra>();

    internal GameObject container;
    internal MeshFilter meshFilter;
    internal MeshRenderer meshRenderer;
    internal Mesh mesh;
        
    /// <summary>
    /// Defaults for a new component. A resolution of 5 gives roughly one sample per 5 units of
    /// node-to-node distance.
    /// </summary>
    private SurfaceArea() {
        genericPropeties.surfaceIndex = 0;
        genericPropeties.resolution = 5.0f;
        genericPropeties.cullVegetation = true;
    }

    /// <summary>
    /// Cubic Hermite interpolation: it returns p0 at t = 0 and p1 at t = 1, leaving p0 along m0 and
    /// arriving at p1 along m1.
    /// </summary>
    Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        float t2 = t*t;
        float t3 = t2*t;
        return (2*t3-3*t2+1) * p0 + (t3-2*t2+t) * m0 + (-2*t3+3*t2) * p1 + (t3-t2) * m1;
    }

    /// <summary>
    /// The derivative of Hermit with respect to t, used for the curve direction at a sample.
    /// </summary>
    Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        float t2 = t*t;
        return (6*t2-6*t) * p0 + (3*t2-4*t+1) * m0 + (-6*t2+6*t) * p1 + (3*t2-2*t) * m1;
    }


    /// <summary>
    /// Returns the nodeIndex-th child with a SurfaceAreaNode, counted as GetNodeCount counts;
    /// other children are skipped.
    /// </summary>
    Transform GetNode(int nodeIndex) {
        int childCount = transform.childCount;
        GameObject go;
        for (int i = 0; i < childCount; i++) {
            Transform t = transform.GetChild(i);
            go = t.gameObject;
            if (go.GetComponent<SurfaceAreaNode>() && nodeIndex-- == 0) {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Counts the same children that GetNode walks. It returns 0 when the transform no longer
    /// exists.
    /// </summary>
    int GetNodeCount() {
		if (!transform) {
			return 0;
		}
        int count = 0;
        int childCount = transform.childCount;
        GameObject go;
        for (int i = 0; i < childCount; i++) {
            Transform t = transform.GetChild(i);
            go = t.gameObject;
            if (go.GetComponent<SurfaceAreaNode>()) {
                count++;
            }
        }
		return count;
	}

    internal int GetVertebraCount()
    {
        return spine.Count;
    }

    internal Vertebra GetVertebra(int idx)
    {
        if (idx >= 0 && idx < spine.Count)
        {
            return spine[idx];
        }
        return null;
    }

    /// <summary>
    /// Picks the spine sample nearest to origin by squared 3D distance; on a tie the first one
    /// wins. It reports that sample's position and its fraction along the outline, both by 3D and
    /// by x/z distance. It also reports a unit direction towards the next sample, or from the
    /// previous sample when the nearest is the last one. For example, a nearest sample at distance
    /// 30 out of a total of 120 gives a param of 0.25.
    /// </summary>
    internal void GetClosestNode(Vector3 origin, out Vector3 point, out Vector3 dir, out float param, out float param2D)
    {
        int count = spine.Count;

        if (count == 0)
        {
            point = transform.position;
            dir = Vector3.forward;
            param = 0;
            param2D = 0;
            return;
        }

        float fSqrDist = float.PositiveInfinity;
        int nIndex = -1;
        for (int i = 0; i < count; i++)
        {
            float fTest = (spine[i].point - origin).sqrMagnitude;
            if (fTest < fSqrDist)
            {
                fSqrDist = fTest;
                nIndex = i;
            }
        }

        point = spine[nIndex].point;
        param = spine[nIndex].distance / spine[count - 1].distance;
        param2D = spine[nIndex].distance2D / spine[count - 1].distance2D;

        if (count == 1) // no spline
        {
            dir = Vector3.forward;
        }
        else if (nIndex == count - 1) // last
        {
            dir = (point - spine[nIndex - 1].point).normalized;
        }
        else // default
        {
            dir = (spine[nIndex + 1].point - point).normalized;
        }
    }

    void UpdateBounds()
    {
        // Both bounds methods write into _minPos and _maxPos, so after UpdateBounds2D their y is
        // 0.
        bounds = UpdateBounds(out _minPos, out _maxPos);
    }
    void UpdateBounds2D()
    {
        bounds2D = UpdateBounds2D(out _minPos, out _maxPos);
    }

    /// <summary>
    /// Box around the spine points; an empty spine gives a point box at the area's position.
    /// </summary>
    Bounds UpdateBounds(out Vector3 min, out Vector3 max)
    {
        min = max = spine.Count > 0 ? spine[0].point : transform.position;
        for (int i = 1; i < spine.Count; i++)
        {
            min = Vector3.Min(min, spine[i].point);
            max = Vector3.Max(max, spine[i].point);
        }
        Bounds b = new Bounds();
        b.SetMinMax(min, max);
        return b;
    }

    /// <summary>
    /// The same box flattened onto y = 0.
    /// </summary>
    Bounds UpdateBounds2D(out Vector3 min, out Vector3 max)
    {
        UpdateBounds(out min, out max);
        min.y = max.y = 0f;
        Bounds b = new Bounds();
        b.SetMinMax(min, max);
        return b;
    }

    /// <summary>
    /// Triangles of either winding in x/z can contain the point, as long as all three edge signs
    /// agree strictly. Points exactly on an edge are excluded.
    /// </summary>
    bool IsPointInTriangle(Vec2 p, Vec2 t0, Vec2 t1, Vec2 t2){
        float d0 = (p.x - t0.x) * (t1.z - t0.z) - (t1.x - t0.x) * (p.z - t0.z);
        float d1 = (p.x - t1.x) * (t2.z - t1.z) - (t2.x - t1.x) * (p.z - t1.z);
        float d2 = (p.x - t2.x) * (t0.z - t2.z) - (t0.x - t2.x) * (p.z - t2.z);
        return (d0 > 0.0f && d1 > 0.0f && d2 > 0.0f) ||
            (d0 < 0.0f && d1 < 0.0f && d2 < 0.0f);
    }

    internal bool IsPointInArea(Vec2 p){
        // Setting y to the bounds centre means the bounds test effectively checks only x and z,
        // giving a cheap rejection before the per-triangle test.
        Vector3 v = new Vector3(p.x, bounds.center.y, p.z);
        if(!bounds.Contains(v))
            return false;

        // Adds back only the position that UpdateMesh subtracted from the vertices, which returns
        // them to world x/z.
        int[] indices = mesh.triangles;
        Vector3[] vertices = mesh.vertices;
        for (int j = 0; j < indices.Length; j += 3){
			if (IsPointInTriangle(p, 
                (Vec2)(vertices[indices[j]] + transform.position), 
                (Vec2)(vertices[indices[j+1]] + transform.position), 
                (Vec2)(vertices[indices[j+2]] + transform.position)
            ))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Extrapolates one step past the last node by mirroring the second-to-last node through it;
    /// nodes at x = 6 and then x = 10 give x = 14. With one node it returns a point 5 units to its
    /// left, and with no nodes it returns the area's position.
    /// </summary>
    Vector3 CalculateTail()
    {
        int nodeCount = GetNodeCount();
        if (nodeCount > 1)
        {
            return 2 * GetNode(nodeCount - 1).position - GetNode(nodeCount - 2).position;
        }
        else if (nodeCount == 1)
        {
            return GetNode(0).position + Vector3.left * 5;   // just shift left
        }
        else
        {
            return transform.position;
        }
    }

	/// <summary>
	/// Replaces only the height, placing the point at the raw terrain height plus bias.
	/// </summary>
	internal void LevelPoint(ref Vector3 point, float bias) {
		point.y = Utils.GetRawTerrainHeight(point) + bias;
    }

    void Start () {
    }

    /// <summary>
    /// Samples one segment of the closed loop, from node i to node (i+1) mod pointCount. The ref
    /// arguments form a sliding window that each call shifts by one node. After the shift, pprev,
    /// p0, p1 and pnext are nodes i-1, i, i+1 and i+2 with wrap-around, l01 is the current
    /// segment's length, and lprev and lnext are the lengths of its neighbours. Calls must
    /// therefore come in the order i = 0 to pointCount-1, starting from the state that UpdateSpine
    /// sets up.
    /// </summary>
    void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev, ref Vector3 pnext, 
        ref float l01, ref float lprev, ref float lnext, ref float distance, ref float distance2D) {
        
        Vector3 m0 = Vector3.zero;
        Vector3 m1 = Vector3.zero;

        pprev = p0;
        p0 = p1;
        p1 = pnext;
        pnext = GetNode((i+2)%pointCount).position;

        lprev = l01;
        l01 = lnext;
        lnext = (pnext - p1).magnitude;

        // the tangents are the difference between the previous and next nodes, normalized 
        // on both adjacent segments and scaled so that their magnitudes don't bias toward 
        // the longer or shorter segment
        m0 = (p1 - pprev) * (l01 / (lprev+l01));
        // Example: with lprev 10 and l01 30, the factor on m0 is 30/40 = 0.75.
        m1 = (pnext - p0) * (l01 / (l01+lnext));

        // A segment shorter than resolution/2 still gets one sample, so count stays finite.
        int max = Mathf.Max(1, Mathf.RoundToInt(l01 / resolution));
        // Example: l01 = 23 and resolution 5 give round(4.6) = 5 samples, at t = 0, 0.2, 0.4, 0.6
        // and 0.8.
        float count = 1.0f / max;

        // The last two segments take one extra sample at t = 1 so the outline reaches their end
        // node. The closing segment (i = pointCount-1) starts at j = 1, because its t = 0 point,
        // the last node, was already added as the previous segment's end. The closing segment
        // therefore ends on node 0, so the last sample repeats the first and the final distance is
        // the length of the whole loop.
        int max2 = i >= pointCount-2 ? max+1 : max;
        for (int j = i == pointCount-1 ? 1 : 0; j < max2;j++) {
            float t = j * count;

            Vector3 h0 = Hermit(p0, p1, m0, m1, t);
            Vector3 h1 = Hermit(p0, p1, m0, m1, t+count);

            Vector3 dir = HermitDeriv(p0, p1, m0, m1, t).normalized;
            // The cross product of up with the direction lies in the ground plane; a direction of
            // (0,0,1) gives (1,0,0).
            Vector3 rib = Vector3.Cross(Vector3.up, dir); 

			// Both ends are levelled before measuring, so the distances follow the terrain rather
			// than the flat curve.
			LevelPoint(ref h0, 0);
			LevelPoint(ref h1, 0);

            // Each sample stores the distance accumulated before its own chord, so the first
            // sample has 0.
            spine.Add(new Vertebra(i, h0, rib, distance, distance2D));
            distance += (h1-h0).magnitude;
            distance2D += ((Vec2)h1 - (Vec2)h0).magnitude;
        }

        if (i == pointCount-2)  // the second last point is actually the id of the last point
        {
            Vertebra v = spine[spine.Count - 1];
            v.nodeIndex = pointCount - 1;
            spine[spine.Count - 1] = v;
        }
    }

	void UpdateSpine() {
        spine.Clear();
        int pointCount = GetNodeCount();
        // Fewer than two nodes leave the spine empty, which UpdateMesh treats as no area.
        if (pointCount < 2) return;

        // Seeds the window as if the previous segment ran from the last node to node 0. The first
        // InsertVertebra call then shifts it onto the last node and nodes 0, 1 and 2.
        Vector3 p0 = GetNode(pointCount-1).position;
        Vector3 p1 = GetNode(0).position;
        Vector3 pprev = p0;
        Vector3 pnext = GetNode(1).position;

        float lprev = (p1 - p0).magnitude;
        float l01 = lprev;
        float lnext = (pnext - p1).magnitude;

        float distance = 0.0f;
        float distance2D = 0.0f;
        for (int i = 0; i < pointCount - 1; i++) {
            InsertVertebra(i, pointCount, genericPropeties.resolution, ref p0, ref p1, ref pprev, ref pnext, ref l01, ref lprev, ref lnext, ref distance, ref distance2D);
        }

		// last point
		InsertVertebra(pointCount-1, pointCount, genericPropeties.resolution, ref p0, ref p1, ref pprev, ref pnext, ref l01, ref lprev, ref lnext, ref distance, ref distance2D);
    }

    void Cleanup() {
		if (!transform) {
			return;
		}
		// Walks the children backwards because DestroyImmediate removes each child at once and
		// shifts the later indices. Only children on the Areas layer that are not nodes are
		// removed, which includes containers from earlier CreateMesh calls.
		for (int i = transform.childCount-1; i >= 0; --i) {
		    Transform t = transform.GetChild(i);
		    if (!t.gameObject.GetComponent<SurfaceAreaNode>() && t.gameObject.layer == LayerMask.NameToLayer("Areas")) {
		        DestroyImmediate(transform.GetChild(i).gameObject);
		    }
		}
    }

    void CreateMesh() {
        Cleanup();
        // The container sits at the area's origin with no local rotation, matching vertices that
        // are stored relative to the area's position. HideAndDontSave keeps it out of the
        // hierarchy view and out of saved scenes.
        container = new GameObject();
        container.transform.parent = this.gameObject.transform;
        container.transform.localPosition = Vector3.zero;
        container.transform.localRotation = Quaternion.identity;
        container.layer = LayerMask.NameToLayer("Areas");
        container.hideFlags = HideFlags.HideAndDontSave;

        mesh = new Mesh();
        meshFilter = (MeshFilter)container.AddComponent(typeof(MeshFilter));
        meshFilter.mesh = mesh;
        meshRenderer = (MeshRenderer)container.AddComponent(typeof(MeshRenderer));
		meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Giving each area its own copy of the material lets UpdateColor set this area's colour
        // without changing the shared surfaceAreaMaterial.
        meshRenderer.sharedMaterial = new Material(TerrainManager.Instance.surfaceAreaMaterial);
        meshRenderer.sharedMaterial.renderQueue = 2451;
    }

    internal void UpdateMesh() {
        if (mesh) {
            mesh.Clear();
        }
        else
        {
            CreateMesh();
        }

        // A fan needs at least 3 samples; with fewer, the mesh is left cleared and empty.
        int sl = spine.Count;

        // no area
        if (sl < 3)
        {
            return;
        }

        // Vertex 0 is the centroid of the samples and the other vertices are the samples
        // themselves. The triangles fan from the centroid to each consecutive pair: 4 samples give
        // 5 vertices and the triangles (0,1,2), (0,2,3) and (0,3,4). Because the last sample
        // repeats the first, the fan closes the outline.
        int vertexCount = sl + 1;
        int segments = vertexCount - 1;
        int triangleIndexCount = segments * 3;

        Vector3[] vertices = new Vector3[vertexCount];
        int[] indices = new int[triangleIndexCount];

        vertices[0] = Vector3.zero; // center

        for (int i = 1; i < vertexCount; i++)
        {
            vertices[i] = spine[i - 1].point - this.gameObject.transform.position;
            vertices[0] += vertices[i];
        }

		vertices[0] /= (vertexCount - 1);

        int currentIndex = 0;
        for (int v = 1; v < vertexCount - 1; v++)
        {
            indices[currentIndex + 0] = 0;
            indices[currentIndex + 1] = v;
            indices[currentIndex + 2] = v + 1;
            currentIndex += 3;
        }

        mesh.vertices = vertices;
        mesh.triangles = indices;
        mesh.UploadMeshData(false);
        UpdateColor();
        UpdateMeshProperties();
    }

    /// <summary>
    /// Also renames the object to its surface type's name followed by an underscore and its sibling
    /// index.
    /// </summary>
    public void UpdateMeshProperties()
    {

        // Sorting: area
        if (meshRenderer)
        {
            meshRenderer.sortingLayerName = "Areas";
            // Later siblings get a higher sorting order within the Areas layer, so they draw over
            // earlier ones.
            meshRenderer.sortingOrder = this.gameObject.transform.GetSiblingIndex();
        }

        // Prettify hierarchy
        this.gameObject.name = SurfaceTypes.instance.surfaceTypes[genericPropeties.surfaceIndex].name + "_" + this.gameObject.transform.GetSiblingIndex();
    }

    /// <summary>
    /// The colour comes from the selected surface type. With fading off, the area is opaque and
    /// shown; otherwise its alpha is 0 and the renderer is disabled.
    /// </summary>
    void UpdateColor() {
        if (!meshRenderer)
            return;
        int phase = 0;
        Color c = SurfaceTypes.instance.surfaceTypes[genericPropeties.surfaceIndex].color;
        if (!fade || phase == 2) {
            c.a = 1.0f;
            meshRenderer.enabled = true;
        }
        else if (phase == 1) {
            meshRenderer.enabled = true;
        }
        else {
            c.a = 0.0f;
            meshRenderer.enabled = false;
        }
        meshRenderer.sharedMaterial.color = c;
    }

    /// <summary>
    /// Sets the flag shared by all areas and recolours every active SurfaceArea at once.
    /// </summary>
    public static void Fade(bool fade) {
        SurfaceArea.fade = fade;
        var areas = FindObjectsOfType<SurfaceArea>();
        foreach (var area in areas) {
            area.UpdateColor();
        }
    }
}
