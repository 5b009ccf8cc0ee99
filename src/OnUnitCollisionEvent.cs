/// <summary>
/// The unit (a warship) collided with colliderUnit at position. The sender fills both fields.
/// </summary>
class OnUnitCollisionEvent : ServerUnitEvent
{
	internal ServerUnit colliderUnit;
	internal Kite.Vec2 position;

	internal override void Dispatch()
	{
		// OnUnitCollision ignores pairs where either client unit is missing.
		GameLogic.instance.OnUnitCollision(unit.clientUnit, colliderUnit == null ? null : colliderUnit.clientUnit, position);
	}
}
