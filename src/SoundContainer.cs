using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class SoundRecord
{
    public AudioClip sound;
	public float weight = 1f;

    public SoundRecord(AudioClip sound)
    {
        this.sound = sound;
    }

	/// <summary>
	/// Alias for weight, presumably read by the randomizer as a playback counter.
	/// </summary>
	public float counter
	{
		get { return weight; }
		set { weight = value; }
	}
}

/// <summary>
/// Logics of a sound container that is designed for 3D sounds.
/// </summary>
public class SoundContainer : MonoBehaviour
{
	/// <summary>
	/// Slots are cleared to null rather than removed, so the indices held by other containers stay
	/// valid.
	/// </summary>
	static List<SoundContainer>		soundsToMonitor = new List<SoundContainer>();
	static Profiler.Section			profileRequestMonitoring = new Profiler.Section("SoundContainer.RequestMonitoring", Profiler.Frame.Client);
	static Profiler.Section			profileClientUpdate = new Profiler.Section("SoundContainer.ClientUpdate", Profiler.Frame.Client);

	int								monitorIndex = -1;

    /// <summary>
    /// Allow variations of sounds to be selected in a way that optimizes their playback counters.
    /// </summary>
	[Tooltip("Sounds with least playback counter should be played")]
	public bool						nonRepeating = false;
    /// <summary>
    /// The clips with replay counters that will be used for playback.
    /// </summary>
    public SoundRecord[]            sounds;

    /// <summary>
    /// Additional container that is parented to this.
    /// </summary>
    /// <remarks>
    /// This allows attaching the container class to a different object, and the additional sound will still be linked to transform of this component.
    /// For example, we can add it to a unit and link to the head bone.
    /// </remarks>
    GameObject				        soundContainer;
    /// <summary>
    /// This is the actual component shared across all sound types.
    /// </summary>
    internal AudioSource	        soundSource;


	internal const int			rolloffCurveNodeCount = 5;

	[Range(0.1f, 3)]
	public float								minPitch = 1;
	[Range(0.1f, 3)]
	public float								maxPitch = 1;
	
	protected SoundRandomizer					randomizer = new SoundRandomizer();

	internal float								basePitch = 1;


	/// <summary>
	/// Sets up the container for initial runtime usage.
	/// </summary>
	internal void Setup(AudioClip[] sounds, AudioMixerGroup mixerGroup, float volume, float minDist, float maxDist)
	{
		// create a new container
		soundContainer = new GameObject("SoundContainer");
		soundContainer.transform.parent = gameObject.transform;
		soundContainer.transform.localPosition = Vector3.zero;
		// Kept inactive while it is configured and activated only at the end of Setup.
		soundContainer.SetActive(false);
		
		// get its AS's and set up default properties for all
        soundSource                             = soundContainer.AddComponent<AudioSource>();
        soundSource.playOnAwake                 = false;
        soundSource.loop                        = false;
        // 128 is the default middle priority on Unity's 0–256 scale.
        soundSource.priority                    = 128;
        soundSource.outputAudioMixerGroup       = mixerGroup;
        soundSource.clip                        = null;
        soundSource.volume                      = volume;
        soundSource.spatialBlend                = 1;
        soundSource.minDistance                 = minDist;
        soundSource.maxDistance                 = maxDist;

        soundSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, RolloffCorrection.GenerateCurve(minDist, maxDist, rolloffCurveNodeCount));
        soundSource.rolloffMode = AudioRolloffMode.Custom;

        SetClips(sounds);

