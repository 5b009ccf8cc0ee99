/*
 * Applies damage from the source point, at the given destruction level, to a prop on the client,
 * passing no extra damage flags.
 */
using UnityEngine;

class OnDamagePropEvent : ServerEvent
{
	PropObject prop;
	Kite.Vec2 source;
	int destructionLevel;
	
	public OnDamagePropEvent(PropObject prop, Kite.Vec2 source, int destructionLevel)
	{
		this.prop = prop;
		this.destructionLevel = destructionLevel;
		this.source = source;
	}

	internal override void Dispatch()
	{
		prop.OnClientDamage(source, destructionLevel, PropDamageModel.DamageFlags.None);
	}
}
