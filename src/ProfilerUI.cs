using UnityEngine;

/// <summary>
/// The in-game view of the profiler's sections, shown while profiling is enabled.
/// </summary>
public class ProfilerUI : MonoBehaviour
{
	internal static ProfilerUI instance;

	private float shownSince;

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	/// <summary>
	/// Starts the shown figures anew, at the start of a game.
	/// </summary>
	internal void Reset()
	{
		shownSince = Time.realtimeSinceStartup;
	}
}
