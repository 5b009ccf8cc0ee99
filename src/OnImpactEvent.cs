using UnityEngine;

/// <summary>
/// A hit landed on the unit from impactDir with the given damage.
/// </summary>
class OnImpactEvent : ServerUnitEvent
{
	Vector3 impactDir;
	float damage;

	internal OnImpactEvent(Vector3 impactDir, float damage)
	{
		this.impactDir = impactDir;
		this.damage = damage;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnImpact(impactDir, damage);
	}
}
