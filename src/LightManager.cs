/*
 * Animates a Light's range and intensity from curves after a delay, advanced by calls to
 * ClientUpdate rather than Update. Play, Pause and Stop set the on flag and the light's enabled
 * state, while Restart and Stop also reset both timers.
 */
using UnityEngine;

[SelectionBase]
[ExecuteInEditMode]
public class LightManager : MonoBehaviour
{
	private float startTime = 0.0f;
	private float currentTime = 0.0f;
	private float editorTime = 0.0f;

	internal Light currentLight;

	public float delay = 0.0f;
	public float duration = 0.0f;
	public AnimationCurve range;
	public AnimationCurve intensity;
	public bool repeat = false;
	internal bool on = true;

	internal float completeDuration 	{ get { return delay + duration; } }

	void Awake()
	{
		currentLight = GetComponent(typeof(Light)) as Light;
		UpdateLight();
	}

	internal void Restart()
	{
		currentTime = 0.0f;
		startTime = 0.0f;
		if (!Application.isPlaying)
			editorTime = Time.realtimeSinceStartup;
		Play();
	}

	internal void Play()
	{
		on = true;
		UpdateLight();
	}

	internal void Stop()
	{
		Restart();
		Pause();
	}

	internal void Pause()
	{
		on = false;
		UpdateLight();
	}

	void UpdateLight()
	{
		if (currentLight)
			currentLight.enabled = on;
	}

	internal void ClientUpdate()
	{
		if(!on)
			return;

		float deltaTime = Time.deltaTime;
		// editorTime is set only by Restart outside play mode; from then on, real time between
		// calls replaces Time.deltaTime.
		if(editorTime > 0.0f)
		{
			deltaTime = Time.realtimeSinceStartup - editorTime;
			editorTime = Time.realtimeSinceStartup;
		}

		// The frame whose step reaches the delay still returns here, so the curves start one frame
		// later.
		if (startTime < delay)
		{
			startTime += deltaTime;
			return;
		}

		startTime += deltaTime;
		// startTime includes the delay, so it is compared with the delay plus the duration. The curves are still
		// applied this frame.
		if(startTime >= completeDuration)
		{
			on = false;
			UpdateLight();
		}

		// currentTime counts from the end of the delay; an empty curve or one past its last key
		// counts as complete, and repeat restarts the curves only when both are complete.
		currentTime += deltaTime;
		bool complete = true;
		if (range.length > 0)
		{
			if (currentTime <= range[range.length - 1].time)
			{
				currentLight.range = range.Evaluate(currentTime);
				complete = false;
			}
		}
		if (intensity.length > 0)
		{
			if (currentTime <= intensity[intensity.length - 1].time)
			{
				currentLight.intensity = intensity.Evaluate(currentTime);
				complete = false;
			}
		}
		if(complete && repeat)
			currentTime = 0.0f;
	}
}
