/*
 * Runs three rounds of three picks from a non-repeating randomizer over three clips. Each round
 * must hear all three clips, so none comes back before the others have played.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class SoundRandomizerTests
{
	[Fact]
	public void NonRepeatingPlaysEveryVariationBeforeAnyRepeats()
	{
		var clips = new[] { new AudioClip(), new AudioClip(), new AudioClip() };
		var randomizer = new SoundRandomizer();
		randomizer.SetClips(clips, true);
		for (int round = 0; round < 3; round++)
		{
			var heard = new HashSet<AudioClip>();
			for (int i = 0; i < clips.Length; i++) heard.Add(randomizer.GetNextClip());
			Assert.Equal(clips.Length, heard.Count);
		}
	}
}