        // activate the object and then deactivate the AS so the sound will be played only when the user called container's Play() method
        soundContainer.SetActive(true);
        // The source stays disabled until PreparePlay enables it, and MonitorUpdate disables it
        // again once playback ends.
        soundSource.enabled = false;
    }
    /// <summary>
    /// Sets up the container for later reference as a source of random clips only.
    /// </summary>
    /// <remarks>
    /// Used to define variety of clips for pooled sounds.
    /// </remarks>
    internal void SetupAsAddon(AudioSource soundSource)
    {
        this.soundSource = soundSource;
		// define a randomizer on a filtered clip list
		randomizer.SetupAddonClips(sounds, nonRepeating);
		if(soundSource)
        {
            soundSource.enabled = false;
        }
    }

    /// <summary>
    /// Updates available sounds from data.
    /// </summary>
    internal void SetClips(AudioClip[] sounds)
    {
		randomizer.SetClips(sounds, nonRepeating);
    }


	/// <summary>
	/// Returns playback status.
	/// </summary>
	internal bool IsPlaying()
	{
		return (soundSource && soundSource.isPlaying);
	}

	/// <summary>
	/// Initiates playback immediately.
	/// </summary>
	internal virtual void Play()
	{
		if(PreparePlay()) soundSource.Play();
	}

    /// <summary>
    /// Initiates playback with specified delay.
    /// </summary>
	internal void PlayDelayed(float delay)
	{
		if(PreparePlay()) soundSource.PlayDelayed(delay);
	}

	private bool PreparePlay()
	{
		if(soundSource && randomizer.IsValid())
		{
			// Each play takes a new slot unless this container still holds its earlier one, so a
			// replay before the monitor clears it reuses that slot.
			if(monitorIndex < 0 || soundsToMonitor[monitorIndex] != this) monitorIndex = RequestMonitoring(this);
			// pick a clip
			soundSource.clip = randomizer.GetNextClip();
			soundSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
			soundSource.enabled = true;	// make sure it is enabled during playback

            return true;
		}
        return false;
	}

    /// <summary>
    /// Stops playback at any time.
    /// </summary>
	internal void Stop()
	{
		if(soundSource && soundSource.isPlaying)
		{
			soundSource.Stop();
			soundSource.enabled = false;

			ResignMonitoring(monitorIndex);
		}
	}

	/// <summary>
	/// Pauses playback.
	/// </summary>
	internal void Pause()
	{
		if(soundSource) soundSource.Pause();
	}

    /// <summary>
    /// Attaches the sound container to the specified transform.
    /// </summary>
    /// <remarks>
    /// Useful when you need to animate the playback, linking it to a specific object, for example a bone of character's head.
    /// Useful when attaching bird sound to a gameObject that might move in the future.
    /// </remarks>
    internal virtual void AttachTo(Transform attachment)
	{
		if(soundContainer)
		{
			soundContainer.transform.parent = attachment;
			soundContainer.transform.localPosition = Vector3.zero;
			soundContainer.transform.localRotation = Quaternion.identity;
        }
    }


	private void MonitorUpdate()
	{
		// Finds sources that finished on their own and disables them, releasing their monitor
		// slots.
		if(soundSource && soundSource.enabled && !soundSource.isPlaying)
		{
			soundSource.enabled = false;

			ResignMonitoring(monitorIndex);
		}
	}

	/// <summary>
	///returns reference to the place where the sound source should be placed
	/// </summary>
	private static int RequestMonitoring(SoundContainer sound)
	{
		Profiler.BeginSample("SoundContainer.RequestMonitoring");
		profileRequestMonitoring.Begin();

		// find first non null in the list, provide index that would be used for unsetting the reference automatically in the future and assign a new one
        int            position      = soundsToMonitor.FindIndex(s => s == null);
        if(position < 0)
        {
			position	= soundsToMonitor.Count;
			soundsToMonitor.Add(sound);
		}
        else
        {
            soundsToMonitor[position] = sound;
        }

		profileRequestMonitoring.End();
		Profiler.EndSample();
		return position;
    }

	private static void ResignMonitoring(int idx)
	{
		// index of monitoring position of -1 means that this sound wasn't player
		if(idx < 0) return;

		// The slot is cleared, but the caller's monitorIndex keeps its value.
		soundsToMonitor[idx] = null;
	}
	
	/// <summary>
	/// Keeps track of all enabled sounds so that we can (de)activate their AudioSources as needed.
	/// </summary>
	/// <remarks>
	/// We don't use event CLIENT_BEFORE_ANIMATION (as we do with other types of predictable LODs) since there might be lags that affect consistency of animation and music updates.
	/// </remarks>
	internal static void ClientUpdate()
	{
		profileClientUpdate.Begin();
		// Iterates from the end because MonitorUpdate nulls entries while the loop is running.
		for(int i = soundsToMonitor.Count - 1 ; i >= 0 ; i--)
		{
			if(soundsToMonitor[i])
			{
				soundsToMonitor[i].MonitorUpdate();
			}
		}
		profileClientUpdate.End();
	}
}
