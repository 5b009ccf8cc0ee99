using UnityEngine;

public class ClientProjectile : MonoBehaviour
{
	// Settings
	ServerProjectile serverProjectile;
	internal ProjectilePrototype prototype;

	public GameObject trailEffect;
	public GameObject tracerEffect;
	public GameObject tankHitEffect;
	public GameObject tankHitEffectWinter;
	public GameObject groundHitEffect;
	public GameObject groundHitEffectWinter;
	public GameObject waterHitEffect;
	public GameObject iceHitEffect;
	public GameObject sandHitEffect;
	public GameObject deflectionHitEffect;
	public GameObject deflectionTrailEffect;
	public GameObject deflectionTracerEffect;
	public GameObject buildingHitEffect;
	public GameObject infantryHitEffect;
	public Material groundImpactDecalMaterial;

	public float groundImpactDecalScale = 1.0f;

	// State
	GameObject pooledObject = null;
	ClientWeapon poolOwner = null;

	Effect trail;
	Effect tracer;
	bool isDeflected;
	internal bool isDestroyed;

	// Implementation

	void Init()
	{
		// Both server transforms are bound to this transform, so either one can drive it once
		// isDeflected switches which one ClientUpdate calls.
		prototype = serverProjectile.prototype;
		serverProjectile.serverTransform.ClientStart(transform);
		serverProjectile.serverTransformDeflected.ClientStart(transform);

		// With this setting off, trail and tracer stay null, and every later null check skips
		// them.
		if (!GameplaySettings.helpCallingFlaresEnabled)
			return;

		bool isLaunchPosOutOfView = (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(serverProjectile.launchPos, 5.0f) <= 0);
		bool isTargetPosOutOfView = (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(serverProjectile.targetPos, 5.0f) <= 0);
		// Bullets get effects only when the launch or target sphere (radius 5) is off screen; for
		// example, a bullet fired and landing on screen gets none. Every other projectile type
		// always gets them.
		bool canCreateEffects = (prototype.projectileType != ProjectileType.Bullet) || isLaunchPosOutOfView || isTargetPosOutOfView;

		if (canCreateEffects)
		{
			if (trailEffect)
			{
				bool autoPlay = true;
				// Torpedo trails play at once only for underwater gunners, whose sound is also
				// stopped. Otherwise the trail is created paused, and OnHitProjectile plays it at
				// impact.
				if (prototype.ammo == AmmoType.Torpedo)
				{
					if (serverProjectile.gunnerType == GunnerType.UnderWater)
					{
						autoPlay = true;
						SoundContainer spc = GetComponent<SoundContainer>();
						if (spc) spc.Stop();
					}
					else
					{
						autoPlay = false;
					}
				}
				trail = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(trailEffect, this.transform, autoPlay, false, true, false, true);
			}
			if (tracerEffect)
			{
				tracer = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tracerEffect, this.transform, true, false, true, false, true);
			}
		}
	}

	internal static void OnCreateProjectile(OnCreateProjectileEvent ev)
	{
		ServerProjectile sp = ev.serverProjectile;

		GameObject obj = null;
		// The gold prefab is used only when there is APCR or improved HE damage and the prototype
		// has one. Otherwise the fragment prefab is used if this is a fragment and one exists,
		// else the plain projectile prefab.
		if (sp.apcrDamage || sp.improvedHEDamage)
		{
			// Check prototype if we created a gold shell
			if (sp.prototype.goldProjectile != null)
			{
				obj = sp.prototype.goldProjectile;
			}
		}
		if (obj == null)
		{
			if (sp.fragment && sp.prototype.fragmentProjectile != null)
			{
				obj = sp.prototype.fragmentProjectile;
			}
			else
			{
				obj = sp.prototype.projectile;
			}
		}

		var projectileObject = Instantiate(
			obj,
			ev.position,
			ev.rotation
		);
		projectileObject.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;

		var cp = projectileObject.GetComponent<ClientProjectile>();
		MonoBehaviourSingleton<GameLogic>.instance.clientProjectiles.Add(cp);

		cp.serverProjectile = ev.serverProjectile;
		ev.serverProjectile.clientProjectile = cp;

		// Init goes last because it reads serverProjectile, which is only assigned just above.
		cp.Init();
	}

	internal void OnDeflectProjectile(OnDeflectProjectileEvent ev)
	{
		MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionHitEffect, ev.position, ev.rotation, true, true, false, false);


		if (trail)
		{
			// The old trail is moved to the deflection point before it is detached, so it ends
			// where the shell turned. If there is no deflection trail prefab, trail stays null.
			trail.transform.position = ev.position;
			Effect.DetachAndStop(trail);
			trail = null;
		}
		if (deflectionTrailEffect)
		{
			transform.position = ev.position;
			transform.rotation = ev.rotation;
			trail = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionTrailEffect, this.transform, true, false, true, false, true);
		}

		if (deflectionTracerEffect)
		{
			// The old tracer is cleared only when a deflection tracer replaces it.
			Effect.DetachAndStopAndClear(tracer);
			transform.position = ev.position;
			transform.rotation = ev.rotation;
			tracer = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionTracerEffect, this.transform, true, false, true, false, true);
		}

		isDeflected = true;
	}

	internal void OnDestroyProjectile(OnCollideProjectileEvent ev)
	{
		if (trail)
		{
			// A null event still stops the effects, but OnHitProjectile then spawns nothing.
			if (ev != null)
			{
				trail.transform.position = ev.position;
			}
			Effect.DetachAndStop(trail);
		}
		if (tracer)
		{
			// Flame tracers are only detached and stopped, while all other tracers are also
			// cleared.
			if (prototype.projectileType == ProjectileType.Flame)
			{
				Effect.DetachAndStop(tracer);
			}
			else
			{
				Effect.DetachAndStopAndClear(tracer);
			}
		}

		OnHitProjectile(ev);

		isDestroyed = true;


		// The pooled model is handed back before Destroy, while it is still a child of this
		// object.
		ReturnObjectToPool();

		Destroy(gameObject);
	}

	internal void OnHitProjectile(OnCollideProjectileEvent ev)
	{
		if (ev != null)
		{
			float explosionForceStrength = FeedbackPrototype.instance.GetExplosionForceStrength(serverProjectile.weaponPrototype.explosionForceType);

			bool playLongTankSound = false;
			// HE and smoke pass true for the long tank sound to whichever hit effect is spawned
			// below.
			if (prototype.projectileType == ProjectileType.HE || prototype.projectileType == ProjectileType.Smoke)
			{
				playLongTankSound = true;
			}

			// The first surface flag that is true wins. If none is set, no hit effect is spawned,
			// but the explosion force below still applies.
			if (ev.hitGround)
			{
				if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && groundHitEffectWinter)
				{
					MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(groundHitEffectWinter, ev.position, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, playLongTankSound);
				}
				else
				{
					MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(groundHitEffect, ev.position, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, playLongTankSound);
				}

				float decalRotation = Random.Range(-180f, 180f);
				// Decal size is scale × radius × 2; for example, scale 1 and highExplosiveRadius 3
				// give 6.
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(groundImpactDecalMaterial, (Kite.Vec2)ev.position, decalRotation, (groundImpactDecalScale * prototype.highExplosiveRadius * 2.0f), true, GameParams.EffectParams.impactDecalLifeTime, true, false, true);
			}
			else if (ev.hitWater)
			{
				MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(waterHitEffect, ev.position, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, playLongTankSound);
				// Water hits never push anything.
				explosionForceStrength = 0f;
			}
			else if (ev.hitIce)
			{
				MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(iceHitEffect, ev.position, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, playLongTankSound);
			}
			else if (ev.hitSand)
			{
				MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(sandHitEffect, ev.position, Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f), true, true, false, playLongTankSound);
			}
			else if (ev.hitBuilding)
			{
				MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(buildingHitEffect, ev.position, ev.rotation, true, true, false, playLongTankSound);
			}
			else if (ev.hitVehicle)
			{
				if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && tankHitEffectWinter)
				{
					MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tankHitEffectWinter, ev.position, ev.rotation, true, true, false, playLongTankSound);
				}
				else
				{
					MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tankHitEffect, ev.position, ev.rotation, true, true, false, playLongTankSound);
				}
			}
			else if (ev.hitInfantry)
			{
				Effect hitEffect2 = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(infantryHitEffect, ev.position, ev.rotation, true, true, false, playLongTankSound);
				if (hitEffect2 && ev.targetUnit)
				{
					// Attached to the hit unit so the effect follows it.
					hitEffect2.Attach(ev.targetUnit.transform, false, false);
				}
			}

			if (explosionForceStrength > 0.0f)
			{
				// The force radius is twice the high-explosive radius.
				Utils.AddExplosionForce(ev.position, (2.0f * prototype.highExplosiveRadius), explosionForceStrength);
			}

			if (prototype.ammo == AmmoType.Torpedo)
			{
				// This plays a torpedo trail that Init left paused.
				if (trail) trail.PlayEffect();
				SoundContainer spc = GetComponent<SoundContainer>();
				if (spc) spc.Stop();
			}
		}
	}

	internal void ClientUpdate()
	{
		if (isDeflected)
		{
			serverProjectile.serverTransformDeflected.ClientUpdate();
		}
		else
		{
			serverProjectile.serverTransform.ClientUpdate();
		}
	}

	internal void AttachProjectileModel(GameObject pooledObject, ClientWeapon poolOwner)
	{
		// The model is centred on the projectile. It is recorded for return only when an owner is
		// given; otherwise it stays a child and is destroyed with this object.
		pooledObject.SetActive(true);
		pooledObject.transform.parent = this.transform;
		pooledObject.transform.localPosition = Vector3.zero;
		pooledObject.transform.localRotation = Quaternion.identity;

		if (poolOwner != null)
		{
			this.pooledObject = pooledObject;
			this.poolOwner = poolOwner;
		}
	}

	void ReturnObjectToPool()
	{
		if (pooledObject != null && poolOwner != null)
		{
			poolOwner.ReturnObjectToPool(pooledObject);
			// Clearing both fields makes a second call do nothing.
			this.pooledObject = null;
			this.poolOwner = null;
		}
	}
}
