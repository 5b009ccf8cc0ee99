/*
 * Holds the parameters of up to two sets of four combined sine waves for a water surface. It
 * pushes them to global shader variables and evaluates the same wave formula on the CPU to give a
 * surface height at a point and time. Inspector edits mark the object dirty. The next Update,
 * which also runs in the editor, calls Init to cache the surface Y, turn the degree directions
 * into x and z component vectors, and upload everything. SampleHeight reads those cached vectors
 * and offsetY, so its results mean something only after Init has run at least once.
 */
using UnityEngine;

using Kite;


/// <summary>
/// Ocean class handles the surface properties of a static global body of water around an island.
/// This includes surface waves parameters. Normally only one ocean object exists per map.
/// </summary>
[ExecuteInEditMode]
public class Ocean : MonoBehaviourSingletonEditMode<Ocean>
{
	public  bool applySecondaryWaveSet;
	public  float dampingDepth;  // the water depth below which wave amplitude dampens linearly towards zero
    public Vector4 amplitudes;
    public Vector4 frequencies;
    public Vector4 speeds;
    [Tooltip("Wavefront movement direction in angle degrees.")]
    public Vector4 directions;
    /// <summary>
    /// Holds the x component for each wave, one per vector lane. CalculateDirectionVectors fills
    /// these, and both the shader upload and SampleHeight read them.
    /// </summary>
    private Vector4 directionsX;
    private Vector4 directionsZ;
    public Vector4 frequencies2;
    public Vector4 speeds2;
    [Tooltip("Wavefront movement direction in angle degrees.")]
    public Vector4 directions2;
    private Vector4 directionsX2;
    private Vector4 directionsZ2;

	public bool wavesEnabled = true;
	
	/// <summary>
	/// Per-wave exponents applied to the sine after it is remapped into 0..1. A value of 1 keeps a
	/// plain sine, while larger values narrow the crests and widen the troughs.
	/// </summary>
	public Vector4 k = Vector4.one;
	public Vector4 k2 = Vector4.one;

    internal SplineData shoreSplineData;
    private float offsetY;
	/// <summary>
	/// Starts true so the first Update uploads the shader state without any inspector edit.
	/// </summary>
	private bool dirty = true;


	void OnValidate()
	{
		dirty = true;
	}

	void Update()
	{
		if (dirty)
			Init();
	}

	internal void ServerStart()
	{
		// Expects a Lake component on the same object. If that lake has no shore spline,
		// shoreSplineData is left unchanged.
		Spline shoreSpline = GetComponent<Lake>().shoreSpline;
		if (shoreSpline)
		{
			shoreSpline.ServerStart();
			shoreSplineData = shoreSpline.data;
		}
	}

    void Init()
    {
		offsetY = transform.position.y;
		CalculateDirectionVectors();
        SetVertexWaveShaderVariables();
		dirty = false;
    }

	void CalculateDirectionVectors()
	{
        directionsX = new Vector4
        (
            Angle.FromDegrees(directions.x).ToDir().x,
            Angle.FromDegrees(directions.y).ToDir().x,
            Angle.FromDegrees(directions.z).ToDir().x,
            Angle.FromDegrees(directions.w).ToDir().x
        );
        directionsZ = new Vector4
        (
            Angle.FromDegrees(directions.x).ToDir().z,
            Angle.FromDegrees(directions.y).ToDir().z,
            Angle.FromDegrees(directions.z).ToDir().z,
            Angle.FromDegrees(directions.w).ToDir().z
        );

        directionsX2 = new Vector4
        (
            Angle.FromDegrees(directions2.x).ToDir().x,
            Angle.FromDegrees(directions2.y).ToDir().x,
            Angle.FromDegrees(directions2.z).ToDir().x,
            Angle.FromDegrees(directions2.w).ToDir().x
        );
        directionsZ2 = new Vector4
        (
            Angle.FromDegrees(directions2.x).ToDir().z,
            Angle.FromDegrees(directions2.y).ToDir().z,
            Angle.FromDegrees(directions2.z).ToDir().z,
            Angle.FromDegrees(directions2.w).ToDir().z
        );
    }
	
