// Stand-in for the Unity engine: UnityEngine.Video (VideoPlayer, VideoClip). A player keeps its
// clip, target and whether it is prepared and plays; no frames are decoded or shown.
using System.Collections.Generic;

namespace UnityEngine.Video
{
	public sealed class VideoClip : Object { }

	public sealed class VideoPlayer : Behaviour
	{
		readonly Dictionary<ushort, AudioSource> audioTargets = new Dictionary<ushort, AudioSource>();
		VideoClip videoClip;

		public VideoClip clip { get => videoClip; set { if (value != videoClip) { videoClip = value; isPrepared = false; isPlaying = false; } } }
		public RenderTexture targetTexture { get; set; }
		public bool isLooping { get; set; }
		public bool isPrepared { get; private set; }
		public bool isPlaying { get; private set; }

		// A clip is ready as soon as it is asked for; without a clip there is nothing to prepare.
		public void Play() { isPrepared = videoClip != null; isPlaying = isPrepared; }
		public void Stop() { isPlaying = false; isPrepared = false; }

		public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => audioTargets[trackIndex] = source;
	}
}
