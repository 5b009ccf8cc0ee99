using Kite;
using UnityEngine;

/// <summary>
/// Aircraft keep apart: the velocity toward the proxy is turned away from the other airborne
/// aircraft closer than twice the larger of the two sizes, more the closer they are, at the same
/// speed.
/// </summary>
internal class LocalAvoidance : DriverPostProcessor
{
	internal override void ProcessDriverFrame(DriverBase driver)
	{
		base.ProcessDriverFrame(driver);
		ServerUnit unit = driver.unit;
		Vec2 position = (Vec2)unit.ServerPosition;
		Vec2 push = Vec2.zero;
		foreach (ServerUnit other in MonoBehaviourSingleton<GameLogic>.instance.airborneUnits)
		{
			if (other == unit || other.isDestroyed || !other.IsAirborneAircraft())
			{
				continue;
			}
			float range = 2f * Mathf.Max(unit.prototype.unitSize, other.prototype.unitSize);
			Vec2 away = position - (Vec2)other.ServerPosition;
			float distance = away.magnitude;
			if (distance > 0f && distance < range)
			{
				push += away * ((range - distance) / (range * distance));
			}
		}
		Vec2 velocity = driver.currentState.locomotionProxy.targetVelocity;
		float speed = velocity.magnitude;
		if (push != Vec2.zero && speed > 0f)
		{
			driver.currentState.locomotionProxy.targetVelocity = (velocity.normalized + push).normalized * speed;
		}
	}
}