	void SetVertexWaveShaderVariables()
	{
		Utils.SetShaderKeyword("APPLY_SECONDARY_VERTEX_WAVE_SET", applySecondaryWaveSet);
		// Uploads the same Y that Init caches in offsetY, which keeps the shader and SampleHeight
		// on one base level.
		Shader.SetGlobalFloat("_VertexWaveOffsetY", transform.position.y);
		Shader.SetGlobalFloat("_VertexWaveDampingDepth", dampingDepth);
		// Disabling waves only zeroes the amplitudes, so the shaders get a flat surface while the
		// other parameters stay uploaded.
		Shader.SetGlobalVector("_VertexWaveAmplitudes", !wavesEnabled ? Vector4.zero : amplitudes);
		Shader.SetGlobalVector("_VertexWaveFrequencies", frequencies);
		Shader.SetGlobalVector("_VertexWaveSpeeds", speeds);
		Shader.SetGlobalVector("_VertexWaveDirectionsX", directionsX);
		Shader.SetGlobalVector("_VertexWaveDirectionsZ", directionsZ);
		Shader.SetGlobalVector("_VertexWaveK", k);
		Shader.SetGlobalVector("_VertexWaveFrequencies2", frequencies2);
		Shader.SetGlobalVector("_VertexWaveSpeeds2", speeds2);
		Shader.SetGlobalVector("_VertexWaveDirectionsX2", directionsX2);
		Shader.SetGlobalVector("_VertexWaveDirectionsZ2", directionsZ2);
		Shader.SetGlobalVector("_VertexWaveK2", k2);
	}
	
	
	// NOTE: this method SHOULD match the vertex wave code in the shaders very closely!
	internal float SampleHeight(Vec2 pos, float terrainHeight, float t, float waveScale)
	{
		float height = offsetY;
		if (wavesEnabled)
		{
			// Gives the water depth as a fraction of dampingDepth, clamped to 0..1. For example,
			// surface 0, terrain -2 and dampingDepth 4 give 0.5, so waves shrink toward shallow
			// shores.
			float dampingFactor = Mathf.Clamp01((height - terrainHeight)/dampingDepth);
			float waveDisplacement = 0.0f;
			// Phase for each wave: the position projected onto the negated direction, scaled by
			// frequency, plus time multiplied by speed.
			Vector4 parc = Vector4.Scale(-directionsX * pos.x + -directionsZ * pos.z, frequencies) + t * speeds;
			Vector4 s = new Vector4(Mathf.Sin(parc.x), Mathf.Sin(parc.y), Mathf.Sin(parc.z), Mathf.Sin(parc.w));
			// Remaps the sine to 0..1 and raises it to k. For example, s=0 with k=2 gives 0.25,
			// which the later *2-1 turns into -0.5 of the amplitude.
			Vector4 pFirst = new Vector4(
				Mathf.Pow((s.x + 1.0f) * 0.5f, k.x),
				Mathf.Pow((s.y + 1.0f) * 0.5f, k.y),
				Mathf.Pow((s.z + 1.0f) * 0.5f, k.z),
				Mathf.Pow((s.w + 1.0f) * 0.5f, k.w));
			if (applySecondaryWaveSet)
			{
				Vector4 parc2 = Vector4.Scale(-directionsX2 * pos.x + -directionsZ2 * pos.z, frequencies2) + t * speeds2;
				Vector4 s2 = new Vector4(Mathf.Sin(parc2.x), Mathf.Sin(parc2.y), Mathf.Sin(parc2.z), Mathf.Sin(parc2.w));
				Vector4 pSecond = new Vector4(
					Mathf.Pow((s2.x + 1.0f) * 0.5f, k2.x),
					Mathf.Pow((s2.y + 1.0f) * 0.5f, k2.y),
					Mathf.Pow((s2.z + 1.0f) * 0.5f, k2.z),
					Mathf.Pow((s2.w + 1.0f) * 0.5f, k2.w));
				// The secondary set multiplies the primary shape lane by lane before the remap to
				// -1..1. Only the primary amplitudes scale the result.
				waveDisplacement = Vector4.Dot(Vector4.Scale(pFirst, pSecond) * 2.0f - Vector4.one, amplitudes);
			}
			else
			{
				waveDisplacement = Vector4.Dot(pFirst * 2.0f - Vector4.one, amplitudes);
			}
			// waveScale lets callers scale the displacement without touching the shared wave
			// parameters.
			height += waveDisplacement * dampingFactor * waveScale;
		}
		
		return height;
	}
}
