using UnityEngine;

/// <summary>
/// Runs in the editor only; at play time Start disables it.
/// </summary>
[ExecuteInEditMode]
/// <summary>
/// The script correcting the rolloff of the audio by customizing the rolloff curve according to specifications outlined in Knights audio design guide.
/// </summary>
public class RolloffCorrection : MonoBehaviour
{
	[HideInInspector]
	public AudioSource	audioSource;
	
	float	oldMinDistance;
	float	oldMaxDistance;
	float	oldKeyCount;
	
	public float		minDistance = 50;
	public float		maxDistance = 200;
	
	public int			keyCount = 5;


	/// <summary>
	/// Static, so locking halts correction on every instance at once.
	/// </summary>
	static bool			lockUpdate = false;


	/// <summary>
	/// Prevents immediate correction of rolloff.
	/// </summary>
	public static void LockUpdate()
	{
		lockUpdate = true;
	}
	
	/// <summary>
	/// Allows immediate correction of rolloff.
	/// </summary>
	public static void UnlockUpdate()
	{
		lockUpdate = false;
	}


	void Start()
	{
		if(Application.isPlaying)
		{
			enabled = false;
            return;
		}
		
		// get a source component
		audioSource = GetComponent<AudioSource>();
	}

	void Update()
	{
		if(!audioSource || lockUpdate) return;

		// update curve
		if(minDistance != oldMinDistance || maxDistance != oldMaxDistance || keyCount != oldKeyCount)
		{
			audioSource.minDistance = minDistance;
			// maxDistance is kept at least 1 above minDistance so the curve has a nonzero range.
			audioSource.maxDistance = Mathf.Max(minDistance + 1, maxDistance);
			
			audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, GenerateCurve(audioSource.minDistance, audioSource.maxDistance, Mathf.Max(2, keyCount)));
			
			audioSource.rolloffMode = AudioRolloffMode.Custom;

			oldMinDistance	= minDistance;
			oldMaxDistance	= maxDistance;
			oldKeyCount		= keyCount;
		}
	}

	/// <summary>
	/// Generates the rolloff curve given minimum distance, maximum distance and number of additional keys in between.
	/// </summary>
	internal static AnimationCurve GenerateCurve(float minDistance, float maxDistance, int keyCount)
	{
		var rolloffCurve = new AnimationCurve();

		float epsilon = 0.001f;
		// keyCount 5 between 50 and 200 gives steps of 37.5, placing keys at 50, 87.5, 125, 162.5
		// and 200.
		float distStep = (maxDistance - minDistance) / ((float)keyCount - 1);

		// The epsilon makes sure the key at maxDistance is not lost to float rounding.
		for(float dist = minDistance ; dist < maxDistance + epsilon ; dist += distStep)
		{
			// Quadratic falloff: 1 at minDistance, 0 at maxDistance; at the midpoint 125 the value
			// is 0.25.
			float normDist = 1f/((minDistance - maxDistance)*(minDistance - maxDistance)) * ((dist - maxDistance)*(dist - maxDistance));

			rolloffCurve.AddKey(dist, normDist);
		}
		return rolloffCurve;
	}
}
