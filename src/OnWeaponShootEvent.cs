using UnityEngine;

/// <summary>
/// The weapon fired from muzzle muzzleIdx. The client weapon shows the shot (effect, shells, sound)
/// and the unit model moves its barrel.
/// </summary>
class OnWeaponShootEvent : ServerUnitEvent
{
	internal int weaponIdx;
	internal int muzzleIdx;
	internal bool playEffect;
	internal bool playShells;
	internal ClientWeapon.WeaponSoundMode soundMode;
	internal DamageSystem.DamageType damageType;
	internal Vector3 targetPoint;
	internal ServerProjectile projectile;

	internal OnWeaponShootEvent(int weaponIdx, int muzzleIdx, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, DamageSystem.DamageType damageType, Vector3 targetPoint, ServerProjectile projectile)
	{
		this.weaponIdx = weaponIdx;
		this.muzzleIdx = muzzleIdx;
		this.playEffect = playEffect;
		this.playShells = playShells;
		this.soundMode = soundMode;
		this.damageType = damageType;
		this.targetPoint = targetPoint;
		this.projectile = projectile;
	}

	internal override void Dispatch()
	{
		if (!unit.clientUnit)
			return;
		unit.clientUnit.feedback.OnWeaponShoot(weaponIdx, muzzleIdx);
		unit.clientUnit.GetWeapon(weaponIdx).OnWeaponShoot(this);
	}
}
