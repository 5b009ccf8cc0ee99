/*
 * Builds a river as a smooth centre line through the child objects that carry RiverNode, taken in
 * child order. UpdateSpine slides a window along the nodes, and InsertVertebra fills spine with
 * Hermite samples, each holding a point, a horizontal side vector and the distance travelled so
 * far. UpdateSound moves the parent's "RiverSound" child to the sample nearest "Listener",
 * building the spine if it is empty. UpdateMesh splits the spine into overlapping runs, each
 * meshed by a RiverRenderer into a hidden flat tile with a box collider.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// River spline component.
/// </summary>
[ExecuteInEditMode]
public class River : MonoBehaviour
{
	/// <summary>
	/// A serializable vertebra (point + rib + distance from spline start).
	/// </summary>
	[System.Serializable]
	public struct Vertebra
	{
		public int			nodeIndex;
		public Vector3		point;
		public Vector3		rib;
		public float		distance;
		
		public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, RiverNode nodeInfo)
		{
			this.nodeIndex = nodeIndex;
			this.point = point;
			this.rib = rib;
			this.distance = distance;
		}
	}
	
	/// <summary>
	/// Generic river spline component's properties.
	/// </summary>
	[System.Serializable]
	public class RiverProperties
	{
		public float	resolution;	// resolution of spline section
		public float	detailSmooth;	// smoothening of river texture
		public int		layer;			// game object layer
		public float	width;			// width of the river
	};

	/// <summary>
	/// Generic spline properties.
	/// </summary>
	public RiverProperties	genericPropeties = new RiverProperties();
	
	/// <summary>
	/// A spline's hard points, interpolation will be made between these points. 
	/// </summary>
	[SerializeField]
	[HideInInspector]
	public List<Vertebra>	spine = new List<Vertebra>();
	
	/// <summary>
	/// Hard point subdivision level, the higher this value, the more accurate will be the bezier interpolation.
	/// </summary>
	[HideInInspector]
	public float			SPLINE_SUBDIVISION = 10.0f;
	internal float			maxSegmentLength = 20f;
	
	private List<RiverRenderer>	Renderers = new List<RiverRenderer>();

    private Bounds			bounds;

	private River()
	{
		genericPropeties.resolution = 1.0f;
		genericPropeties.detailSmooth = 0.2f;
		genericPropeties.width = 10.0f;
	}
	
	/// <summary>
	/// Uniform Catmull-Rom segment from p1 to p2: t = 0 gives 2*p1*0.5 = p1, and at t = 1 the p0,
	/// p1 and p3 terms cancel, leaving p2.
	/// </summary>
	Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		return   ( 2*p1
				+ (-1*p0 +   p2)*  t
				+ ( 2*p0 - 5*p1 + 4*p2 - p3)*  (t*t)
				+ (-1*p0 + 3*p1 - 3*p2 + p3)*  (t*t*t)) * 0.5f;
	}
	
	/// <summary>
	/// Cubic Hermite curve from p0 at t = 0 to p1 at t = 1, leaving p0 with tangent m0 and arriving
	/// at p1 with tangent m1.
	/// </summary>
	Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
	{
		float t2 = t*t;
		float t3 = t2*t;
		return (  2*t3 - 3*t2 + 1)*  p0
				+ (t3 - 2*t2 + t)*   m0
				+ (-2*t3 + 3*t2) *   p1
				+ (t3 - t2)*         m1;
	}
	
	Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
	{
		float t2 = t*t;
		return (6*t2 - 6*t)* p0
				+ (3*t2 - 4*t + 1)* m0
				+ (-6*t2 + 6*t)* p1
				+ (3*t2 - 2*t)* m1;
	}

	/// <summary>
	/// Returns the nodeIndex-th child with a RiverNode, or null; other children are skipped.
	/// </summary>
	Transform GetNode(int nodeIndex)
	{
		for (int i = 0, c = transform.childCount; i < c; ++i) {
			Transform child = transform.GetChild(i);
			// The post-decrement only runs for children that have a RiverNode, because && skips it
			// otherwise. With children A (node), B (none) and C (node), GetNode(1) counts down to
			// 0 at A, skips B and returns C.
			if (child.gameObject.GetComponent<RiverNode>() != null && nodeIndex-- == 0)
				return child;
		}
		
		return null;
	}
	
	int GetNodeCount()
	{
		if (!transform)
			return 0;
		
		int nodeCount = 0;
		for (int i = 0, c = transform.childCount; i < c; ++i)
			if (transform.GetChild(i).gameObject.GetComponent<RiverNode>() != null)
				++nodeCount;
		
		return nodeCount;
	}
	
	Vector3 CalculateTail()
	{
		int nodeCount = GetNodeCount();
		// Extends the path one step past the last node by mirroring the second-to-last node
		// through it, e.g. nodes at x = 0 and x = 4 give x = 8.
		if (nodeCount > 1)
			return 2 * GetNode(nodeCount - 1).position - GetNode(nodeCount - 2).position;
		
		if (nodeCount == 1)
			return GetNode(0).position + Vector3.left * genericPropeties.resolution;
		
		return transform.position;
	}

	internal void LevelPoint(ref Vector3 point, float bias)
	{
		point.y = this.transform.position.y + bias;
	}


	void Start()
	{
		soundTr = transform.parent.Find("RiverSound");
	}

	void Update()
	{
		UpdateSound();
	}

	void UpdateSound()
	{
		if (!listenerTr) {
			GameObject obj = GameObject.Find("Listener");
			if (obj)
				listenerTr = obj.transform;
		}
		if (soundTr && listenerTr)
		{
			Vector3 vertPos = new Vector3();
			float nearestDist = float.MaxValue;
			// With fewer than two nodes the spine stays empty, and vertPos stays zero, so the
			// sound goes to the world origin.
			if (spine.Count == 0)
				UpdateSpine();
			foreach (var vert in spine) {
				var dist = (vert.point - listenerTr.position).sqrMagnitude;
				if (dist < nearestDist) {
					nearestDist = dist;
					vertPos = vert.point;
				}
			}
			soundTr.position = vertPos;
		}
	}
	
	private Transform soundTr;
	private Transform listenerTr;



	void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1,
		ref Vector3 pprev, ref Vector3 pnext, ref float l01, ref float lprev, ref float lnext, ref float distance)
	{
		// Slides the window one node forward. For segment i, pprev, p0, p1 and pnext become nodes
		// i-1 to i+2, with Vector3.zero outside the node range. l01, lprev and lnext become the
		// gap lengths between them.
		pprev = p0;
		p0 = p1;
		p1 = pnext;
		pnext = (i < pointCount-2) ? GetNode(i + 2).position : Vector3.zero;
		
		lprev = l01;
		l01 = lnext;
		lnext = (pnext - p1).magnitude;
		
		// Inner tangents are the Catmull-Rom chord scaled by this segment's share of the two
		// neighbouring gaps, so a short segment beside a long one gets short tangents. End
		// segments start from the plain chord p1 - p0.
		var bezierM0 = i <= 0             ? p1 - p0 : (p1 - pprev) * l01 / (lprev + l01);
		var bezierM1 = i >= pointCount-2  ? p1 - p0 : (pnext - p0) * l01 / (l01 + lnext);
		
		// Evaluate tangent at boundaries by reflecting
		if (i == 0)
			bezierM0 = -Vector3.Reflect(bezierM1, (p1 - p0).normalized);
		// Negating a reflection keeps the tangent's part along the chord and flips the rest, so an
		// end tangent mirrors its neighbour about the chord. M0 is set first because it reads M1.
		// With only two nodes both stay equal to p1 - p0, giving a straight segment.
		if (i == pointCount-2)
			bezierM1 = -Vector3.Reflect(bezierM0, (p1 - p0).normalized);
		
		// Samples fall about one resolution apart, with at least one per segment. A 25-unit gap
		// with resolution 1 gives 25 samples at t = 0, 0.04 and so on up to 0.96.
		var subDiv = Mathf.Max(Mathf.RoundToInt(l01 / resolution), 1);
		var subDelta = 1.0f/subDiv;
		
		var node = GetNode(i).GetComponent<RiverNode>();
		// Only the last segment adds its t = 1 sample. Elsewhere that point is the next segment's
		// t = 0 sample and would appear twice.
		var vertebraPointCount = i < pointCount - 2 ? subDiv : subDiv + 1;
		
		for (int j = 0; j < vertebraPointCount; ++j)
		{
			float t = j * subDelta;
			Vector3 point = Hermit(p0, p1, bezierM0, bezierM1, t);
			Vector3 nextPoint = Hermit(p0, p1, bezierM0, bezierM1, t + subDelta);
			
			Vector3 rib = HermitDeriv(p0, p1, bezierM0, bezierM1, t).normalized;
			
			Vector3 normal = Vector3.Cross(Vector3.up, rib);
			
			spine.Add( new Vertebra(i, point, normal, distance, node) );
			
			distance += (nextPoint - point).magnitude;
		}
		
		if (i == pointCount - 2) {
			// List indexers return struct copies, so the last vertebra is read, changed and
			// written back to tag it with the final node.
			var v = spine[spine.Count - 1];
			v.nodeIndex = pointCount - 1;
			spine[spine.Count - 1] = v;
		}
	}

	private void UpdateSpine()
	{
		spine.Clear();
		
		int nodeCount = GetNodeCount();
		if (nodeCount < 2)
			return;

		var resol = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1.0f;
		

		Vector3 p0 = Vector3.zero;
		Vector3 p1 = GetNode(0).position;
		Vector3 pprev = p0;
		Vector3 pnext = GetNode(1).position;
		float l01 = (p1 - p0).magnitude;
		float lprev = l01;
		float lnext = (pnext - p1).magnitude;
		
		float distance = 0.0f;
		for (int i = 0; i < nodeCount-1; ++i) {
			InsertVertebra(i, nodeCount, resol, ref p0, ref p1, ref pprev, ref pnext, ref l01, ref lprev, ref lnext, ref distance);
		}
	}
	
	
	private void Cleanup()
	{
	}

	// mesh container component
	class RiverRenderer
	{
		internal Bounds bounds;

		internal GameObject		container;
		internal MeshFilter		meshFilter;
		internal MeshRenderer	meshRenderer;
		internal Mesh			mesh;

		internal void Destroy()
		{
			if (container)
				DestroyImmediate(container);
		}

		void CreateMesh(River river)
		{
			container = new GameObject("RiverTile");
			container.transform.parent = river.gameObject.transform;
			container.transform.localPosition = Vector3.zero;
			container.transform.localRotation = Quaternion.identity;
			container.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;
			
			mesh = new Mesh();
			meshFilter = container.AddComponent<MeshFilter>();
			meshFilter.mesh = mesh;
			meshRenderer = container.AddComponent<MeshRenderer>();
			
			meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			
			if (river.gameObject.GetComponent<Water>() != null) {
				container.AddComponent<WaterTile>();
				container.layer = 4;
			}
		}
		
		internal void UpdateMesh(River spline, RiverProperties props, int startIdx, int count)
		{
			if (mesh) {
				mesh.Clear();
			} else {
				CreateMesh(spline);
			}

			Vector3 masterPosition = spline.transform.position;
			Quaternion masterRotation = Quaternion.Inverse(spline.transform.rotation);

			float width = 10.0f;
			float uvScale = 10.0f;
			// uvScale ends up equal to the river width, so U advances by one per width travelled:
			// width 10 and distance 25 give U = 2.5.
			uvScale *= props.width / width;
			width = props.width;

			var bzWidthRes = Mathf.Max(spline.genericPropeties.resolution, 1);
			// Sets the number of quads across the river, one per resolution unit, with resolutions
			// below 1 treated as 1. Width 10 with resolution 1 gives 10 quads and 11 vertices per
			// row, 1 unit apart.
			var nControlPoints = Mathf.Max(Mathf.RoundToInt(width/bzWidthRes), 1);
			float controlStep =  width / nControlPoints;
			
			int rendVertCount = Mathf.Min(spline.spine.Count - startIdx, count);
			if (rendVertCount <= 1)	// nothing to render
				return;

			int rows = nControlPoints + 1;
			int rowVertCount = (nControlPoints + 1) * rendVertCount;
			int indexCount = nControlPoints * (rendVertCount - 1) * 6;	// 3 * 2 (two triangles)
			Vector3[] vertices = new Vector3[rowVertCount];
			Vector2[] uvs      = new Vector2[rowVertCount];
			int[] triangles    = new int[indexCount];
			
			float minX = float.MaxValue;
			float minZ = float.MaxValue;
			float maxX = float.MinValue;
			float maxZ = float.MinValue;

			int vertPt = 0; // the later index
			for (int i = startIdx; i < startIdx + rendVertCount; ++i)
			{
				for (int wIdx = 0; wIdx <= nControlPoints; ++wIdx)
				{
					Vertebra vert = spline.spine[i];
					Vector3 control = vert.point + vert.rib * (wIdx * controlStep - width/2.0f);
					spline.LevelPoint(ref control, 0);
					
					vertices[vertPt] = masterRotation * (control - masterPosition);
					if (control.x < minX)
						minX = control.x;
					if (control.x > maxX)
						maxX = control.x;
					if (control.z < minZ)
						minZ = control.z;
					if (control.z > maxZ)
						maxZ = control.z;

					float widthFraction = (float)wIdx / (float)nControlPoints;
					uvs[vertPt].x = vert.distance / uvScale;
					float uvY = widthFraction - 0.5f;
					uvY += 0.5f;
					uvs[vertPt].y = uvY;
					
					++vertPt;
				}
			}
			
			bounds = new Bounds(new Vector3((minX+maxX) / 2f, 0, (minZ+maxZ) / 2f),
									new Vector3(maxX-minX, 0, maxZ-minZ));

			vertPt = 0; // now it's the first index
			int triIdx = 0;
			for (int i = 0; i < rendVertCount-1; ++i)
			{
				for (int wIdx = 0; wIdx < nControlPoints; ++wIdx) {
					// Vertices form rows of length rows. Each quad joins vertPt and vertPt+1 with
					// vertPt+rows and vertPt+rows+1 in the next row, as two triangles sharing the
					// vertPt to vertPt+rows+1 diagonal.
					triangles[triIdx++] = vertPt+1;
					triangles[triIdx++] = vertPt;
					triangles[triIdx++] = vertPt+rows+1;
					triangles[triIdx++] = vertPt+rows+1;
					triangles[triIdx++] = vertPt;
					triangles[triIdx++] = vertPt+rows;

					++vertPt;
				}
				// Skips the row's last vertex, which has no quad to its right.
				++vertPt;
			}
			
			mesh.vertices = vertices;
			mesh.uv = uvs;
			mesh.triangles = triangles;
			mesh.RecalculateNormals();
			Utils.CalculateMeshTangents(mesh);

			mesh.UploadMeshData(false);
			
			var mc = container.GetComponent<BoxCollider>();
			if (!mc)
				mc = container.AddComponent<BoxCollider>();
			mc.center = (bounds.center - (Vector3)(Vec2)container.transform.position);
			mc.size = bounds.size;

			Water water = spline.GetComponent<Water>();
			if (water) {
				meshRenderer.sharedMaterial = water.material;
			}
		}
	}

	void UpdateMesh()
	{
		Cleanup();

		if (spine.Count < 2)
			return;
		
		// With the default 20 and resolution 1, a tile covers 20 samples, so a 45-sample spine
		// gives ceil(45 / 20) = 3 tiles.
		int indexPerRend = maxSegmentLength != 0
			? (int)(maxSegmentLength / genericPropeties.resolution)
			: spine.Count;

		int rendCount = maxSegmentLength != 0
			? Mathf.CeilToInt((float)spine.Count / indexPerRend)
			: 1;

		for (int i = Renderers.Count-1; i >= rendCount; --i) {
			Renderers[i].Destroy();
			Renderers.RemoveAt(i);
			
		}
		
		int startIdx = 0;
		bounds = new Bounds(spine[0].point, Vector3.zero);
		for (int i = 0; i < rendCount; ++i)
		{
			if (Renderers.Count < i + 1)
				Renderers.Add(new RiverRenderer());
			
			// Each tile takes indexPerRend + 1 samples, so its last row is the next tile's first
			// and neighbours meet. For 45 samples the runs start at 0, 20 and 40 and hold 21, 21
			// and 5 samples.
			Renderers[i].UpdateMesh(this, genericPropeties, startIdx, indexPerRend + 1);
			bounds.Encapsulate(Renderers[i].bounds);
			startIdx += indexPerRend;
		}

		Debug.DrawLine(bounds.center - Vector3.up * 100f, bounds.center + Vector3.up * 100f, Color.red, 10f);
	}
};
