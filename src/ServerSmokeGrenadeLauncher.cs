using Kite;
using UnityEngine;

/// <summary>
/// A vehicle's smoke dischargers: on the player's order (Activate) they lay a smoke screen in
/// front of the vehicle, one smoke cloud per muzzle in an arc, and spend one charge; not while
/// they reload.
/// </summary>
public class ServerSmokeGrenadeLauncher : ServerWeapon
{
	// The clouds land this far ahead of the vehicle's edge, spread over this arc (degrees).
	private const float screenDistance = 6f;

	private const float screenArc = 90f;

	internal void Activate()
	{
		if (gunner.state.nextShotTime > 0f)
		{
			return;
		}
		int clouds = unit.serverModel.GetWeaponMuzzleCount(weaponId);
		float distance = unit.prototype.unitSize * 0.5f + screenDistance;
		for (int i = 0; i < clouds; i++)
		{
			float offset = clouds == 1 ? 0f : -screenArc * 0.5f + screenArc * i / (clouds - 1);
			Vec2 direction = (unit.ServerYaw + Angle.FromDegrees(offset)).ToDir();
			Vector3 position = TerrainManager.AlignToGround((Vec2)unit.ServerPosition + direction * distance);
			MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.smokePrototype, position, default(Quaternion), unit.state.player);
		}
		unit.state.resources.Shoot(weaponInfo.projectiles[0].ammo);
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, true, false, GetSoundMode(), DamageSystem.DamageType.Miss, unit.ServerPosition, null));
		ShootTime();
	}
}
