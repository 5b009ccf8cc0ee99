/*
 * Draws a fading line trail along this object's path, using a mesh on a separate GameObject.
 * UpdateSegments drops expired points and recomputes each point's alpha, width and optional
 * sideways offset. It then drags a tip point to the current position, and fixes the tip in place
 * when it grows too long or turns too far. UpdateMesh turns the points into a line mesh. Per-point
 * values reach the material through UV channels, and OnEnable bakes the colour gradients into a
 * small texture that is set through a property block.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

public class KiteTrailRenderer : MonoBehaviour
{
	public Material material;
	public float lifeTime = 1.0f;
	public float maxSegmentLength = 10.0f;
	public float maxSegmentAngle = 10.0f;
	/// <summary>
	/// Each new trail starts at a random distance in this range, which offsets every later distance
	/// and so shifts the intro fade and the distance-based width.
	/// </summary>
	public float minStartDistance = 0.0f;
	public float maxStartDistance = 1.0f;
	[Tooltip("Multiply the distance with this number, then multiply the width with the result. " +
		"If set less than zero, ignore.")]
	public float widthOverDistance = -1.0f;

	public bool randomBetweenTwoColorOverLifeTimeGradients = false;
	public Gradient colorOverLifeTime;
	[ConditionalHideAttribute("randomBetweenTwoColorOverLifeTimeGradients", HideInInspector = true)]
	public Gradient colorOverLifeTime2;
	public float colorIntroLength = 0.0f;
	public float colorOutroLength = 0.0f;
	public AnimationCurve widthOverLifeTime;

	public bool varyWidthOverInverseDistance = false;
	[ConditionalHide("varyWidthOverInverseDistance", HideInInspector = true)]
	public AnimationCurve widthOverInverseDistance;

	/// <summary>
	/// Sideways offset per unit of width, applied through Vec2.Perpendicular of each point's
	/// direction; zero keeps points on the path and also skips direction smoothing.
	/// </summary>
	public float centerLineOffset = 0.0f;

	/// <summary>
	/// One trail point: center lies on the path, point is where it is drawn, distance is the
	/// accumulated path length, and start stops a line from joining it to its predecessor.
	/// </summary>
	class TrailSegment
	{
		public Vector3 center;
		public Vector3 dir;
		public Vector3 point;
		public float distance;
		public float alpha;
		public float width;
		public float creationTime;
		public bool start = false;
	}

	private Bounds bounds;

	private List<TrailSegment> segments = new List<TrailSegment>();
	private GameObject trailObject;
	private Mesh mesh;
	private MeshRenderer meshRenderer;
	private MeshFilter meshFilter;
	private MaterialPropertyBlock materialProperties;
	private List<Vector3> vertices = new List<Vector3>();
	private List<Vector3> dirs = new List<Vector3>();
	private List<Vector4> uvs = new List<Vector4>();
	private List<int> indices = new List<int>();

	private float colorOverLifeTimeFactor = 0.0f;
	private bool lastEmit = false;
	private Vector3 lastPosition;

	private float invLifeTime;
	private float invColorIntroLength;
	private float invColorOutroLength;

	private Texture2D gradientTexture = null;
	private const int gradientTextureWidth = 16;

	public bool emit = true;

	private float maxSegmentLengthSqr { get { return maxSegmentLength * maxSegmentLength; } }

	static Profiler.Section profileKiteTrailRendererUpdate = new Profiler.Section("KiteTrailRenderer.Update", Profiler.Frame.Client);

	void OnEnable()
	{
		trailObject = new GameObject(name + " Trail");
		if (MonoBehaviourSingleton<GameLogic>.instance.tempStore)
			trailObject.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;

		mesh = new Mesh();
		mesh.name = trailObject.name + " Mesh";

		meshFilter = trailObject.AddComponent<MeshFilter>();
		meshFilter.sharedMesh = mesh;

		meshRenderer = trailObject.AddComponent<MeshRenderer>();
		meshRenderer.material = material;

		materialProperties = new MaterialPropertyBlock();

		// With two gradients, a random factor in 0..1 chooses where between their texture rows the
		// material samples; otherwise the factor stays 0.
		colorOverLifeTimeFactor = randomBetweenTwoColorOverLifeTimeGradients ? Random.Range(0.0f, 1.0f) : 0.0f;

		lastEmit = emit;
		lastPosition = transform.position;

		invLifeTime = 1.0f / lifeTime;
		if (colorIntroLength > 0.0f)
			invColorIntroLength = 1.0f / colorIntroLength;
		if (colorOutroLength > 0.0f)
			invColorOutroLength = 1.0f / colorOutroLength;

		// One row when the factor is 0 and two otherwise (row 0 from colorOverLifeTime, row 1 from
		// colorOverLifeTime2), each sampled at 0, 1/16, and so on up to 15/16.
		int textureHeight = Mathf.CeilToInt(colorOverLifeTimeFactor) + 1;
		Color[] colors = new Color[gradientTextureWidth * textureHeight];
		for (int i = 0; i < textureHeight; i++)
		{
			for (int j = 0; j < gradientTextureWidth; j++)
			{
				float factor = (float)j / (float)gradientTextureWidth;
				colors[i * gradientTextureWidth + j] = i == 0 ?
					colorOverLifeTime.Evaluate(factor) :
					colorOverLifeTime2.Evaluate(factor);
			}
		}

		gradientTexture = new Texture2D(gradientTextureWidth, textureHeight, TextureFormat.RGBA32, false, true);
		gradientTexture.SetPixels(colors);
		gradientTexture.Apply(false, true);

		materialProperties = new MaterialPropertyBlock();
		materialProperties.SetTexture("_GradientTexture", gradientTexture);
		// Maps the factor onto the row centres of a two-row texture: 0 gives 0.25, 1 gives 0.75,
		// and 0.5 falls between the rows.
		float gradentTextureV = colorOverLifeTimeFactor * 0.5f + 0.25f;
		materialProperties.SetFloat("_GradientTextureV", gradentTextureV);
		meshRenderer.SetPropertyBlock(materialProperties);

		bounds = new Bounds(lastPosition, Vector3.zero);

		if (emit)
			CreateInitialSegments();
	}

	void OnDisable()
	{
		Destroy(trailObject);
		Destroy(mesh);
		Destroy(gradientTexture);
	}

	void Update()
	{
		profileKiteTrailRendererUpdate.Begin();

		if (!MetaGameSingleton<MetaGame>.instance.isPaused)
		{
			Profiler.BeginSample("KiteTrailRenderer.UpdateSegments");
			UpdateSegments();
			Profiler.EndSample();
		}

		// The mesh is rebuilt only when the frustum check on bounds returns below 1; the segment
		// updates above do not depend on it.
		if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) < 1)
		{
			Profiler.BeginSample("KiteTrailRenderer.UpdateMesh");
			UpdateMesh();
			Profiler.EndSample();
		}

		profileKiteTrailRendererUpdate.End();
	}

	/// <summary>
	/// Appends a fresh start and tip pair at the current position, so the new trail is not joined
	/// to older points that are still fading.
	/// </summary>
	internal void Restart()
	{
		emit = true;
		lastPosition = transform.position;
		CreateInitialSegments();
	}

	internal void Clear() 
	{
		segments.Clear();
	}

	internal bool IsAlive()
	{
		if (emit)
			return true;

		foreach (TrailSegment segment in segments)
			if (IsSegmentAlive(segment))
				return true;

		return false;
	}

	/// <summary>
	/// The first point is a start, so no line reaches back to older points; the second is the tip
	/// that UpdateSegments moves.
	/// </summary>
	void CreateInitialSegments()
	{
		Vector3 pos = transform.position;
		AddSegment(pos, true);
		AddSegment(pos, false);
	}

	void AddSegment(Vector3 pos, bool start = false)
	{
		TrailSegment segment = new TrailSegment();
		segment.center = pos;
		segment.point = pos;
		if (segments.Count > 1)
			segment.dir = (segment.center - segments[segments.Count - 1].center).normalized;
		else
			segment.dir = transform.forward;
		// Takes the current last point's distance, since the new point sits at that point's
		// center; with fewer than two points this is a random start distance instead.
		segment.distance = GetSegmentDistance(segments.Count - 1);
		segment.alpha = 1.0f;
		if (colorIntroLength > 0.0f)
			segment.alpha *= Mathf.Clamp01(segment.distance * invColorIntroLength);
		segment.width = widthOverLifeTime.Evaluate(0.0f) * (widthOverDistance < 0.0f ? 1.0f : segment.distance * widthOverDistance);

		segment.creationTime = Time.time;
		segment.start = start;

		segments.Add(segment);

		bounds.Encapsulate(segment.point);
	}

	/// <summary>
	/// The predecessor's stored distance plus the gap between the two centers; an index of 0 or
	/// below returns a new random start distance on each call.
	/// </summary>
	float GetSegmentDistance(int index)
	{
		if (index > 0)
		{
			TrailSegment segment = segments[index];
			TrailSegment prevSegment = segments[index - 1];
			return prevSegment.distance + (segment.center - prevSegment.center).magnitude;
		}
		return Random.Range(minStartDistance, maxStartDistance);
	}

	void UpdateSegments()
	{
		Vector3 pos = transform.position;

		bool updateBounds = false;

		// Points are only ever appended, in creation order, so expired ones sit at the front and
		// removal stops at the first live one.
		while (segments.Count > 0 && !IsSegmentAlive(segments[0]))
		{
			segments.RemoveAt(0);
			updateBounds = true;
		}

		if (updateBounds)
			bounds = new Bounds(pos, Vector3.zero);

		// The oldest survivor becomes a start, so no line reaches toward a removed point.
		if (segments.Count > 0)
			segments[0].start = true;

		float totalDistance = GetSegmentDistance(segments.Count - 1);

		// When enough segments have been created, find the 2nd one and use it as baseline for 
		// inverse distance width variations. This way the width won't suddenly change when a short
		// trail starts growing longer after it's initiated.
		int factorSegmentIndex = Mathf.Min(segments.Count - 1, 1);
		float factorSegmentDistance = totalDistance - GetSegmentDistance(factorSegmentIndex);

		float inverseFactorSegmentDistance =
			varyWidthOverInverseDistance && factorSegmentDistance > 0.0f ? 1.0f / factorSegmentDistance : 0.0f;

		TrailSegment s1 = null, s2 = null;
		// Each inner point's direction becomes the mean of its neighbours' directions, working
		// from oldest to newest; s1 is the already smoothed previous point, so the smoothing
		// carries along the trail.
		if (centerLineOffset != 0.0f && segments.Count > 2)
		{
			s1 = segments[0];
			s2 = segments[1];
			for (int i = 2, c = segments.Count; i < c; i++)
			{
				TrailSegment s3 = segments[i];
				s2.dir = (s1.dir + s3.dir) * 0.5f;
				s1 = s2;
				s2 = s3;
			}
		}

		foreach (TrailSegment segment in segments)
		{
			float lifetimeFactor = (Time.time - segment.creationTime) * invLifeTime;

			segment.alpha = 1.0f;
			
			if (colorIntroLength > 0.0f)
				segment.alpha *= Mathf.Clamp01(segment.distance * invColorIntroLength);

			// Example: colorOutroLength 2 and a point 1 unit behind the tip give 0.5; the intro
			// fades in from the trail's start the same way.
			if (colorOutroLength > 0.0f)
				segment.alpha *= Mathf.Clamp01((totalDistance - segment.distance) * invColorOutroLength);

			segment.width = widthOverLifeTime.Evaluate(lifetimeFactor) * 
				(widthOverDistance < 0.0f ? 1.0f : segment.distance * widthOverDistance);

			// The curve input is the distance behind the tip divided by the tip's distance past
			// the second point, so that point evaluates at 1 and the tip at 0.
			if (varyWidthOverInverseDistance && factorSegmentDistance > 0.0f)
				segment.width *= widthOverInverseDistance.Evaluate((totalDistance - segment.distance) * inverseFactorSegmentDistance);

			if (centerLineOffset != 0.0f)
			{
				float offset = centerLineOffset * segment.width;
				segment.point = segment.center + (Vector3)Vec2.Perpendicular((Vec2)segment.dir, offset);
			}

			if (updateBounds)
				bounds.Encapsulate(segment.point);
		}

		if (!emit)
		{
			lastEmit = false;
			lastPosition = pos;
			return;
		}
		// Without movement the frame ends here and leaves lastEmit unchanged, so emission turning
		// on is handled on the next frame that moves.
		if ((pos - lastPosition).sqrMagnitude < Mathf.Epsilon)
			return;

		if ((emit && !lastEmit) || segments.Count < 2)
			CreateInitialSegments();

		int lastIndex = segments.Count - 1;
		TrailSegment last = segments[lastIndex];
		TrailSegment prev = segments[lastIndex - 1];
		last.center = pos;
		last.point = last.center;
		last.dir = (pos - lastPosition).normalized;
		if (last.dir == Vector3.zero)
			last.dir = prev.dir;
		last.distance = GetSegmentDistance(lastIndex);
		bounds.Encapsulate(last.point);

		// The tip becomes a fixed point, with a new tip at the same place, when it is farther than
		// maxSegmentLength from the previous point or when this frame's movement turns more than
		// maxSegmentAngle degrees from the direction prev to lastPosition. For example, 10 gives a
		// squared limit of 100, so a gap of 11 units (121) splits.
		if ((last.center - prev.center).sqrMagnitude > maxSegmentLengthSqr ||
			(((lastPosition - prev.center).normalized != Vector3.zero && 
			  last.dir != Vector3.zero &&
			  Vector3.Angle((lastPosition - prev.center).normalized, last.dir) > maxSegmentAngle)))
		{
			AddSegment(last.center);
		}

		lastEmit = emit;
		lastPosition = pos;
	}

	bool IsSegmentAlive(TrailSegment segment)
	{
		return segment.creationTime + lifeTime > Time.time;
	}

	void UpdateMesh()
	{
		vertices.Clear();
		dirs.Clear();
		uvs.Clear();
		indices.Clear();

		if (segments.Count >= 2)
		{
			for (int i = 0, c = segments.Count; i < c; i++)
			{
				TrailSegment segment = segments[i];

				vertices.Add(segment.point);

				dirs.Add(segment.dir);

				// UV0 packs distance, alpha, width and age fraction; UV1 carries direction.
				uvs.Add(new Vector4(
					segment.distance,
					segment.alpha,
					segment.width,
					(Time.time - segment.creationTime) * invLifeTime));

				// Each point joins its predecessor except at start points, which splits separate
				// trails within one mesh.
				if (i != 0 && !segment.start)
				{
					indices.Add(i - 1);
					indices.Add(i);
				}
			}
		}

		mesh.Clear();
		mesh.SetVertices(vertices);
		mesh.SetUVs(0, uvs);
		mesh.SetUVs(1, dirs);
		mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		mesh.UploadMeshData(false);
	}
}
