using System;

/// <summary>
/// Bit flags of the voice sets a unit may use. The values from RawNoise to Sailor are the military
/// categories, which VoiceSystem tests as a range, so they stay in that order.
/// </summary>
[Flags]
public enum VoiceCategory
{
	None = 0,
	Vehicle = 1,
	Aircraft = 2,
	RawNoise = 4,
	Tracks = 8,
	Wheels = 16,
	Sailor = 32
}
