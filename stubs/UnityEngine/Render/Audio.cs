// Stand-in for the Unity engine: audio (AudioSource, AudioClip, AudioListener, AudioSettings,
// AudioMixer). Sources keep their settings and whether they play, timed by the frame clock; no
// sound is made.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

		public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
		public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);

		// A mixer made here has no group tree (that lives in the mixer asset), so nothing matches.
		public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
	}

	public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
	public enum AudioRolloffMode { Logarithmic = 0, Custom = 2 }
	public enum AudioSourceCurveType { CustomRolloff = 0 }
	public enum AudioDataLoadState { Unloaded = 0, Loaded = 2, Failed = 3 }

	public sealed class AudioClip : Object
	{
		// Zero when the clip's data is not known here: such a clip plays until stopped.
		public float length { get; internal set; }
		public int frequency { get; internal set; } = 44100;
		public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

		public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
	}

	public static class AudioSettings
	{
		// The audio clock: seconds of unscaled frame time since start.
		public static double dspTime => Time.unscaledTime;
	}

	public class AudioListener : Behaviour
	{
		public static bool pause { get; set; }
		public static float volume { get; set; } = 1f;
	}

	public class AudioLowPassFilter : Behaviour
	{
		public AnimationCurve customCutoffCurve { get; set; }
	}

	public class AudioSource : Behaviour
	{
		Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
		bool playing, paused;
		double start;		// dsp time at which playback starts (later, when scheduled)
		double offset;		// clip position at that time
		double pausedPosition;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public int priority { get; set; } = 128;
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public AudioRolloffMode rolloffMode { get; set; }
		public bool ignoreListenerPause { get; set; }
		public AudioMixerGroup outputAudioMixerGroup { get; set; }

		// Playback position in seconds; a clip of known length stops at its end unless it loops.
		// A scheduled source waits at its start offset.
		double Position => paused ? pausedPosition : offset + System.Math.Max(0.0, AudioSettings.dspTime - start) * pitch;

		public bool isPlaying
		{
			get
			{
				if (playing && !paused && !loop && clip != null && clip.length > 0f && Position >= clip.length) { playing = false; offset = 0.0; }
				return playing && !paused;
			}
		}

		public float time
		{
			get
			{
				if (!isPlaying && !paused) return 0f;
				double p = Position;
				return (float)(clip != null && clip.length > 0f && loop ? p % clip.length : p);
			}
			set
			{
				if (paused) { pausedPosition = value; return; }
				offset = value;
				start = System.Math.Max(start, AudioSettings.dspTime);
			}
		}

		public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set { if (clip != null) time = (float)value / clip.frequency; } }

		// A paused source resumes where it was.
		public void Play()
		{
			if (!paused) { PlayScheduled(AudioSettings.dspTime); return; }
			paused = false;
			time = (float)pausedPosition;
		}
		public void PlayDelayed(float delay) => PlayScheduled(AudioSettings.dspTime + delay);
		public void PlayScheduled(double time)
		{
			// A stopped source starts where its time was set; a playing one starts over.
			if (isPlaying) offset = 0.0;
			start = time;
			playing = true;
			paused = false;
		}
		public void Stop() { playing = false; paused = false; offset = 0.0; }
		public void Pause()
		{
			if (!isPlaying) return;
			pausedPosition = Position;
			paused = true;
		}

		// One-shots mix over the source's clip and are not tracked.
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }

		public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves = new Dictionary<AudioSourceCurveType, AnimationCurve>(curves) { [type] = curve };
	}
}
