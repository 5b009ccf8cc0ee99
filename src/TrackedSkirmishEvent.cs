/// <summary>
/// One AI player's view of a skirmish event: how much it weighs for that player (a random pick in
/// its event parameters' range, times the event's weight) and when the player forgets it.
/// </summary>
public class TrackedSkirmishEvent
{
	internal Player Player { get; private set; }

	internal SkirmishEvent Event { get; private set; }

	internal float CurrentWeight { get; private set; }

	internal float DeprecationTime { get; private set; }

	internal TrackedSkirmishEvent(Player player, SkirmishEvent skirmishEvent, SkirmishEventParams eventParams)
	{
		Player = player;
		Event = skirmishEvent;
		CurrentWeight = Kite.ServerRandom.Range(eventParams.randomWeightMin, eventParams.randomWeightMax + 1) * skirmishEvent.Weight;
		DeprecationTime = GameLogic.serverTime + SkirmishEvent.defaultLifetime * eventParams.lifetimeMultiplier;
	}
}
