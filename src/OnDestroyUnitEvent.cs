using UnityEngine;

/// <summary>
/// The server unit was destroyed: its client unit leaves the index and the scene.
/// </summary>
class OnDestroyUnitEvent : ServerUnitEvent
{
	internal OnDestroyUnitEvent()
	{
	}

	internal override void Dispatch()
	{
		GameLogic.instance.clientUnitByIndex.Remove((int)unit.unitIdx);
		Unit clientUnit = unit.clientUnit;
		if (!clientUnit)
			return;
		GameLogic.instance.OnClientUnitDeactivated(clientUnit);
		clientUnit.feedback.BeforeDestroy();
		Object.Destroy(clientUnit.gameObject);
	}
}
