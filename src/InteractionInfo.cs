using UnityEngine;

/// <summary>
/// What reaches the props and units around a point: a unit trampling or breaking ice by its
/// interaction class, or an explosion's impact with its damage.
/// </summary>
internal struct InteractionInfo
{
	internal Vector3 position;
	internal float radius;
	internal PropInteractionClass interactionClass;
	internal float damage;
	internal ServerUnit attacker;
	internal ProjectileType projectileType;
	internal SpecialDamageType specialDamageType;
	internal DamageSystem.AttackerDirection direction;

	internal InteractionInfo(Vector3 position, float radius, PropInteractionClass interactionClass)
	{
		this.position = position;
		this.radius = radius;
		this.interactionClass = interactionClass;
		damage = 0f;
		attacker = null;
		projectileType = ProjectileType.Bullet;
		specialDamageType = SpecialDamageType.Normal;
		direction = DamageSystem.AttackerDirection.Side;
	}

	/// <summary>
	/// An explosion: an impact that hits from the side, as area damage does.
	/// </summary>
	internal InteractionInfo(Vector3 position, float radius, float damage, ServerUnit attacker, ProjectileType projectileType, SpecialDamageType specialDamageType)
	{
		this.position = position;
		this.radius = radius;
		interactionClass = PropInteractionClass.Impact;
		this.damage = damage;
		this.attacker = attacker;
		this.projectileType = projectileType;
		this.specialDamageType = specialDamageType;
		direction = DamageSystem.AttackerDirection.Side;
	}
}
