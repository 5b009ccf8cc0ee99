using UnityEngine;

/// <summary>
/// Container for a pooled sound.
/// </summary>
/// <remarks>
/// This class is designed to be used *only* by PooledSoundContainer.
/// To set up the container, first call Setup(). Then any number of SetClips().
/// Use Play() and Stop() to control the container.
/// Make sure that you save a reference to this object, otherwise the Play() requests will just get ignored.
/// </remarks>
public class PooledSound : PooledSoundOwner
{
	/// <summary>
	/// A single sound that borrows an AudioSource from SoundPool only when Play is called and gives
	/// it up through RevokeSound.
	/// </summary>
	SoundRandomizer randomizer	= new SoundRandomizer();
	
	internal float				minPitch	= 1;
	internal float				maxPitch	= 1;
	float						volume;
	float						minDist;
	float						maxDist;
	float						priorityShift;
	bool						nonRepeating;
	
	AnimationCurve				rolloffCurve;
	AnimationCurve				filterCurve;

	float						basePitch	= 1;

	Transform					attachTo;
	SoundPool.SoundClass		soundClass;
	PooledSound					parentContainer;

	internal AudioSource		soundSource;
	
	
	
	/// <summary>
	/// Sets up the container with initial values.
	/// </summary>
	internal void Setup(Transform attachTo, AudioClip[] sounds, SoundPool.SoundClass soundClass, float volume, float minDist, float maxDist, float priorityShift, AnimationCurve filter)
	{
		this.soundClass = soundClass;
		this.volume = volume;
		this.minDist = minDist;
		this.maxDist = maxDist;
		this.priorityShift = priorityShift;
		
		// Five keys shape the falloff between minDist and maxDist.
		this.rolloffCurve = RolloffCorrection.GenerateCurve(minDist, maxDist, 5);
		this.filterCurve = filter;
		
		this.attachTo = attachTo;
		
		this.SetClips(sounds);
	}
	internal void SetupShared(PooledSound source, AudioClip[] sounds)
	{
		// Shared instances play through the parent's AudioSource, while their clips come from
		// their own randomizer.
		parentContainer = source;

		this.soundClass = source.soundClass;
		this.volume = source.volume;
		this.minDist = source.minDist;
		this.maxDist = source.maxDist;
		this.priorityShift = source.priorityShift;
		
		this.rolloffCurve = RolloffCorrection.GenerateCurve(minDist, maxDist, 5);
		this.filterCurve = source.filterCurve;
		
		this.attachTo = source.attachTo;

		SetClips(sounds);
    }

	/// <summary>
	/// Updates available sounds from data.
	/// </summary>
	internal void SetClips(AudioClip[] sounds)
	{
		randomizer.SetClips(sounds, nonRepeating);
	}

	internal void AttachTo(Transform attachment)
	{
		attachTo = attachment;
		if(soundSource)
		{
			soundSource.transform.position = attachTo.position;
		}
	}

	/// <summary>
	/// Requests sound playback.
	/// </summary>
	/// <remarks>
	/// The playback will happen if any sound is available in the container (any AudioClips in the 'sounds' array) and if there is an audio source available for this sound.
	///
	/// This method can be called any number of times during each frame, at no cost. However at most one sound will be played.
	/// </remarks>
	internal void Play(bool stopBeforePlay)
	{
		if(!randomizer.IsValid()) return;
		
		// The source is acquired and configured once, and then kept until the pool revokes it.
		PooledSound source	= (parentContainer != null) ? parentContainer : this;

		if(source.soundSource == null)
		{
			// This may return null when the pool has no source to spare; the request is then
			// dropped silently.
			source.soundSource = MonoBehaviourSingleton<SoundPool>.instance.RequestAudioSource(soundClass, attachTo, volume, minDist, maxDist, priorityShift, source, null);
			if(source.soundSource)
			{
				source.soundSource.volume = volume;
				source.soundSource.minDistance = minDist;
				source.soundSource.maxDistance = maxDist;
				source.soundSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloffCurve);
				source.soundSource.rolloffMode = AudioRolloffMode.Custom;

				if(filterCurve != null)
				{
					var filter	= source.soundSource.GetComponent<AudioLowPassFilter>();
					if(filter)
					{
						filter.enabled = true;
						filter.customCutoffCurve = filterCurve;
					}
				}
			}
		}
		
		if(source.soundSource)
		{
			if(stopBeforePlay && source.soundSource.isPlaying) source.soundSource.Stop();
			source.soundSource.enabled = true;
			source.soundSource.clip = randomizer.GetNextClip();
			// minPitch and maxPitch are never changed here, so by default the pitch stays at
			// basePitch.
			source.soundSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
			source.soundSource.Play();
		}
		// else AudioSource wasn't available, let it rest in piece
	}
	
	/// <summary>
	/// Stops all playing sounds.
	/// </summary>
	internal void Stop()
	{
		PooledSound source	= (parentContainer != null) ? parentContainer : this;
		if(source.soundSource && source.soundSource.isPlaying)
		{
			source.soundSource.Stop();
			// Disabling a stopped source is what lets SoundContainer's monitor and this class skip
			// it.
			source.soundSource.enabled = false;	// IMPORTANT!
		}
	}

	public void RevokeSound()
	{
		if(soundSource != null)
		{
			soundSource.Stop();
			// Called by the pool when it takes the source back; the next Play will ask for a new
			// one.
			soundSource = null;
		}
	}
}
