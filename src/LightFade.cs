using UnityEngine;

public class LightFade : MonoBehaviour
{
	private Light currentLight;
	private float startTime = 0.0f;
	public float delay = 0.0f;
	public AnimationCurve intensity;

	// Use this for initialization
	void Start ()
	{
		currentLight = this.GetComponent (typeof(Light)) as Light;
	}
	
	// Update is called once per frame
	void Update ()
	{
		// Elapsed time is counted up to delay before the range starts shrinking.
		if (startTime < delay)
		{
			startTime += Time.deltaTime;
			return;
		}

		// Each frame removes a deltaTime fraction of the remaining range, so it falls off
		// exponentially.
		currentLight.range = Mathf.Lerp (currentLight.range, 0, Time.deltaTime);
	}
}
