using UnityEngine;

/// <summary>
/// A projectile was fired: the client creates its model at position and rotation.
/// </summary>
class OnCreateProjectileEvent : ServerEvent
{
	internal ServerProjectile serverProjectile;
	internal Vector3 position;
	internal Quaternion rotation;

	internal OnCreateProjectileEvent(ServerProjectile serverProjectile, Vector3 position, Quaternion rotation)
	{
		this.serverProjectile = serverProjectile;
		this.position = position;
		this.rotation = rotation;
	}

	internal override void Dispatch()
	{
		ClientProjectile.OnCreateProjectile(this);
	}
}
