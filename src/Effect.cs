/*
 * Drives one effect hierarchy as a unit: Init collects the particle systems, trail renderers,
 * lights, audio sources and sound containers under the root, then Play, Stop, StopAndClear and
 * Restart pass each command on to all of them. CalculateDurations sets the timing totals that seed
 * timeToDestruction. ClientUpdate counts that timer down each frame, and IsAlive uses it to decide
 * when particles stop keeping the effect alive. EffectSystem creates, pools and updates instances.
 * Init must run before the other instance members because it fills the component arrays. Static
 * helpers detach, stop or prune lists of effects.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
[SelectionBase]
[DisallowMultipleComponent]
public class Effect : MonoBehaviour
{
	public float sortingOffset = 0.0f;
	internal ParticleSystem[] particleSystems;
	LightManager[] lights;
	KiteTrailRenderer[] trailRenderers;
	TimedTrailRenderer[] legacyTrailRenderers;
	AudioSource[] sounds;
	/// <summary>
	/// Baseline volumes captured by StoreVolumes, indexed like sounds; while null, ScaleVolumes
	/// does nothing and returns false.
	/// </summary>
	float[] storedVolumes;
	SoundContainer[] soundContainers;
	/// <summary>
	/// Shadow mode each particle renderer had at Init, indexed like particleSystems, so
	/// SetShadowDetail can restore it when shadows are needed again.
	/// </summary>
	UnityEngine.Rendering.ShadowCastingMode[] particleShadowModes;
	/// <summary>
	/// Seconds left before live particles stop counting toward IsAlive; set to completeDuration on
	/// start or fadeOutDuration on stop, and decreased every ClientUpdate.
	/// </summary>
	internal float timeToDestruction = -1f;
	/// <summary>
	/// World bounds of the enabled child particle renderers, computed only for environment effects
	/// and tested against the camera frustum to pause them off screen.
	/// </summary>
	Bounds bounds;
	/// <summary>
	/// Prefab this instance was made from; it is the pool key in EffectSystem and the base rotation
	/// for SetReverseDirection.
	/// </summary>
	internal GameObject prototype;
	bool paused = false;
	internal bool on = false;
	/// <summary>
	/// When set, ClientUpdate returns the instance to the pool once IsAlive turns false; while it
	/// is set, repeatInterval restarts do not happen.
	/// </summary>
	internal bool autoDestroy = false;
	// Options of the unit feedback effects: stop and detach when the parent goes away, and be
	// removed once detached.
	internal bool detachOnParentDestroy;
	internal bool destroyOnDetach;
	internal bool environment;
	private Profiler.Section profileRestartEffect = new Profiler.Section("Effect.RestartEffect", Profiler.Frame.Client);
	private static Profiler.Section profileEffectInit = new Profiler.Section("Effect.Init", Profiler.Frame.Client);
	internal float completeDuration = 0.0f;
	internal float fadeOutDuration = 0.0f;
	/// <summary>
	/// Seconds between automatic restarts while on and not autoDestroy; zero or less disables
	/// repeating.
	/// </summary>
	public float repeatInterval = 0.0f;
	internal float intervalProgress = 0.0f;
	public GameObject pooledSound;
	private AudioSource pooledAudioSource;
	private PooledSoundContainer pooledSoundContainer;
	private bool _isReversed = false;


	delegate void ComplexSoundContainerOperation(SoundContainer soundContainer, AudioSource sound);
	delegate void SimpleSoundContainerOperation(SoundContainer soundContainer);
	delegate void SoundOperation(AudioSource sound);


	/// <summary>
	/// These delegates are created on first use and cached statically, so the lambdas are not
	/// allocated again on later calls.
	/// </summary>
	static SoundOperation somRestartAudioSource;
	static SimpleSoundContainerOperation somRestartSoundContainer;
	static SoundOperation somIgnoreAudioSource;
	static SoundOperation somPlayAudioSource;
	static SimpleSoundContainerOperation somPlaySoundContainer;
	static SoundOperation somPauseAudioSource;
	static SimpleSoundContainerOperation somPauseSoundContainer;
	static SoundOperation somStopAndClearAudioSource;
	static SimpleSoundContainerOperation somStopAndClearSoundContainer;


	/// <summary>
	/// Pairs containers[i] with sources[i] for the shorter of the two lengths, then applies
	/// sourceOp to the remaining sources; containers beyond the number of sources get no call. With
	/// 2 containers and 3 sources, containerOp runs for indices 0 and 1 and sourceOp for index 2.
	/// </summary>
	void ExecuteComplexSoundOperation(AudioSource[] sources, SoundContainer[] containers, SoundOperation sourceOp,
			ComplexSoundContainerOperation containerOp)
	{
		int numberOfContainers = containers.Length;
		int numberOfSources = sources.Length;

		int i = 0;
		for(int numberOfComplexCases = Mathf.Min(numberOfContainers, numberOfSources); i < numberOfComplexCases; ++i)
		{
			containerOp(containers[i], sources[i]);
		}

		for(; i < numberOfSources; ++i)
		{
			sourceOp(sources[i]);
		}
	}


	/// <summary>
	/// Follows the index pairing set up in Init. The first soundContainers.Length audio sources
	/// were bound to containers there, so they are driven through their container. Only sources
	/// past that index get sourceOp directly.
	/// </summary>
	void ExecuteSimpleSoundOperation(SoundOperation sourceOp, SimpleSoundContainerOperation containerOp)
	{
		int i = 0;
		for(int numberOfContainers = soundContainers.Length; i < numberOfContainers; ++i)
		{
			containerOp(soundContainers[i]);
		}

		for(int numberOfSources = sounds.Length; i < numberOfSources; ++i)
		{
			sourceOp(sounds[i]);
		}
	}


	/// <summary>
	/// Reactivates the object, since pooled instances are deactivated, and replays everything from
	/// the start. Each particle system gets a fresh random seed so repeats do not look identical.
	/// The interval counter and the destruction timer are reset as well.
	/// </summary>
	public void RestartEffect()
	{
		profileRestartEffect.Begin();
		if(!gameObject.activeSelf)
		{
			gameObject.SetActive(true);
		}
		for(int i = 0, count = particleSystems.Length; i < count; ++i)
		{
			particleSystems[i].Stop();
			particleSystems[i].Clear();
			particleSystems[i].randomSeed = (uint)Random.Range(0, int.MaxValue);
			particleSystems[i].Play();
		}

		if(somRestartAudioSource == null) somRestartAudioSource = snd => { snd.Stop(); snd.Play(); };

		if(somRestartSoundContainer == null) somRestartSoundContainer = cnt => { cnt.Stop(); cnt.Play(); };

		ExecuteSimpleSoundOperation(somRestartAudioSource, somRestartSoundContainer);

		for(int i = 0, count = lights.Length; i < count; ++i)
		{
			lights[i].Restart();
		}
		for(int i = 0, count = legacyTrailRenderers.Length; i < count; ++i)
		{
			legacyTrailRenderers[i].Restart();
		}
		for(int i = 0, count = trailRenderers.Length; i < count; ++i)
		{
			trailRenderers[i].Restart();
		}

		on = true;
		intervalProgress = 0.0f;
		timeToDestruction = completeDuration;
		StartPooledSound();
		_isReversed = false;
		profileRestartEffect.End();
	}

	/// <summary>
	/// On naval levels, particle shadows need shadowDetail to be exactly 2; elsewhere any positive
	/// shadowDetail enables them.
	/// </summary>
	static bool NeedParticleShadows
	{
		get
		{
			if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
			{
				return GraphicsSettings.shadowDetail == 2;
			}
			return GraphicsSettings.shadowDetail > 0;
		}
	}

	/// <summary>
	/// Caches the components present under the root at this moment, so children added later are not
	/// driven by this effect.
	/// </summary>
	internal void Init(GameObject prototype, bool autoStart, bool environment = false)
	{
		profileEffectInit.Begin();
		this.prototype = prototype;
		this.environment = environment;
		particleSystems = GetComponentsInChildren<ParticleSystem>();
		legacyTrailRenderers = GetComponentsInChildren<TimedTrailRenderer>();
		trailRenderers = GetComponentsInChildren<KiteTrailRenderer>();
		soundContainers = GetComponentsInChildren<SoundContainer>();
		sounds = GetComponentsInChildren<AudioSource>();
		lights = GetComponentsInChildren<LightManager>();
		particleShadowModes = new UnityEngine.Rendering.ShadowCastingMode[particleSystems.Length];
		if(pooledSound)
		{
			pooledAudioSource = pooledSound.GetComponent<AudioSource>();
			pooledSoundContainer = pooledSound.GetComponent<PooledSoundContainer>();
		}
		for(int i = 0; i < particleSystems.Length; ++i)
		{
			ParticleSystemRenderer psr = particleSystems[i].GetComponent<ParticleSystemRenderer>();
			// Distortion effects are disabled on naval levels
			if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel &&  
				psr.sharedMaterial.shader.name == "Kite/FX/Kite Bump Distortion")
			{
				psr.enabled = false;
			}
			// The authored mode is saved before it may be forced off, so SetShadowDetail can bring
			// it back.
			particleShadowModes[i] = psr.shadowCastingMode;
			if(!NeedParticleShadows)
			{
				psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
		}
		// Environment effects are prewarmed by simulating 5 seconds so their bounds cover
		// particles that have spread out. The root's own ParticleSystem is left out of both the
		// prewarm and the bounds. If no child renderer is enabled, min stays float.MaxValue and
		// max float.MinValue.
		if (environment)
		{
			float minX = float.MaxValue;
			float minY = float.MaxValue;
			float minZ = float.MaxValue;
			float maxX = float.MinValue;
			float maxY = float.MinValue;
			float maxZ = float.MinValue;

			var environmentParticles = particleSystems;
			foreach (var particle in environmentParticles)
			{
				if (particle == GetComponent<ParticleSystem>())
					continue;

				particle.Simulate(5.0f);

				if(autoStart) {
					particle.Play();
				}

				ParticleSystemRenderer psr = particle.GetComponent<ParticleSystemRenderer>();
				if (psr && psr.enabled)
				{
					minX = Mathf.Min(minX, psr.bounds.min.x);
					minY = Mathf.Min(minY, psr.bounds.min.y);
					minZ = Mathf.Min(minZ, psr.bounds.min.z);
					maxX = Mathf.Max(maxX, psr.bounds.max.x);
					maxY = Mathf.Max(maxY, psr.bounds.max.y);
					maxZ = Mathf.Max(maxZ, psr.bounds.max.z);
				}
			}

			bounds.SetMinMax(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
		}

		if(somIgnoreAudioSource == null) somIgnoreAudioSource = snd => { return; };

		// Binds each container to the audio source at the same index; leftover sources are left as
		// they are here.
		ExecuteComplexSoundOperation(sounds, soundContainers, somIgnoreAudioSource, (cnt, snd) =>
		{
			cnt.SetupAsAddon(snd);
			if(autoStart)
			{
				cnt.Play();
			}
		});

		// Destroy all Effects which exist on any child component.
		Effect[] childEffects = GetComponentsInChildren<Effect>();
		// Nested Effect components would otherwise also update and pool parts of the hierarchy
		// this root now drives.
		foreach(Effect childEffect in childEffects)
		{
			if(childEffect != this)
			{
				Component.Destroy(childEffect);
			}
		}

		CalculateDurations();
		if(autoStart)
		{
			StartPooledSound();
		}
		// on and the timer are set even when autoStart is false; EffectSystem calls StopEffect
		// afterwards in that case.
		on = true;
		timeToDestruction = completeDuration;
		profileEffectInit.End();
	}

	/// <summary>
	/// Reapplies the shadow rule to every particle renderer: the saved mode when shadows are
	/// needed, Off otherwise. Does nothing before Init has filled particleSystems.
	/// </summary>
	internal void SetShadowDetail()
	{
		if (particleSystems != null)
		{
			for(int i = 0; i < particleSystems.Length; ++i)
			{
				var psr = particleSystems[i].GetComponent<ParticleSystemRenderer>();
				psr.shadowCastingMode = NeedParticleShadows ? particleShadowModes[i] : UnityEngine.Rendering.ShadowCastingMode.Off;
			}
		}
	}

	/// <summary>
	/// Largest keyframe value; a curve with no keys yields float.MinValue.
	/// </summary>
	static float GetMaxValue(AnimationCurve curve)
	{
		float maxValue = float.MinValue;
		for(int i = 0, keyframeCount = curve.length; i < keyframeCount; ++i)
		{
			maxValue = Mathf.Max(maxValue, curve.keys[i].value);
		}
		return maxValue;
	}

	/// <summary>
	/// Upper bound of a MinMaxCurve. Curve modes are scaled by curveMultiplier, and any other mode
	/// returns float.MaxValue. A curve peaking at 0.5 with multiplier 4 gives 2.
	/// </summary>
	static float GetMaxValue(ParticleSystem.MinMaxCurve minMaxCurve)
	{
		switch(minMaxCurve.mode)
		{
			case ParticleSystemCurveMode.Constant:
				return minMaxCurve.constant;
			case ParticleSystemCurveMode.TwoConstants:
				return Mathf.Max(minMaxCurve.constantMin, minMaxCurve.constantMax);
			case ParticleSystemCurveMode.Curve:
				return GetMaxValue(minMaxCurve.curve) * minMaxCurve.curveMultiplier;
			case ParticleSystemCurveMode.TwoCurves:
				return Mathf.Max(GetMaxValue(minMaxCurve.curveMin), GetMaxValue(minMaxCurve.curveMax)) * minMaxCurve.curveMultiplier;
			default:
				return float.MaxValue;
		}
	}

	/// <summary>
	/// Larger of the peak rate over time and the peak rate over distance; a positive result means
	/// the system emits continuously.
	/// </summary>
	static float GetEmissionRate(ParticleSystem p)
	{
		ParticleSystem.EmissionModule em = p.emission;
		return Mathf.Max(GetMaxValue(em.rateOverTime), GetMaxValue(p.emission.rateOverDistance));
	}

	static float GetStartLifetime(ParticleSystem p)
	{
		return GetMaxValue(p.main.startLifetime);
	}

	/// <summary>
	/// Skips systems whose emission or renderer is disabled, and systems with no rate and no
	/// bursts. Continuous emitters last main.duration; burst-only systems last until the last burst
	/// in the array. Each adds its peak start lifetime. Example: duration 2 with lifetime up to 1.5
	/// gives completeDuration 3.5 and fadeOutDuration 1.5; a last burst at 0.5 with lifetime 1
	/// gives 1.5.
	/// </summary>
	void CalculateDurations()
	{
		completeDuration = 0f;
		fadeOutDuration = 0f;
		foreach(ParticleSystem p in particleSystems)
		{
			ParticleSystem.EmissionModule em = p.emission;
			if(!em.enabled) continue;

			ParticleSystemRenderer psr = p.GetComponent<ParticleSystemRenderer>();
			if(!psr || !psr.enabled) continue;

			float emissionDuration = 0f;
			if(GetEmissionRate(p) > 0f)
			{
				emissionDuration = p.main.duration;
			}
			else
			{
				ParticleSystem.EmissionModule em2 = p.emission;
				if(em2.burstCount > 0)
				{
					ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[em2.burstCount];
					p.emission.GetBursts(bursts);
					emissionDuration = bursts[bursts.Length - 1].time;
				}
				else
				{
					continue;
				}
			}

			float startLifetime = GetStartLifetime(p);
			completeDuration = Mathf.Max(completeDuration, emissionDuration + startLifetime);
			fadeOutDuration = Mathf.Max(fadeOutDuration, startLifetime);
		}
	}

	/// <summary>
	/// Needs both components on pooledSound, cached in Init; without them nothing plays.
	/// </summary>
	void StartPooledSound()
	{
		if(pooledSoundContainer && pooledAudioSource)
		{
			pooledSoundContainer.PlayPooled(transform, pooledAudioSource);
		}
	}

	/// <summary>
	/// Unlike RestartEffect, nothing is cleared and the interval counter is kept, so particles
	/// already in flight remain.
	/// </summary>
	internal void PlayEffect()
	{
		on = true;
		timeToDestruction = completeDuration;
		foreach(ParticleSystem p in particleSystems)
		{
			p.Play();
		}
		if(somPlayAudioSource == null) somPlayAudioSource = snd => { snd.Play(); };
		if(somPlaySoundContainer == null) somPlaySoundContainer = cnt => { cnt.Play(); };
		ExecuteSimpleSoundOperation(somPlayAudioSource, somPlaySoundContainer);
		foreach(LightManager lm in lights)
		{
			lm.Play();
		}
		foreach(TimedTrailRenderer ttr in legacyTrailRenderers)
		{
			ttr.emit = true;
		}
		foreach(KiteTrailRenderer ktr in trailRenderers)
		{
			ktr.emit = true;
		}
		StartPooledSound();
	}

	/// <summary>
	/// Stops emission but lets live particles and trails fade out. The timer switches to
	/// fadeOutDuration, so IsAlive can turn false once the longest lifetime has passed. Legacy
	/// trails get one more Update before emit is turned off.
	/// </summary>
	internal void StopEffect(bool destroyOnStop = false)
	{
		on = false;
		intervalProgress = 0.0f;
		timeToDestruction = fadeOutDuration;
		foreach(ParticleSystem p in particleSystems)
		{
			p.Stop();
		}
		if(somPauseAudioSource == null) somPauseAudioSource = snd => { snd.Stop(); };
		if(somPauseSoundContainer == null) somPauseSoundContainer = cnt => { cnt.Stop(); };
		ExecuteSimpleSoundOperation(somPauseAudioSource, somPauseSoundContainer);
		foreach(LightManager lm in lights)
		{
			lm.Stop();
		}
		foreach(TimedTrailRenderer ttr in legacyTrailRenderers)
		{
			ttr.Update();
			ttr.emit = false;
		}
		foreach(KiteTrailRenderer ktr in trailRenderers)
		{
			ktr.emit = false;
		}

		// Marks the instance for return to the pool once nothing is alive.
		if(destroyOnStop)
		{
			autoDestroy = true;
		}
	}

	/// <summary>
	/// Unlike StopEffect, particles and trails are cleared at once, and timeToDestruction is left
	/// unchanged.
	/// </summary>
	internal void StopAndClearEffect()
	{
		on = false;
		intervalProgress = 0.0f;
		foreach(ParticleSystem p in particleSystems)
		{
			p.Stop();
			p.Clear();
		}
		if(somStopAndClearAudioSource == null) somStopAndClearAudioSource = snd => { snd.Stop(); };
		if(somStopAndClearSoundContainer == null) somStopAndClearSoundContainer = cnt => { cnt.Stop(); };
		ExecuteSimpleSoundOperation(somStopAndClearAudioSource, somStopAndClearSoundContainer);
		foreach(LightManager lm in lights)
		{
			lm.Stop();
		}
		foreach(TimedTrailRenderer ttr in legacyTrailRenderers)
		{
			ttr.emit = false;
			ttr.Clear();
		}
		foreach(KiteTrailRenderer ktr in trailRenderers)
		{
			ktr.emit = false;
			ktr.Clear();
		}
	}

	/// <summary>
	/// Only particle systems are paused. The paused flag stops ClientUpdate's per-frame calls from
	/// pausing or replaying them again.
	/// </summary>
	void PauseEffect()
	{
		if(!paused)
		{
			paused = true;
			foreach(ParticleSystem p in particleSystems)
			{
				p.Pause();
			}
		}
	}

	void ResumeEffect()
	{
		if(paused)
		{
			paused = false;
			foreach(ParticleSystem p in particleSystems)
			{
				p.Play();
			}
		}
	}

	/// <summary>
	/// Only particle systems count here; sounds, lights and trails are not checked.
	/// </summary>
	internal bool IsPlaying()
	{
		foreach(ParticleSystem p in particleSystems)
		{
			if(p.isPlaying) return true;
		}
		return false;
	}

	internal bool IsEmitting()
	{
		foreach(ParticleSystem p in particleSystems)
		{
			if(p.isEmitting) return true;
		}
		return false;
	}

	/// <summary>
	/// Trails and lights keep the effect alive regardless of the timer, while particle systems
	/// count only while timeToDestruction is positive. The first particle system found alive,
	/// checked without its children, decides the result.
	/// </summary>
	internal bool IsAlive()
	{
		foreach(TimedTrailRenderer trail in legacyTrailRenderers)
		{
			if(trail.IsAlive()) return true;
		}
		foreach(KiteTrailRenderer trail in trailRenderers)
		{
			if(trail.IsAlive()) return true;
		}
		foreach(LightManager lm in lights)
		{
			if(lm.on) return true;
		}
		foreach(ParticleSystem p in particleSystems)
		{
			if(p.IsAlive(false))
			{
				return timeToDestruction > 0f;
			}
		}

		return false;
	}

	internal void Attach(Transform t, bool setPosition = true, bool setRotation = true)
	{
		if(setPosition) transform.position = t.position;
		if(setRotation) transform.rotation = t.rotation;
		transform.parent = t;
	}

	internal bool isReversed { get { return _isReversed; } }

	/// <summary>
	/// Toggles between the prototype's local rotation and the same rotation turned 180 degrees
	/// about Y. Needs prototype to be set; EffectSystem.Start initialises scene effects with a null
	/// prototype.
	/// </summary>
	internal void SetReverseDirection()
	{
		if(isReversed)
		{
			transform.localRotation = prototype.transform.localRotation;
			_isReversed = false;
		}
		else
		{
			transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * prototype.transform.localRotation;
			_isReversed = true;
		}
	}

	/// <summary>
	/// Reparents the effect under the game's temporary store so it survives its old parent. With
	/// destroyOnDetach it is also stopped and marked for pool return. Null or destroyed effects are
	/// ignored.
	/// </summary>
	internal static void Detach(Effect effect)
	{
		if(effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
			if(effect.destroyOnDetach)
			{
				effect.StopEffect();
				effect.autoDestroy = true;
			}
		}
	}

	internal static void Detach(List<Effect> effects)
	{
		for(int i = 0, count = effects.Count; i < count; ++i)
		{
			Detach(effects[i]);
		}
	}

	internal static void DetachAndStop(Effect effect)
	{
		if(effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
			effect.StopEffect();
			effect.autoDestroy = true;
		}
	}

	internal static void DetachAndStop(List<Effect> effects)
	{
		for(int i = 0, count = effects.Count; i < count; ++i)
		{
			DetachAndStop(effects[i]);
		}
	}

	internal static void DetachAndStopAndClear(Effect effect)
	{
		if(effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
			effect.StopAndClearEffect();
			effect.autoDestroy = true;
		}
	}

	internal static void DetachAndStopAndClear(List<Effect> effects)
	{
		for(int i = 0, count = effects.Count; i < count; ++i)
		{
			DetachAndStopAndClear(effects[i]);
		}
	}

	/// <summary>
	/// Effects already playing, as judged by IsPlaying, are skipped.
	/// </summary>
	internal static void PlayEffects(List<Effect> effects)
	{
		for(int i = 0, count = effects.Count; i < count; ++i)
		{
			if(!effects[i].IsPlaying())
			{
				effects[i].PlayEffect();
			}
		}
	}

	internal static void StopEffects(List<Effect> effects)
	{
		for(int i = 0, count = effects.Count; i < count; ++i)
		{
			if(effects[i].IsPlaying())
			{
				effects[i].StopEffect();
			}
		}
	}

	/// <summary>
	/// Walks backwards so RemoveAt does not shift entries not yet visited; destroyed effects are
	/// removed too.
	/// </summary>
	internal static void RemoveDeadEffects(List<Effect> effects)
	{
		for(int i = effects.Count - 1; i >= 0; --i)
		{
			Effect effect = effects[i];
			if(!effect || !effect.IsAlive())
			{
				effects.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// In play mode, environment effects pause while their bounds are outside the main camera
	/// frustum. An autoDestroy effect goes back to the pool once dead. Otherwise a repeating effect
	/// restarts in the frame its accumulated time reaches repeatInterval; with an interval of 2,
	/// RestartEffect runs once the total passes 2 and resets the counter to 0.
	/// </summary>
	internal void ClientUpdate()
	{
		if(environment && Application.isPlaying)
		{
			if(MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) == FrustumIntersection.Outside)
			{
				PauseEffect();
			}
			else
			{
				ResumeEffect();
			}
		}

		if(autoDestroy)
		{
			if(!IsAlive())
			{
				MonoBehaviourSingleton<EffectSystem>.instance.PushEffectInstanceToPool(this);
			}
		}
		else
		{
			if(repeatInterval > 0f)
			{
				if(on)
				{
					intervalProgress += Time.deltaTime;
					if(intervalProgress >= repeatInterval)
					{
						RestartEffect();
					}
				}
			}
		}

		foreach(LightManager lm in lights)
		{
			lm.ClientUpdate();
		}

		// Decremented every frame, even below zero; IsAlive only checks whether it is positive.
		timeToDestruction -= Time.deltaTime;
	}

	/// <summary>
	/// Must run before ScaleVolumes; it reads the sounds array filled by Init.
	/// </summary>
	public void StoreVolumes()
	{
		storedVolumes = new float[sounds.Length];
		for(int i = 0, volumeCount = sounds.Length; i < volumeCount; ++i)
		{
			storedVolumes[i] = sounds[i].volume;
		}
	}

	/// <summary>
	/// Scales from the stored baseline rather than the current volume, so repeated calls do not
	/// compound: a stored 0.8 with scale 0.5 gives 0.4 every time.
	/// </summary>
	public bool ScaleVolumes(float scale)
	{
		if(storedVolumes == null) return false;
		for(int i = 0, volumeCount = sounds.Length; i < volumeCount; ++i)
		{
			sounds[i].volume = storedVolumes[i]*scale;
		}
		return true;
	}

	/// <summary>
	/// Removes the instance from the list EffectSystem updates. This is skipped during shutdown,
	/// when the system may already be gone.
	/// </summary>
	void OnDestroy()
	{
		if(!EffectSystem.isShuttingDown && MonoBehaviourSingleton<EffectSystem>.instance != null) // don't do this during scene exit
		{
			MonoBehaviourSingleton<EffectSystem>.instance.activeEffects.Remove(this);
		}
	}
}
