using UnityEngine;

/// <summary>
/// The unit (a bridge) is demolished from the given position; its feedback falls away from there.
/// </summary>
class OnDemolishEvent : ServerUnitEvent
{
	Vector3 source;

	internal OnDemolishEvent(Vector3 source)
	{
		this.source = source;
	}

	internal override void Dispatch()
	{
		if (!unit.clientUnit)
			return;
		BridgeFeedback bridgeFeedback = unit.clientUnit.feedback as BridgeFeedback;
		if (bridgeFeedback != null)
			bridgeFeedback.SetDemolishSource((Kite.Vec2)source);
	}
}
