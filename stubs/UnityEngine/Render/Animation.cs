// Stand-in for the Unity engine: animation (Animator, Animation, AnimationClip, AnimationCurve, Gradient).
// Keeps the state the game tells an animator to play and times it by the frame clock; the clip named like
// the state in the animator's controller, if any, sets the values it animates on the animator's object as
// at the clip's start (no motion plays). Curves and gradients evaluate for real. Nothing is posed or drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum WrapMode { Loop = 2, PingPong = 4, ClampForever = 8 }
	public enum AnimationCullingType { AlwaysAnimate = 0 }

	[Serializable]
	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
	}

	// Its fields are marked serialized so that copying a script copies its curves whole.
	[Serializable]
	public class AnimationCurve
	{
		[SerializeField] List<Keyframe> keyList = new List<Keyframe>();

		public AnimationCurve() { }

		[field: SerializeField] public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
		[field: SerializeField] public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
		public int length => keyList.Count;
		public Keyframe this[int index] => keyList[index];

		public Keyframe[] keys
		{
			get => keyList.ToArray();
			set { keyList = new List<Keyframe>(value); keyList.Sort((a, b) => a.time.CompareTo(b.time)); }
		}

		// Adds a key with smooth tangents (the slope between its neighbours) and returns its index,
		// or -1 when a key already stands at that time.
		public int AddKey(float time, float value)
		{
			int index = 0;
			while (index < keyList.Count && keyList[index].time < time) index++;
			if (index < keyList.Count && keyList[index].time == time) return -1;
			keyList.Insert(index, new Keyframe(time, value));
			for (int i = Math.Max(0, index - 1); i <= Math.Min(keyList.Count - 1, index + 1); i++) SmoothTangents(i);
			return index;
		}

		void SmoothTangents(int i)
		{
			Keyframe k = keyList[i];
			Keyframe prev = keyList[Math.Max(0, i - 1)], next = keyList[Math.Min(keyList.Count - 1, i + 1)];
			float slope = next.time != prev.time ? (next.value - prev.value) / (next.time - prev.time) : 0f;
			k.inTangent = k.outTangent = slope;
			keyList[i] = k;
		}

		// Cubic Hermite between the keys around the time; outside them the wrap modes apply.
		public float Evaluate(float time)
		{
			if (keyList.Count == 0) return 0f;
			if (keyList.Count == 1) return keyList[0].value;
			float start = keyList[0].time, end = keyList[keyList.Count - 1].time, span = end - start;
			if (time < start || time > end)
			{
				WrapMode mode = time < start ? preWrapMode : postWrapMode;
				if (span > 0f && mode == WrapMode.Loop) time = start + Repeat(time - start, span);
				else if (span > 0f && mode == WrapMode.PingPong) { float t = Repeat(time - start, span * 2f); time = start + (t > span ? span * 2f - t : t); }
				else return time < start ? keyList[0].value : keyList[keyList.Count - 1].value;
			}
			int i = 1;
			while (i < keyList.Count - 1 && keyList[i].time < time) i++;
			Keyframe a = keyList[i - 1], b = keyList[i];
			float dt = b.time - a.time;
			if (dt <= 0f) return b.value;
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
			float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
			return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
		}

		static float Repeat(float t, float length) => t - (float)Math.Floor(t / length) * length;
	}

	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;
		public GradientColorKey(Color col, float time) { color = col; this.time = time; }
	}

	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;
		public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
	}

	[Serializable]
	public class Gradient
	{
		[field: SerializeField] public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		[field: SerializeField] public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

		// Linear blend between the keys around the time, colour and alpha apart.
		public Color Evaluate(float time)
		{
			float r = 1f, g = 1f, b = 1f, alpha = 1f;
			GradientColorKey[] c = colorKeys;
			if (c.Length > 0)
			{
				int i = 0;
				while (i < c.Length && c[i].time < time) i++;
				Color col = i == 0 ? c[0].color : i == c.Length ? c[c.Length - 1].color : Color.Lerp(c[i - 1].color, c[i].color, (time - c[i - 1].time) / Math.Max(1e-6f, c[i].time - c[i - 1].time));
				r = col.r; g = col.g; b = col.b;
			}
			GradientAlphaKey[] a = alphaKeys;
			if (a.Length > 0)
			{
				int i = 0;
				while (i < a.Length && a[i].time < time) i++;
				alpha = i == 0 ? a[0].alpha : i == a.Length ? a[a.Length - 1].alpha : Mathf.Lerp(a[i - 1].alpha, a[i].alpha, (time - a[i - 1].time) / Math.Max(1e-6f, a[i].time - a[i - 1].time));
			}
			return new Color(r, g, b, alpha);
		}
	}

	// A clip's curves, each animating a field or property of a component, named as the engine names it (m_Alpha for alpha).
	public class AnimationClip : Object
	{
		readonly List<(string path, Type type, string member, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();

		public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
		{
			string member = propertyName.StartsWith("m_") ? char.ToLowerInvariant(propertyName[2]) + propertyName.Substring(3) : propertyName;
			curves.Add((relativePath, type, member, curve));
		}

		// Sets each animated value, found from go by its path, to its curve's value at the time (a bool is on when not 0).
		public void SampleAnimation(GameObject go, float time)
		{
			foreach (var (path, type, member, curve) in curves)
			{
				Transform target = path.Length == 0 ? go.transform : go.transform.Find(path);
				Component component = target != null ? target.GetComponent(type) : null;
				if (component == null)
					continue;
				float value = curve.Evaluate(time);
				FieldInfo field = type.GetField(member);
				PropertyInfo property = type.GetProperty(member);
				Type valueType = field?.FieldType ?? property?.PropertyType;
				object boxed = valueType == typeof(bool) ? value != 0f : value;
				if (field != null)
					field.SetValue(component, boxed);
				else
					property?.SetValue(component, boxed);
			}
		}
	}

	// The clips of the controller's states, each named like its state.
	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
	}
	public class Avatar : Object { }

	public struct AnimatorStateInfo
	{
		internal int pathHash;
		internal float normalized;

		public int fullPathHash => pathHash;
		public float normalizedTime => normalized;
	}

	public class Animator : Behaviour
	{
		// Clips play no motion here; each state lasts this long, as an empty state does in the engine.
		const float StateLength = 1f;
		int statePathHash, pendingPathHash, pendingFrame = -1;
		float stateStart;

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		// CRC-32 of the name, as the engine hashes state and parameter names.
		public static int StringToHash(string name)
		{
			uint crc = 0xffffffff;
			foreach (char ch in name)
			{
				crc ^= (byte)ch;
				for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
			}
			return (int)~crc;
		}

		public void Play(string stateName) => Queue(StringToHash("Base Layer." + stateName));
		public void Play(int stateNameHash) => Queue(stateNameHash);

		// The engine moves to the state at the animator's next update, not during Play. The state's clip
		// sets its values at once (the engine's update comes later in the same frame).
		void Queue(int pathHash)
		{
			pendingPathHash = pathHash;
			pendingFrame = Time.frameCount;
			if (runtimeAnimatorController == null)
				return;
			foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
			{
				if (StringToHash("Base Layer." + clip.name) == pathHash || StringToHash(clip.name) == pathHash)
					clip.SampleAnimation(gameObject, 0f);
			}
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			if (pendingFrame >= 0 && Time.frameCount > pendingFrame)
			{
				statePathHash = pendingPathHash;
				stateStart = Time.time;
				pendingFrame = -1;
			}
			return new AnimatorStateInfo { pathHash = statePathHash, normalized = (Time.time - stateStart) / StateLength };
		}
	}

	public class AnimationState
	{
		public string name { get; internal set; }
		internal bool enabled;
	}

	// Legacy animation: its states come with the model's clips, which are not loaded here.
	public class Animation : Behaviour, IEnumerable
	{
		readonly List<AnimationState> states = new List<AnimationState>();

		public AnimationCullingType cullingType { get; set; }

		// Plays the named state alone; false when there is none by that name.
		public bool Play(string animation)
		{
			AnimationState target = states.Find(s => s.name == animation);
			if (target == null) return false;
			foreach (AnimationState s in states) s.enabled = false;
			target.enabled = true;
			return true;
		}
		public IEnumerator GetEnumerator() => states.GetEnumerator();
	}
}
