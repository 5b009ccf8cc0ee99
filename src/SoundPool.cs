using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// A fixed set of AudioSources shared by every pooled sound and loop. A request is scored by its
/// volume, its priority shift and its distance to the listener; when no source is free, the
/// least important one in use is revoked from its owner if the new request beats it.
/// </summary>
public class SoundPool : MonoBehaviourSingleton<SoundPool>
{
	public enum SoundClass
	{
		LightImpact
	}

	private class Slot
	{
		internal AudioSource source;
		internal PooledSoundOwner owner;
		internal Transform attachTo;
		internal float priority;
	}

	private class LoopRequest
	{
		internal PooledSoundLoop loop;
		internal float priority;
	}

	public int poolSize = 32;
	public int loopSources = 8;
	public AudioMixerGroup mixerGroup;

	private readonly List<Slot> slots = new List<Slot>();
	private readonly List<Slot> loopSlots = new List<Slot>();
	private readonly List<LoopRequest> loopRequests = new List<LoopRequest>();

	protected override void OnAwake()
	{
		for (int i = 0; i < poolSize; i++) slots.Add(CreateSlot("PooledSound" + i));
		for (int i = 0; i < loopSources; i++) loopSlots.Add(CreateSlot("PooledLoop" + i));
	}

	private Slot CreateSlot(string name)
	{
		var go = new GameObject(name);
		go.transform.parent = transform;
		var source = go.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.spatialBlend = 1;
		source.outputAudioMixerGroup = mixerGroup;
		source.enabled = false;
		return new Slot { source = source };
	}

	private Vector3 ListenerPosition()
	{
		var cameraControl = MonoBehaviourSingleton<CameraControl>.instance;
		return cameraControl && cameraControl.audioListener ? cameraControl.audioListener.position : transform.position;
	}

	private float Priority(Vector3 position, float volume, float maxDist, float priorityShift)
	{
		float distance = Vector3.Distance(position, ListenerPosition());
		if (maxDist > 0f && distance > maxDist) return 0f;
		return volume * priorityShift / (1f + distance);
	}

	/// <summary>
	/// Hands out a source placed at attachTo and set up like template (when given), or null when
	/// the sound is out of hearing range or every source plays something more important.
	/// </summary>
	internal AudioSource RequestAudioSource(SoundClass soundClass, Transform attachTo, float volume, float minDist, float maxDist, float priorityShift, PooledSoundOwner owner, AudioSource template)
	{
		Vector3 position = attachTo ? attachTo.position : ListenerPosition();
		float priority = Priority(position, volume, maxDist, priorityShift);
		if (priority <= 0f) return null;

		Slot chosen = null;
		foreach (var slot in slots)
		{
			if (!slot.source.isPlaying && slot.owner == null)
			{
				chosen = slot;
				break;
			}
			if (slot.priority < priority && (chosen == null || slot.priority < chosen.priority)) chosen = slot;
		}
		if (chosen == null) return null;

		if (chosen.owner != null && chosen.owner != owner) chosen.owner.RevokeSound();
		chosen.source.Stop();
		chosen.owner = owner;
		chosen.attachTo = attachTo;
		chosen.priority = priority;
		var source = chosen.source;
		source.transform.position = position;
		source.volume = volume;
		source.minDistance = minDist;
		source.maxDistance = maxDist;
		if (template)
		{
			source.outputAudioMixerGroup = template.outputAudioMixerGroup;
			source.spatialBlend = template.spatialBlend;
			source.rolloffMode = template.rolloffMode;
		}
		return source;
	}

	/// <summary>
	/// A loop asks again every update while it should play; ClientUpdate then gives the loop
	/// sources to the most important requests of the frame.
	/// </summary>
	internal void RequestLoop(PooledSoundLoop loop, SoundClass soundClass)
	{
		float maxDist = loop.prototype ? loop.prototype.maxDistance : 0f;
		loopRequests.Add(new LoopRequest { loop = loop, priority = Priority(loop.transform.position, loop.volume, maxDist, loop.priorityShift) });
	}

	internal void ClientUpdate()
	{
		foreach (var slot in slots)
		{
			if (slot.owner == null && !slot.source.isPlaying) continue;
			if (!slot.source.isPlaying)
			{
				// A finished sound frees its source; the owner asks again on its next Play.
				if (slot.owner != null) slot.owner.RevokeSound();
				slot.owner = null;
				slot.priority = 0f;
				continue;
			}
			if (slot.attachTo) slot.source.transform.position = slot.attachTo.position;
			slot.priority = Priority(slot.source.transform.position, slot.source.volume, slot.source.maxDistance, 1f);
		}
		UpdateLoops();
	}

	private void UpdateLoops()
	{
		loopRequests.Sort((a, b) => b.priority.CompareTo(a.priority));
		var granted = new HashSet<PooledSoundLoop>();
		for (int i = 0; i < loopRequests.Count && granted.Count < loopSlots.Count; i++)
		{
			if (loopRequests[i].priority > 0f) granted.Add(loopRequests[i].loop);
		}

		// Sources whose loop lost its place are revoked first, so they are free for the winners.
		foreach (var slot in loopSlots)
		{
			var loop = slot.owner as PooledSoundLoop;
			if (slot.owner != null && (!loop || !granted.Contains(loop)))
			{
				slot.owner.RevokeSound();
				slot.owner = null;
			}
		}
		foreach (var loop in granted)
		{
			if (loop.soundSource == null)
			{
				var slot = loopSlots.Find(s => s.owner == null);
				loop.soundSource = slot.source;
				slot.owner = loop;
				if (loop.prototype)
				{
					slot.source.minDistance = loop.prototype.minDistance;
					slot.source.maxDistance = loop.prototype.maxDistance;
					slot.source.outputAudioMixerGroup = loop.prototype.outputAudioMixerGroup;
				}
				slot.source.loop = true;
			}
			loop.soundSource.transform.position = loop.transform.position;
			loop.UpdateSound();
		}
		loopRequests.Clear();
	}
}
