using UnityEngine;

/// <summary>
/// A piece of broken ice. Pieces that stay afloat tilt away from the point that broke them; the
/// others tip over further and sink, and are hidden once under water. A piece can be broken again.
/// </summary>
public class SinkingIcePiece : MonoBehaviour
{
	internal bool staysAfloat;

	public float afloatTilt = 8f;
	public float sinkTilt = 35f;
	public float sinkDepth = 1.5f;
	public float duration = 2f;

	private Vector3 restPosition;
	private Quaternion restRotation;
	private Vector3 axis;
	private float startTime;
	private bool animating;
	private bool initialized;

	internal void Init(Vector3 origin, Material shatteredMaterial, bool staysAfloat)
	{
		this.staysAfloat = staysAfloat;
		if (!initialized)
		{
			restPosition = transform.position;
			restRotation = transform.rotation;
			initialized = true;
		}
		var renderer = GetComponent<Renderer>();
		if (renderer && shatteredMaterial) renderer.sharedMaterial = shatteredMaterial;
		Vector3 away = restPosition - origin;
		away.y = 0f;
		axis = away.sqrMagnitude > 1e-6f ? Vector3.Cross(Vector3.up, away.normalized) : Vector3.right;
		startTime = Time.time;
		animating = true;
		gameObject.SetActive(true);
	}

	void Update()
	{
		if (!animating) return;
		float t = Mathf.Clamp01((Time.time - startTime) / duration);
		float tilt = (staysAfloat ? afloatTilt : sinkTilt) * t;
		transform.rotation = Quaternion.AngleAxis(tilt, axis) * restRotation;
		transform.position = restPosition - (staysAfloat ? Vector3.zero : Vector3.up * sinkDepth * t);
		if (t < 1f) return;
		animating = false;
		if (!staysAfloat) gameObject.SetActive(false);
	}
}
