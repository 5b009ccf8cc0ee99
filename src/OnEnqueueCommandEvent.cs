using UnityEngine;

/// <summary>
/// A command was queued; its target point is shown as a waypoint.
/// </summary>
class OnEnqueueCommandEvent : ServerUnitEvent
{
	Vector3 position;

	internal OnEnqueueCommandEvent(Vector3 position)
	{
		this.position = position;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.EnqueueCommandQueuePosition(position);
	}
}
