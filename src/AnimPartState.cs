/*
 * Swings a unit part between a start and an end angle. The constructor records the part's resting
 * rotation, and Switch sets the direction. Each Update moves a clock within 0..animDuration and
 * turns it into one or two stacked axis rotations on top of that rest pose.
 */
using UnityEngine;

internal class AnimPartState
{
	private UnitPrototype.AnimPart descriptor;
	private Transform partTransform;
	/// <summary>
	/// Every Update rebuilds the rotation from this pose, so rotations never build up across
	/// frames.
	/// </summary>
	private Quaternion baseLocalRotation;
	private bool forward;
	private float forwardTime = 0.0f;

	internal AnimPartState(UnitPrototype.AnimPart descriptor, Transform partTransform)
	{
		this.descriptor = descriptor;
		this.partTransform = partTransform;
		this.baseLocalRotation = partTransform.localRotation;
	}

	internal void Update(float deltaT)
	{
		if (this.forward)
		{
			this.forwardTime = Mathf.Clamp(this.forwardTime + deltaT, 0.0f, this.descriptor.animDuration);
		}
		else {
			this.forwardTime = Mathf.Clamp(this.forwardTime - deltaT, 0.0f, this.descriptor.animDuration);
		}
		// Delays hold the pose. With duration 2, forwardDelay 0.5 and reverseDelay 0.5, the
		// effective duration is 1, so forward time 1 gives fraction 0.5. In reverse, the end angle
		// holds for the first 0.5 seconds.
		float effectiveTime = Mathf.Clamp(forward ? forwardTime - this.descriptor.forwardDelay : this.descriptor.animDuration - forwardTime - this.descriptor.reverseDelay, 0.0f, this.descriptor.animDuration);
		float effectiveDuration = this.descriptor.animDuration - this.descriptor.forwardDelay - this.descriptor.reverseDelay;
		float fraction = Mathf.Clamp(effectiveTime / effectiveDuration, 0.0f, 1.0f);
		if (!this.forward)
		{
			fraction = 1.0f - fraction; // For the return to equilibrium we want to reverse the last part first
		}
		float angle = Mathf.Lerp(this.descriptor.startAngle, this.descriptor.endAngle, fraction);
		this.partTransform.localRotation = this.baseLocalRotation * Quaternion.AngleAxis(angle, this.descriptor.animPivot);
		// The second rotation is applied only when its pivot is non-zero, and it turns within the
		// frame of the first rotation.
		if (this.descriptor.animPivot2 != Vector3.zero)
		{
			effectiveTime = Mathf.Clamp(forward ? forwardTime - this.descriptor.forwardDelay2 : this.descriptor.animDuration - forwardTime - this.descriptor.reverseDelay2, 0.0f, this.descriptor.animDuration);
			effectiveDuration = this.descriptor.animDuration - this.descriptor.forwardDelay2 - this.descriptor.reverseDelay2;
			fraction = Mathf.Clamp(effectiveTime / effectiveDuration, 0.0f, 1.0f);
			if (!this.forward)
			{
				fraction = 1.0f - fraction; // For the return to equilibrium we want to reverse the last part first
			}
			angle = Mathf.Lerp(this.descriptor.startAngle2, this.descriptor.endAngle2, fraction);
			this.partTransform.localRotation *= Quaternion.AngleAxis(angle, this.descriptor.animPivot2);
		}
	}

	internal void Switch(bool forward)
	{
		if (this.forward == forward)
		{
			return;
		}
		// The clock is not reset here, so a switch mid-motion reverses from the current angle.
		this.forward = forward;
	}
}
