/*
 * Server events that carry vehicle-light, ice-hole and fire-area changes to client systems. Each
 * constructor stores its values, and Dispatch later hands them to TerrainManager or
 * ClientFireManager. The lights event is the one that walks the list of active client units.
 */
using System.Collections.Generic;
using UnityEngine;

class OnSetVehicleLightsEvent : ServerEvent
{
	bool on;
	float duration;

	public OnSetVehicleLightsEvent(bool on, float duration)
	{
		this.duration = duration;
		this.on = on;
	}

	internal override void Dispatch()
	{
		// Returns early when the requested state equals the static VehicleFeedback.vehicleLightsOn
		// flag, so a repeat of the current state makes no per-unit calls.
		if (on == VehicleFeedback.vehicleLightsOn)
			return;

		List<Unit> units = GameLogic.instance.activeClientUnits;
		for (int i = 0; i < units.Count; ++i)
		{
			// This is an exact type comparison, so a unit whose feedback is a subclass of
			// VehicleFeedback is skipped; an 'is' test would include it.
			if (units[i].feedback.GetType() == typeof(VehicleFeedback))
			{
				VehicleFeedback vf = units[i].feedback as VehicleFeedback;
				vf.SetLightsIn(on, duration);
			}
		}
	}
}

class OnIceTrampledEvent : ServerEvent
{
	Vector3 pos;
	float radius;
	bool impact;
	bool forceNoSound;

	public OnIceTrampledEvent(Vector3 pos, float radius, bool impact, bool forceNoSound = false)
	{
		this.pos = pos;
		this.radius = radius;
		this.impact = impact;
		this.forceNoSound = forceNoSound;
	}

	internal override void Dispatch()
	{
		TerrainManager.Instance.CreateHoleOnIce(pos, radius, impact, forceNoSound);
	}
}

class OnFireAreaCreatedEvent : ServerEvent
{
	ServerFireArea fireArea;

	public OnFireAreaCreatedEvent(ServerFireArea fireArea)
	{
		this.fireArea = fireArea;
	}

	internal override void Dispatch()
	{
		ClientFireManager.instance.OnFireAreaCreated(fireArea);
	}
}

class OnFireAreaExpiredEvent : ServerEvent
{
	ServerFireArea fireArea;

	public OnFireAreaExpiredEvent(ServerFireArea fireArea)
	{
		this.fireArea = fireArea;
	}

	internal override void Dispatch()
	{
		ClientFireManager.instance.OnFireAreaExpired(fireArea);
	}
}

class OnIceAreaTrampledEvent : ServerEvent
{
	Rect area;
	List<Kite.Vec2> points;
	float radius;

	public OnIceAreaTrampledEvent(Rect area, List<Kite.Vec2> points, float radius)
	{
		this.area = area;
		this.points = points;
		this.radius = radius;
	}

	internal override void Dispatch()
	{
		TerrainManager.Instance.CreateAreaHoleOnIce(area, points, radius);
	}
}
