using UnityEngine;

/// <summary>
/// An AI group under pressure asks for an air strike on the enemy at Position. The group keeps
/// the event, and onComplete tells it when the strike is over.
/// </summary>
public class AirSupportRequestSkirmishEvent : SkirmishEvent
{
	internal object Requestor { get; private set; }

	internal UnitCommand.UnitCommandDelegate OnComplete { get; private set; }

	internal override AircraftType HandledByAircraftType
	{
		get
		{
			return AircraftType.TacBomber;
		}
	}

	internal AirSupportRequestSkirmishEvent(SkirmishEventType eventType, TeamIdFlag interestedTeams, Vector3 position, object requestor, UnitCommand.UnitCommandDelegate onComplete, float weight)
		: base(eventType, interestedTeams, position, weight)
	{
		Requestor = requestor;
		OnComplete = onComplete;
	}
}
