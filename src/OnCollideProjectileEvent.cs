using UnityEngine;

/// <summary>
/// A projectile hit something without being destroyed: what it hit, where, and the client unit it
/// hit (null for none). OnDestroyProjectileEvent carries the same for the last hit.
/// </summary>
class OnCollideProjectileEvent : ServerEvent
{
	static Profiler.Section profileOnCollideProjectileEvent = new Profiler.Section("Dispatch/OnCollideProjectileEvent", Profiler.Frame.Client);

	internal ServerProjectile serverProjectile;
	internal bool hitGround;
	internal bool hitWater;
	internal bool hitIce;
	internal bool hitSand;
	internal bool hitInfantry;
	internal bool hitVehicle;
	internal bool hitBuilding;
	internal Vector3 position;
	internal Quaternion rotation;
	internal Unit targetUnit;

	internal OnCollideProjectileEvent(ServerProjectile serverProjectile, bool hitGround, bool hitWater, bool hitIce, bool hitSand, bool hitInfantry, bool hitVehicle, bool hitBuilding, Vector3 position, Quaternion rotation, Unit targetUnit)
	{
		this.serverProjectile = serverProjectile;
		this.hitGround = hitGround;
		this.hitWater = hitWater;
		this.hitIce = hitIce;
		this.hitSand = hitSand;
		this.hitInfantry = hitInfantry;
		this.hitVehicle = hitVehicle;
		this.hitBuilding = hitBuilding;
		this.position = position;
		this.rotation = rotation;
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		profileOnCollideProjectileEvent.Begin();
		if (serverProjectile.clientProjectile != null)
		{
			serverProjectile.clientProjectile.OnHitProjectile(this);
		}
		profileOnCollideProjectileEvent.End();
	}
}
