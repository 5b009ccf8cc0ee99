/*
 * Reuses the collision-event data (hit surfaces, position, rotation, target) to notify the
 * projectile's client counterpart that it is destroyed. The work is timed in a client-frame
 * profiler section.
 */
using UnityEngine;

class OnDestroyProjectileEvent : OnCollideProjectileEvent
{
	static Profiler.Section profileOnDestroyProjectileEvent = new Profiler.Section("Dispatch/OnDestroyProjectileEvent", Profiler.Frame.Client);
	
	internal OnDestroyProjectileEvent(ServerProjectile serverProjectile, bool hitGround, bool hitWater, bool hitIce, bool hitSand, bool hitInfantry, bool hitVehicle, bool hitBuilding, Vector3 position, Quaternion rotation, Unit targetUnit) : base(serverProjectile, hitGround, hitWater, hitIce, hitSand, hitInfantry, hitVehicle, hitBuilding, position, rotation, targetUnit)
	{
	}

	internal override void Dispatch()
	{
		profileOnDestroyProjectileEvent.Begin();
		// Skipped when the projectile has no client counterpart; the profiler section is still
		// ended either way.
		if (serverProjectile.clientProjectile != null)
		{
			serverProjectile.clientProjectile.OnDestroyProjectile(this);
		}
		profileOnDestroyProjectileEvent.End();
	}
}
