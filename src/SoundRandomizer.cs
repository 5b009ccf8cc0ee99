/*
 * Keeps parallel lists of clips, weights and play counts, rebuilt by SetClips or SetupAddonClips,
 * which drop missing clips; GetNextClip draws an index by weight or by fewest plays, counts it and
 * remembers it as the last pick.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks the next clip of a sound container. Plain mode draws by weight; non-repeating mode draws
/// among the clips played the fewest times, so every variation is heard before one repeats.
/// </summary>
public class SoundRandomizer
{
	private readonly List<AudioClip> clips = new List<AudioClip>();
	private readonly List<float> weights = new List<float>();
	private readonly List<int> playCounts = new List<int>();
	private bool nonRepeating;
	private int lastIndex = -1;

	internal void SetClips(AudioClip[] sounds, bool nonRepeating)
	{
		Clear(nonRepeating);
		if (sounds == null) return;
		foreach (var clip in sounds) Add(clip, 1f);
	}

	internal void SetupAddonClips(SoundRecord[] sounds, bool nonRepeating)
	{
		Clear(nonRepeating);
		if (sounds == null) return;
		foreach (var record in sounds)
		{
			if (record != null && record.weight > 0f) Add(record.sound, record.weight);
		}
	}

	internal bool IsValid()
	{
		return clips.Count > 0;
	}

	internal AudioClip GetNextClip()
	{
		if (clips.Count == 0) return null;
		int index = nonRepeating ? PickLeastPlayed() : PickWeighted();
		playCounts[index]++;
		lastIndex = index;
		return clips[index];
	}

	private void Clear(bool nonRepeating)
	{
		this.nonRepeating = nonRepeating;
		clips.Clear();
		weights.Clear();
		playCounts.Clear();
		lastIndex = -1;
	}

	private void Add(AudioClip clip, float weight)
	{
		if (!clip) return;
		clips.Add(clip);
		weights.Add(weight);
		playCounts.Add(0);
	}

	/// <summary>
	/// Draws r from 0 to total and subtracts weights in order: weights 1 and 3 with r = 2.5 leave
	/// 1.5, then -1.5, so clip 1 wins.
	/// </summary>
	private int PickWeighted()
	{
		float total = 0f;
		for (int i = 0; i < weights.Count; i++) total += weights[i];
		float r = Random.Range(0f, total);
		for (int i = 0; i < weights.Count; i++)
		{
			r -= weights[i];
			if (r < 0f) return i;
		}
		// Reached when r lands exactly on total, which Random.Range can return.
		return weights.Count - 1;
	}

	private int PickLeastPlayed()
	{
		int least = int.MaxValue;
		for (int i = 0; i < playCounts.Count; i++)
		{
			// The last pick is skipped unless it is the only clip; counts 2, 2, 1 with clip 2 last
			// give least 2 and candidates 0 and 1.
			if (i != lastIndex || clips.Count == 1) least = Mathf.Min(least, playCounts[i]);
		}
		var candidates = new List<int>();
		for (int i = 0; i < playCounts.Count; i++)
		{
			if (playCounts[i] == least && (i != lastIndex || clips.Count == 1)) candidates.Add(i);
		}
		return candidates[Random.Range(0, candidates.Count)];
	}
}
