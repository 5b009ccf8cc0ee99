using System.Collections.Generic;

/// <summary>
/// The skirmish events of a game. A new event is handed to every AI player of an interested team,
/// and it is dropped when the last of them stops tracking it.
/// </summary>
public class SkirmishEventManager
{
	internal List<SkirmishEvent> RecentEvents { get; private set; }

	public SkirmishEventManager()
	{
		RecentEvents = new List<SkirmishEvent>();
	}

	internal void AddEvent(SkirmishEvent skirmishEvent)
	{
		RecentEvents.Add(skirmishEvent);
		GameLogic gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
		foreach (Player player in gameLogic.players)
		{
			if (player.SkirmishAIBehaviour != null && skirmishEvent.IsTeamInterested(gameLogic.GetPlayerTeam(player.ident)))
			{
				player.TryAddTrackedEvent(skirmishEvent);
			}
		}
		if (skirmishEvent.TrackingPlayerCount == 0)
		{
			RecentEvents.Remove(skirmishEvent);
		}
	}

	internal void RemoveEvent(SkirmishEvent skirmishEvent)
	{
		RecentEvents.Remove(skirmishEvent);
	}

	internal List<T> GetEventsOfType<T>(SkirmishEventType eventType) where T : SkirmishEvent
	{
		var events = new List<T>();
		foreach (SkirmishEvent skirmishEvent in RecentEvents)
		{
			T typed = skirmishEvent as T;
			if (typed != null && skirmishEvent.EventType == eventType)
			{
				events.Add(typed);
			}
		}
		return events;
	}
}
