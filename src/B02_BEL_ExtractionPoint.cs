using System;
using System.Collections.Generic;

/// <summary>
/// Reach the extraction point: done when a man of the squad enters the exit location.
/// </summary>
[Serializable]
public class B02_BEL_ExtractionPoint : ObjectiveLogic
{
	private B02_BEL m;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.crossTheRiver = objective;
		objective.AddMarker("L_ExitLoc", MarkerType.Move, MarkerSize.Large);
		GetLocation("L_ExitLoc").activeLocation = true;
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_ExitLoc" && m.crossTheRiver == objective && m.playerUnits.Contains(unit))
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
