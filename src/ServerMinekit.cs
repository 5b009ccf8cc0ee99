using UnityEngine;

/// <summary>
/// A sapper's mine kit: on a LayMine order the soldier goes to the point, and once the weapon's
/// preparation time has run (ServerWeapon) one mine of his stock becomes a mine unit of his player
/// lying there, and the order is done. Warships lay sea mines in ServerUnit instead.
/// </summary>
public class ServerMinekit : ServerWeapon
{
	/// <summary>
	/// The unit that one charge of this kit becomes.
	/// </summary>
	protected virtual UnitPrototype GetChargePrototype()
	{
		return DamageSystemPrototype.instance.minePrototype;
	}

	internal override void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
	{
		// The charge lies at the ordered point, turned as the soldier stands; the stock was
		// already spent by Shoot.
		ServerUnit charge = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(GetChargePrototype(), targetPoint, unit.ServerRotation, unit.state.player);
		charge.ServerPosition = targetPoint;
		unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, null));
		unit.OnAfterShooting(gunner);
		// One order lays one charge.
		gunner.CompleteCommand();
	}
}
