using UnityEngine;

/// <summary>
/// Container for a pooled sound effect like footsteps or impact hits for unit / behaviour ambiences.
/// Occupies one AudioSource while playing.
/// </summary>
public class PooledSoundContainer : SoundContainer
{
	/// <summary>
	/// Sound class.
	/// </summary>
	[Space]
	public SoundPool.SoundClass			soundClass = SoundPool.SoundClass.LightImpact;
	/// <summary>
	/// Arbitrary shift applied to priority when selecting sounds that should be played.
	/// </summary>
	[Range(0.5f, 2)]
	public float						priorityShift = 1;

	/// <summary>
	/// Request playback from sounds pool.
	/// </summary>
	/// <remarks>
	/// The sound will be played the the same place where the source is, with a copy of its volume and attenuation properties.
	/// Useful for impact spawning sound.
	/// </remarks>
	internal void PlayPooled(Transform at, AudioSource source)
	{
		// The randomizer is rebuilt from sounds on every call, so edits to sounds take effect
		// immediately.
		randomizer.SetupAddonClips(sounds, nonRepeating);
		if(!randomizer.IsValid()) return;

		// grab an AudioSource and prepare it for being used
		AudioSource soundSource = MonoBehaviourSingleton<SoundPool>.instance.RequestAudioSource(soundClass, at, source.volume, source.minDistance, source.maxDistance, priorityShift, null, source);
		if(soundSource)
		{
			soundSource.enabled = true;
			soundSource.clip = randomizer.GetNextClip();
			soundSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
			soundSource.Play();
		}
	}
}
