/*
 * A ScriptableObject holding one weapon's tuning: gunner and weapon type, projectile list,
 * accuracy factors, timing, ranges, scatter and burst settings, then visual and audio feedback.
 * IsAttackingType classifies gunnerType against a fixed set, and Init forwards initialization to
 * each projectile prototype it holds.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

public class ModWeaponPrototype : ScriptableObject
{
	[Header("Design!")]
	public GunnerType gunnerType;

	public WeaponType weaponType;

	[Tooltip("Do not auto-correct trajectory towards target regardless of being a direct hit weapon")]
	public bool skipTargetAutoCorrection;

	/// <summary>
	/// Defaults to true, so a newly created asset is autocast unless this is cleared.
	/// </summary>
	[Tooltip("Is this weapon automatically used by player units? False is useful for limited resources, like grenades. Default: true")]
	public bool autocastByPlayer = true;

	public ProjectilePrototype[] projectiles;

	[Tooltip("Modify chance against stationary target")]
	public float aim = 1f;

	[Tooltip("Modify chance against moving target")]
	public float track = 1f;

	public float reshotTime = 2f;

	public float preShotTime;

	public float reloadTime = 3f;

	/// <summary>
	/// Defaults are 200 for maxRange and 10 for minRange; nothing here keeps minRange below
	/// maxRange.
	/// </summary>
	public float maxRange = 200f;

	public float maxAerialRange = 100f;

	public float minRange = 10f;

	public float targetingRange = 20f;

	public float scatter = 10f;

	public int zeroShotCount = 5;

	public float minScatter = 5f;

	public int burstCount = 1;

	public int reloadAfterShotNumber;

	public int maxVariableBurstCountDifference = 1;

	public float burstInterval = 0.2f;

	[Tooltip("Offset of shell effect source from muzzle point")]
	public float shellSourceOffset = 0.5f;

	public float zeroScatter;

	public bool variableBursts;

	[Header("Art!")]
	public GameObject customModel;

	public GameObject shotEffect;

	public GameObject shotEffectOnGround;

	public GameObject shotEffectOnGroundRain;

	public GameObject shotEffectOnGroundWinter;

	public GameObject shotEffectOnGroundInWater;

	public ShotEffectOnGroundPositionMode shotEffectOnGroundPositionMode;

	public GameObject emptyShellEffect;

	public bool playEffectAtEachShot;

	public bool stopEffectAtBurstEnd;

	public bool playShellsEffectAtEachShot;

	public bool playShootAnimation;

	public bool hideModelWhenEmpty;

	public AudioClip[] shotSounds;

	public AudioClip[] shortBurstSounds;

	public AudioClip[] longBurstSounds;

	public AudioClip[] preShotSounds;

	/// <summary>
	/// Range only limits the Inspector slider; values set from code or stored in assets are not
	/// clamped.
	/// </summary>
	[Range(0f, 1f)]
	public float shotVolume = 1f;

	public float shotMinDist = 50f;

	public float shotMaxDist = 300f;

	public AudioMixerGroup shotMixerGroup;

	public SoundPool.SoundClass shotSoundGroup;

	[Range(0.5f, 2f)]
	public float priorityShift = 1f;

	public bool useLowPassCurve;

	[ConditionalHide("useLowPassCurve", true)]
	public AnimationCurve lowPassCurve;

	public bool playSoundAtEachShot;

	/// <summary>
	/// minPitch and maxPitch are each limited to 0..2 in the Inspector, but nothing keeps the
	/// minimum below the maximum.
	/// </summary>
	[Range(0f, 2f)]
	public float minPitch = 0.9f;

	[Range(0f, 2f)]
	public float maxPitch = 1.1f;

	/// <summary>
	/// The tooltip's bound by preShotTime is not checked in this class.
	/// </summary>
	[Tooltip("Playing the sound X sec before the actual shot (can be only used when preshot-time is at least this long)")]
	public float playSoundInAdvaceAmount;

	[Tooltip("Used to specify physics explosion force strength")]
	public ExplosionForceType explosionForceType;

	/// <summary>
	/// True for six gunner types; any other gunnerType yields false.
	/// </summary>
	public bool IsAttackingType()
	{
		return gunnerType == GunnerType.Generic || gunnerType == GunnerType.IndirectFire || gunnerType == GunnerType.Bomb || gunnerType == GunnerType.RocketPropulsion || gunnerType == GunnerType.Grenade || gunnerType == GunnerType.Mine;
	}

	public void Init()
	{
		// A null array means nothing to initialize, so the loop below is skipped.
		if (projectiles == null)
		{
			return;
		}
		ProjectilePrototype[] array = projectiles;
		foreach (ProjectilePrototype projectilePrototype in array)
		{
			// Unity's overloaded equality also treats destroyed assets as null, so those entries
			// are skipped as well.
			if (!(projectilePrototype == null))
			{
				projectilePrototype.Init();
			}
		}
	}
}
