/*
 * Forwards a level-limit increase to the LevelLimits singleton when dispatched.
 */
using UnityEngine;

class OnIncreaseLevelLimits : ServerEvent
{
	public OnIncreaseLevelLimits()
	{
	}

	internal override void Dispatch()
	{
		LevelLimits.Instance.OnIncreaseLevelLimits();
	}
}
