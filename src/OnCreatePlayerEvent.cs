/*
 * Forwards a newly created player id to GameLogic when dispatched.
 */
using UnityEngine;

class OnCreatePlayerEvent : ServerEvent
{
	PlayerId player;

	public OnCreatePlayerEvent(PlayerId player)
	{
		this.player = player;
	}

	internal override void Dispatch()
	{
		GameLogic.instance.OnCreatePlayer(player);
	}
}
