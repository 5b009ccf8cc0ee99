using UnityEngine;

/// <summary>
/// A container that stores sound looped and occupying one AudioSource while playing.
/// </summary>
public class PooledSoundLoop : MonoBehaviour, PooledSoundOwner
{
	/// <summary>
	/// AudioSource that should only have the clip referenced set up. This component is deactivated and never called.
	/// </summary>
	public GameObject						prototypeContainer;
	internal AudioSource					prototype;
	AudioClip								clip;
	
	/// <summary>
	/// Reference to AudioSource for states synchronization purposes.
	/// </summary>
	internal AudioSource					soundSource;
	internal float							currentPriority;


	/// <summary>
	/// Sound class.
	/// </summary>
	[Space]
	public SoundPool.SoundClass				soundClass = SoundPool.SoundClass.LightImpact;
	/// <summary>
	/// Arbitrary shift applied to priority when selecting sounds that should be played.
	/// </summary>
	[Range(0.5f, 2)]
	public float							priorityShift = 1;

	internal float							volume = 1;
	internal float							pitch = 1;

	/// <summary>
	/// Initialize the pooled loop instance: store references to the prototype AudioSource component and AudioClip.
	/// </summary>
	internal void InitializePooledLoop(UnityEngine.AudioClip clip = null)
	{
		// get AudioSource and get its AudioClip
		prototype	= (prototypeContainer != null) ? prototypeContainer.GetComponent<AudioSource>() : null;

		// clip overriden by the script
		if(clip)
		{
			this.clip = clip;
		}
		// use whatever set in the prototype
		else
		{
			// Throws when neither clip nor prototypeContainer is given, because prototype is then
			// null.
			this.clip = prototype.clip;
		}
	}

	/// <summary>
	/// Returns base volume of the sound source. Used for sound source fading.
	/// </summary>
	internal float GetBaseVolume()
	{
		return (prototype) ? prototype.volume : 1f;
	}


	/// <summary>
	/// Updates data in the pooled loop component.
	/// </summary>
	internal void UpdatePooledLoop(Transform at, bool playRequested, float volume, float pitch, bool updatePitch)
	{
		// A loop that is not playing keeps volume 0, so a source handed back to it later stays
		// silent.
		this.volume	= playRequested ? volume : 0;

		if(updatePitch)
			this.pitch = pitch;

		// put a request if this slot should play something
		if(playRequested)
		{
			// Requests are renewed every update while playing, and the pool decides whether a
			// source is granted.
			MonoBehaviourSingleton<SoundPool>.instance.RequestLoop(this, soundClass);
		}
		// otherwise break, we're finished here
		else if(soundSource && soundSource.isPlaying)
		{
			soundSource.Stop();
		}
	}

	/// <summary>
	/// Keeps track of playing sound. Called by pool instance.
	/// </summary>
	internal void UpdateSound()
	{
		if(soundSource)
		{
			if(!soundSource.isPlaying)
			{
				// A stopped source gets the clip reassigned and is restarted, which also restores
				// it after a revoke or a reuse.
				soundSource.clip = clip;
				soundSource.enabled = true;	// make sure AudioSource is enabled during playback
				soundSource.Play();
			}

			soundSource.volume = volume;
			soundSource.pitch = pitch;
		}
	}

	public void RevokeSound()
	{
		if(soundSource != null)
		{
			soundSource.Stop();
			soundSource = null;
		}
	}
}
