/*
 * Movement option bits, each its own power of two, combinable.
 */
using System;

[Flags]
public enum MovementFlags
{
	None = 0,
	SecondaryFree = 1 << 0,
	NoCollision = 1 << 1,
	IndependentSteering = 1 << 2,
	CompletionOwner = 1 << 3
}
