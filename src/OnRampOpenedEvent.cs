using UnityEngine;

/// <summary>
/// The unit's ramp opened at the given position.
/// </summary>
class OnRampOpenedEvent : ServerUnitEvent
{
	Vector3 position;

	internal OnRampOpenedEvent(Vector3 position)
	{
		this.position = position;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnRampOpened(position);
	}
}
