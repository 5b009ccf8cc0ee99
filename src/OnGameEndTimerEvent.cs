/// <summary>
/// The multiplayer end-of-game countdown of a team started or stopped.
/// </summary>
class OnGameEndTimerEvent : ServerEvent
{
	internal enum TimerState
	{
		Start,
		Stop
	}

	TimerState state;
	TeamId team;

	internal OnGameEndTimerEvent(TimerState state, TeamId team)
	{
		this.state = state;
		this.team = team;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.GameEndTimerEvent(state, team);
	}
}
