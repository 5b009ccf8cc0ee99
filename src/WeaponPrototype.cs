using UnityEngine;

/// <summary>
/// The game's own weapon asset. It carries the fields of ModWeaponPrototype, whose values a mod
/// copies over field by field (UnitProxy.LoadFields), and the ones a mod may not change.
/// </summary>
public class WeaponPrototype : ModWeaponPrototype
{
	[Tooltip("Time after a shot before the gunner may target again while reloading")]
	public float postShotTime;

	[Tooltip("How far ahead of a moving target to aim; 0 aims at the target itself")]
	public float predictionFactor;

	[Tooltip("Replaces the default transfer amount of a supply weapon when above 0")]
	public float effectOverride;

	[Tooltip("A player's primary gun even when it is not used automatically")]
	public bool manualPrimaryGun;

	[Tooltip("Model of the weapon while it is carried packed")]
	public GameObject packedWeaponModel;

	internal string weaponName
	{
		get
		{
			return name;
		}
	}
}
