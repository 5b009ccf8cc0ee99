// Stand-in for the Unity engine: ParticleSystem and its renderer. A system keeps its modules'
// settings and whether it plays, emits and has live particles, timed by the frame clock; no
// particles are simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

	public class ParticleSystemRenderer : Renderer { }

	public class ParticleSystem : Component
	{
		[Serializable]
		public struct MinMaxCurve
		{
			public ParticleSystemCurveMode mode;
			public float constantMin, constantMax;
			public AnimationCurve curveMin, curveMax;
			public float curveMultiplier;

			public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMin = curveMax = null; curveMultiplier = 1f; }

			public float constant { get => constantMax; set => constantMax = value; }
			public AnimationCurve curve { get => curveMax; set => curveMax = value; }
			public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
		}

		[Serializable]
		public struct Burst
		{
			public float time;
		}

		// Module settings live on the system; the modules are views onto it, as in the engine.
		public struct MainModule
		{
			readonly ParticleSystem s;
			internal MainModule(ParticleSystem system) { s = system; }
			public float duration { get => s.duration; set => s.duration = value; }
			public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
		}

		public struct EmissionModule
		{
			readonly ParticleSystem s;
			internal EmissionModule(ParticleSystem system) { s = system; }
			public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
			public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
			public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
			public int burstCount => s.bursts.Count;
			public int GetBursts(Burst[] bursts)
			{
				int n = Math.Min(bursts.Length, s.bursts.Count);
				s.bursts.CopyTo(0, bursts, 0, n);
				return n;
			}
		}

		float duration = 5f;
		bool loop = true, emissionEnabled = true;
		MinMaxCurve startLifetime = 5f, rateOverTime = 10f, rateOverDistance = 0f;
		readonly List<Burst> bursts = new List<Burst>();

		bool playing, paused, stoppedEmitting;
		float playTime;			// time into the system's run
		float lastClock;		// frame clock when playTime was last brought up to date
		float aliveUntil = -1f;	// playTime at which the last particle dies after emission ended

		public MainModule main => new MainModule(this);
		public EmissionModule emission => new EmissionModule(this);
		public uint randomSeed { get; set; }

		float MaxLifetime
		{
			get
			{
				MinMaxCurve c = startLifetime;
				switch (c.mode)
				{
					case ParticleSystemCurveMode.TwoConstants: return Math.Max(c.constantMin, c.constantMax);
					case ParticleSystemCurveMode.Constant: return c.constantMax;
					default:
						float max = 0f;
						foreach (AnimationCurve curve in new[] { c.curveMin, c.curveMax })
							if (curve != null) foreach (Keyframe k in curve.keys) max = Math.Max(max, k.value);
						return max * c.curveMultiplier;
				}
			}
		}

		void Advance()
		{
			float now = Time.time;
			if (playing && !paused) playTime += now - lastClock;
			lastClock = now;
			if (playing && !stoppedEmitting && !loop && playTime >= duration) { stoppedEmitting = true; aliveUntil = duration + MaxLifetime; }
			if (playing && stoppedEmitting && playTime >= aliveUntil) playing = false;
		}

		public bool isPlaying { get { Advance(); return playing && !paused; } }
		public bool isEmitting { get { Advance(); return playing && !paused && !stoppedEmitting && emissionEnabled; } }

		public bool IsAlive(bool withChildren)
		{
			Advance();
			if (playing || paused) return true;
			if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>()) if (child != this && child.IsAlive(false)) return true;
			return false;
		}

		// Like the engine's calls, these act on the systems below this one too.
		ParticleSystem[] Targets => GetComponentsInChildren<ParticleSystem>();

		public void Play()
		{
			foreach (ParticleSystem p in Targets)
			{
				p.Advance();
				if (p.paused) { p.paused = false; continue; }
				if (p.playing && !p.stoppedEmitting) continue;
				p.playing = true;
				p.stoppedEmitting = false;
				p.playTime = 0f;
			}
		}

		public void Pause()
		{
			foreach (ParticleSystem p in Targets) { p.Advance(); if (p.playing) p.paused = true; }
		}

		// Emission ends; live particles fade out over their lifetime.
		public void Stop()
		{
			foreach (ParticleSystem p in Targets)
			{
				p.Advance();
				p.paused = false;
				if (!p.playing) continue;
				if (!p.stoppedEmitting) { p.stoppedEmitting = true; p.aliveUntil = p.playTime + p.MaxLifetime; }
				p.Advance();
			}
		}

		// Removes the live particles: a system that no longer emits is then done.
		public void Clear()
		{
			foreach (ParticleSystem p in Targets) { p.Advance(); if (p.stoppedEmitting) { p.playing = false; p.paused = false; } }
		}

		// Runs the system from its start for the given time and leaves it paused there.
		public void Simulate(float t)
		{
			foreach (ParticleSystem p in Targets)
			{
				p.Advance();
				p.playing = true;
				p.stoppedEmitting = false;
				p.paused = false;
				p.playTime = t;
				p.lastClock = Time.time;
				p.Advance();
				if (p.playing) p.paused = true;
			}
		}
	}
}
