using System;
using Kite;
using UnityEngine;

/// <summary>
/// How one gunner of a unit aims and shoots: its turret's limits and speeds, how it picks
/// targets and how it works with the other gunners. Angles are in degrees, times in seconds.
/// </summary>
[Serializable]
public class GunnerProperties
{
	[Header("Targeting")]
	public TargetingMode targetingMode;

	public TargetingPriority targetingPriority;

	[Tooltip("Only this gunner may target the units it engages")]
	public bool exclusiveTargeting;

	[Tooltip("Offset of the aimed point from the patrol position, turned with the patrol direction")]
	public Vec2 targetOffset;

	[Tooltip("Height above the aimed ground point")]
	public float aimAltitude;

	[Tooltip("Allowed heading error before shooting")]
	public float alignmentTolerance = 5f;

	[Tooltip("Half width of the cone in which a shot is valid; 0 means any direction")]
	public float validShotAngle;

	[Tooltip("Tangent of the steepest attack angle; 0 means no limit")]
	public float attackAngleTangent;

	[Tooltip("Only works above this height; 0 or less means at any height")]
	public float operativeHeight;

	[Tooltip("Sec an order stays locked before the gunner picks a new target")]
	public float lockCommandTime;

	[Tooltip("Sec the gunner needs after the unit stops moving")]
	public float postMovementPreparation;

	public bool disableTargetingWhenReloading;

	public bool nonAuthoritive;

	[Header("Cooperation")]
	[Tooltip("Weapon id of the gunner whose target this one follows, or -1")]
	public int masterGunner = -1;

	[Tooltip("Weapon id of the gunner this one is mounted on, or -1")]
	public int parentGunner = -1;

	public bool primaryExclusive;

	public bool primaryReserve;

	public bool secondaryOnly;

	public int operatorCount = 1;

	public bool standingPosition;

	[Header("Turret")]
	public float baseRotation;

	public float rotationLimitLeft;

	public float rotationLimitRight;

	public float rotationExclusionLeft;

	public float rotationExclusionRight;

	public float turretSpeed = 90f;

	public float turretAcceleration = 360f;

	public bool resetPassiveHeading;

	public bool useTurretPivotForAiming;

	public float elevationMin;

	public float elevationMax = 45f;

	public float elevationSpeed = 30f;

	[Tooltip("Turret heading and gun elevation while carried")]
	public float transportRotation;

	public float transportElevation;

	public float transportBarrelOffset;

	[Header("Barrels")]
	public ScatterMode barrelScatter;

	public bool simultaneousBarrels;

	public bool simultaneousShotBarrels;

	public float recoilImpulse;

	public float recoilSuspensionImpulse;

	/// <summary>
	/// Whether the gunner aims at units; the passive modes aim at ground points.
	/// </summary>
	internal bool IsActiveTargeting()
	{
		return targetingMode != TargetingMode.Passive && targetingMode != TargetingMode.PassiveNoTarget && targetingMode != TargetingMode.PatrolPoint && targetingMode != TargetingMode.ScatterArea;
	}

	/// <summary>
	/// A gunner that never searches for targets itself, only shoots where it is ordered.
	/// </summary>
	internal bool IsManualTargetingOnly()
	{
		return targetingMode == TargetingMode.PassiveNoTarget;
	}
}
