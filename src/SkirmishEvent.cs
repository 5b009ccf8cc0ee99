using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Something that happened on the battlefield which the skirmish AI players of the interested
/// teams may react to: each of them tracks it for a while (TrackedSkirmishEvent). Weight scales
/// how much it matters (1 is usual); HandledByAircraftType is the air support that answers it,
/// Invalid when none does.
/// </summary>
public class SkirmishEvent
{
	/// <summary>
	/// Seconds an event stays tracked, before its type's lifetime multiplier.
	/// </summary>
	internal const float defaultLifetime = 30f;

	internal SkirmishEventType EventType { get; private set; }

	internal TeamIdFlag InterestedTeams { get; private set; }

	internal Vector3 Position { get; private set; }

	internal float Weight { get; private set; }

	internal virtual AircraftType HandledByAircraftType
	{
		get
		{
			return AircraftType.Invalid;
		}
	}

	internal int TrackingPlayerCount { get; set; }

	internal bool IsBeingHandled { get; set; }

	/// <summary>
	/// What the AI players did about it, newest last, for the debug views.
	/// </summary>
	internal List<string> Reactions { get; private set; }

	internal SkirmishEvent(SkirmishEventType eventType, TeamIdFlag interestedTeams, Vector3 position, float weight = 1f)
	{
		EventType = eventType;
		InterestedTeams = interestedTeams;
		Position = position;
		Weight = weight;
		Reactions = new List<string>();
	}

	/// <summary>
	/// An event that only the team's own AI players follow.
	/// </summary>
	internal static TeamIdFlag GetInterestByTeam(TeamId team)
	{
		return UnitProximitySystem.TeamIdToFlag(team);
	}

	internal bool IsTeamInterested(TeamId team)
	{
		return (InterestedTeams & UnitProximitySystem.TeamIdToFlag(team)) != 0;
	}
}
