using UnityEngine;

/// <summary>
/// A projectile bounced off at position and flies on with rotation.
/// </summary>
class OnDeflectProjectileEvent : ServerEvent
{
	internal ServerProjectile serverProjectile;
	internal Vector3 position;
	internal Quaternion rotation;

	internal OnDeflectProjectileEvent(ServerProjectile serverProjectile, Vector3 position, Quaternion rotation)
	{
		this.serverProjectile = serverProjectile;
		this.position = position;
		this.rotation = rotation;
	}

	internal override void Dispatch()
	{
		if (serverProjectile.clientProjectile != null)
		{
			serverProjectile.clientProjectile.OnDeflectProjectile(this);
		}
	}
}
