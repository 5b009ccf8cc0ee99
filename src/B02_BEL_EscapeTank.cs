using System;
using System.Collections.Generic;

/// <summary>
/// Escape in the tank: done when the escape tank reaches the exit location.
/// </summary>
[Serializable]
public class B02_BEL_EscapeTank : ObjectiveLogic
{
	private B02_BEL m;

	public override void OnStart()
	{
		m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
		m.escapeInTank = objective;
		objective.AddMarker("L_ExitLoc", MarkerType.Move, MarkerSize.Large);
		GetLocation("L_ExitLoc").activeLocation = true;
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_ExitLoc" && unit == m.escapeTank && m.escapeInTank == objective)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
