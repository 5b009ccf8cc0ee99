using UnityEngine;

/// <summary>
/// Lightning strikes at random times, between minStrikesPerMinute and maxStrikesPerMinute. A
/// strike lights the scene from a random direction and its intensity fades over flashDuration;
/// WeatherControl passes direction, colour and intensity to the shaders.
/// </summary>
public class Lightning : MonoBehaviour
{
	public float minStrikesPerMinute;
	public float maxStrikesPerMinute;
	public Color lightningColor = Color.white;
	public float flashDuration = 0.3f;

	internal Vector3 lightDirection = -Vector3.forward;
	internal float intensity;

	private float nextStrike = -1f;
	private float lastStrike = float.MinValue;

	internal void ClientUpdate()
	{
		float now = Time.time;
		if (nextStrike < 0f) ScheduleStrike(now);
		if (maxStrikesPerMinute > 0f && now >= nextStrike)
		{
			lastStrike = now;
			lightDirection = Quaternion.Euler(Random.Range(20f, 70f), Random.Range(0f, 360f), 0f) * Vector3.forward;
			ScheduleStrike(now);
		}
		intensity = Mathf.Clamp01(1f - (now - lastStrike) / flashDuration);
	}

	private void ScheduleStrike(float now)
	{
		float perMinute = Random.Range(minStrikesPerMinute, maxStrikesPerMinute);
		nextStrike = perMinute > 0f ? now + 60f / perMinute : float.MaxValue;
	}
}
