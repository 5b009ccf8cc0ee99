using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The client's view of one weapon of a unit: the gunner that fires it on the server, its ranges
/// for the interface, and the shot as the player sees and hears it (effects, shells, sounds and the
/// projectile models, which it keeps in a pool of its own).
/// </summary>
public class ClientWeapon
{
	/// <summary>
	/// Which sound a shot plays.
	/// </summary>
	internal enum WeaponSoundMode
	{
		None,
		PreShot,
		Normal,
		Short,
		Long
	}

	internal Unit unit;
	internal Gunner gunner;
	internal int index;
	/// <summary>
	/// The unit this weapon supplies with ammo or fuel, while it does.
	/// </summary>
	internal Unit supplyTarget;
	internal bool isSupplyingAmmo;
	internal bool isSupplyingFuel;

	Stack<GameObject> projectilePool = new Stack<GameObject>();

	internal ClientWeapon(Unit unit, Gunner gunner, int index)
	{
		this.unit = unit;
		this.gunner = gunner;
		this.index = index;
	}

	internal ServerWeapon serverWeapon { get { return gunner.serverWeapon; } }
	internal GunnerProperties gunnerInfo { get { return gunner.gunnerInfo; } }
	internal WeaponPrototype weaponInfo { get { return gunner.weaponInfo; } }
	internal UnitState.GunnerState state { get { return unit.state.gunners[index]; } }

	/// <summary>
	/// The radius that shots of this weapon scatter over.
	/// </summary>
	internal float Scatter { get { return weaponInfo.scatter; } }
	internal float MaxRange { get { return gunner.GetMaxRange(); } }
	/// <summary>
	/// The distance a unit closes to before it fires, as the server's fighting range: nine tenths
	/// of the range, and a tenth of the span above the minimum range.
	/// </summary>
	internal float FightingRange { get { return gunner.GetMaxRange() * 0.9f; } }
	internal float MinFightingRange { get { return gunner.GetMinRange() + (gunner.GetMaxRange() - gunner.GetMinRange()) * 0.1f; } }

	/// <summary>
	/// Whether the weapon reaches the point from where the unit stands, outside its minimum range.
	/// </summary>
	internal bool CanHandleTargetWithoutMove(Vector3 targetPos)
	{
		float sqrDistance = ((Kite.Vec2)(targetPos - unit.ServerPosition)).sqrMagnitude;
		return sqrDistance < Utils.Sqr(gunner.GetMaxRange()) && sqrDistance >= Utils.Sqr(gunner.GetMinRange());
	}

	internal void OnWeaponShoot(OnWeaponShootEvent ev)
	{
		Vector3 position = unit.transform.position;
		Quaternion rotation = ev.targetPoint != position ? Quaternion.LookRotation(ev.targetPoint - position) : unit.transform.rotation;
		if (ev.playEffect && weaponInfo.shotEffect)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(weaponInfo.shotEffect, position, rotation, true, true);
		}
		if (ev.playShells && weaponInfo.emptyShellEffect)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(weaponInfo.emptyShellEffect, position, rotation, true, true);
		}
		PlaySound(ev.soundMode);
		if (ev.projectile != null && ev.projectile.clientProjectile)
		{
			GameObject prefab = ev.projectile.prototype.projectile;
			if (prefab)
			{
				GameObject model = projectilePool.Count > 0 ? projectilePool.Pop() : Object.Instantiate(prefab);
				ev.projectile.clientProjectile.AttachProjectileModel(model, this);
			}
		}
	}

	internal void OnWeaponPreShootSoundEvent(int weaponIdx, WeaponSoundMode soundMode)
	{
		PlaySound(soundMode);
	}

	/// <summary>
	/// Takes back a projectile model that its projectile no longer needs.
	/// </summary>
	internal void ReturnObjectToPool(GameObject pooledObject)
	{
		pooledObject.SetActive(false);
		pooledObject.transform.parent = null;
		projectilePool.Push(pooledObject);
	}

	internal void OnAmmoSupply(Unit targetUnit)
	{
		supplyTarget = targetUnit;
		isSupplyingAmmo = true;
	}

	internal void OnAmmoSupplyStop()
	{
		isSupplyingAmmo = false;
		supplyTarget = isSupplyingFuel ? supplyTarget : null;
	}

	internal void OnFuelSupply(Unit targetUnit)
	{
		supplyTarget = targetUnit;
		isSupplyingFuel = true;
	}

	internal void OnFuelSupplyStop()
	{
		isSupplyingFuel = false;
		supplyTarget = isSupplyingAmmo ? supplyTarget : null;
	}

	void PlaySound(WeaponSoundMode soundMode)
	{
		AudioClip[] clips = null;
		switch (soundMode)
		{
			case WeaponSoundMode.PreShot:
				clips = weaponInfo.preShotSounds;
				break;
			case WeaponSoundMode.Normal:
				clips = weaponInfo.shotSounds;
				break;
			case WeaponSoundMode.Short:
				clips = weaponInfo.shortBurstSounds;
				break;
			case WeaponSoundMode.Long:
				clips = weaponInfo.longBurstSounds;
				break;
		}
		if (clips == null || clips.Length == 0 || !MonoBehaviourSingleton<SoundPool>.instance)
		{
			return;
		}
		AudioSource source = MonoBehaviourSingleton<SoundPool>.instance.RequestAudioSource(weaponInfo.shotSoundGroup, unit.transform, weaponInfo.shotVolume, weaponInfo.shotMinDist, weaponInfo.shotMaxDist, weaponInfo.priorityShift, null, null);
		if (source)
		{
			if (weaponInfo.shotMixerGroup)
			{
				source.outputAudioMixerGroup = weaponInfo.shotMixerGroup;
			}
			source.clip = clips[Random.Range(0, clips.Length)];
			source.pitch = Random.Range(weaponInfo.minPitch, weaponInfo.maxPitch);
			source.Play();
		}
	}
}
