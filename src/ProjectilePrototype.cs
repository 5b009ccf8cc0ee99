/*
 * Serialized configuration for one projectile type: damage, targeting masks, flight and underwater
 * tuning, and prefab references. Target checks are bitwise overlaps of UnitType flags, with
 * primaryTarget tried before secondaryTargets. Init must be called before isProjectilePrefabValid
 * is read, since only Init sets it.
 */
using UnityEngine;

[System.Serializable]
public class ProjectilePrototype
{
    public ProjectileType projectileType;
    [BitMask(typeof(UnitType))]
    [Tooltip("Possible secondary targets")]
    public UnitType secondaryTargets;
    public AmmoType ammo;
    public float highExplosiveRadius;
    public bool projectileDamage;
    public GameObject projectile;
    public GameObject goldProjectile;
    public GameObject fragmentProjectile;
    public bool alwaysVisible;
    [BitMask(typeof(ProjectileProperties))]
    [Tooltip("Additional Options")]
    public ProjectileProperties properties;
    public float muzzleSpeedInheritance;
    public float muzzleVerticalSpeedInheritance;
    public float stabilizationSpeed;
    public float additionalRotationPerFrame;
    public float detonationAltitude;
    public float underwaterDepth;
    public float underwaterSpeed;
    public float underwaterTurningSpeed;
    public float levelThreshold;
    public float levelSpeed;
    public bool isProjectilePrefabValid;
    [BitMask(typeof(UnitType))]
    [Tooltip("Shell/Projectile is preferred for this target")]
    public UnitType primaryTarget = UnitType.Infantry;
    public int damage = 1;
    public int fragment = 1;
    public float ammoSupplyCost = 1f;
    [Tooltip("2D traversing speed of the projectile (without elevation)")]
    public float speed = 160f;
    public float baseGravity = 9.81f;
    public float maxEffectivenessDistance = -1f;

    public bool ValidatePrimaryTargetType(UnitType targetType)
    {
        // True when any bit overlaps; for example, the default Infantry mask accepts a target type
        // that includes Infantry.
        return (primaryTarget & targetType) != 0;
    }

    public bool ValidateTargetType(UnitType targetType)
    {
        // With the default Infantry primary and an empty secondary mask, only types sharing
        // Infantry bits pass.
        return ValidatePrimaryTargetType(targetType) || (secondaryTargets & targetType) != 0;
    }

    public void Init()
    {
        // Caches the null check of the main prefab only; the gold and fragment prefabs are not
        // considered.
        isProjectilePrefabValid = projectile != null;
    }
}
