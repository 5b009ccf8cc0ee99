// Stand-in for the Unity engine: UnityEngine.Video (VideoPlayer, VideoClip). A player keeps its
// clip, target and whether it is prepared and plays; no frames are decoded or shown.
using System.Collections.Generic;

namespace UnityEngine.Video
{
	public sealed class VideoClip : Object
	{
		public double length { get; internal set; }
		public uint width { get; internal set; }
		public uint height { get; internal set; }
	}

	public sealed class VideoPlayer : Behaviour
	{
		readonly Dictionary<ushort, AudioSource> audioTargets = new Dictionary<ushort, AudioSource>();
		VideoClip videoClip;

		public VideoClip clip { get => videoClip; set { if (value != videoClip) { videoClip = value; isPrepared = false; isPlaying = false; } } }
		public RenderTexture targetTexture { get; set; }
		public bool isLooping { get; set; }
		public bool playOnAwake { get; set; } = true;
		public bool isPrepared { get; private set; }
		public bool isPlaying { get; private set; }
		public bool isPaused => isPrepared && !isPlaying;

		// A clip is ready as soon as it is asked for; without a clip there is nothing to prepare.
		public void Prepare() { if (videoClip != null) isPrepared = true; }
		public void Play() { Prepare(); isPlaying = isPrepared; }
		public void Pause() { if (isPlaying) isPlaying = false; }
		public void Stop() { isPlaying = false; isPrepared = false; }

		public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => audioTargets[trackIndex] = source;
	}
}
