using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Client side of a soldier: foot tracks while walking, the animator controller of the seat it
/// takes in a vehicle, and its body after death. Dead bodies are listed so that vehicle wrecks
/// ignore collisions with them (and they with the wrecks).
/// </summary>
public class InfantryFeedback : UnitFeedbackBase
{
	internal static List<Collider> deadBodyColliders = new List<Collider>();

	private readonly List<Collider> bodyColliders = new List<Collider>();
	private Animator animator;
	private RuntimeAnimatorController ownAnimatorController;

	internal override void InitModel()
	{
		base.InitModel();
		animator = (modelInstance ? modelInstance : gameObject).GetComponentInChildren<Animator>();
		if (animator) ownAnimatorController = animator.runtimeAnimatorController;
	}

	internal override void ClientStart()
	{
		base.ClientStart();
		AddTrackMark(transform, TrackMark.TrackMarkType.Foot);
		AddTrackMark(transform, TrackMark.TrackMarkType.FootDeepSnow);
	}

	protected override bool IsMoving()
	{
		return unit.state.currentDriverState.isMoving;
	}

	internal override void ClientUpdate()
	{
		base.ClientUpdate();
		if (isVisibleByVisibilitySystem)
		{
			UpdateWaterFoamEffects();
		}
	}

	internal override void SetCrewMemberAnimatorController(RuntimeAnimatorController animatorController)
	{
		if (animator && animatorController)
		{
			animator.runtimeAnimatorController = animatorController;
		}
	}

	/// <summary>
	/// Back on foot: the soldier's own animations return, and its visibility is applied again on
	/// the next update.
	/// </summary>
	internal override void OnUnboard(bool allowFadeIn)
	{
		SetCrewMemberAnimatorController(ownAnimatorController);
		isJustUnboarded = true;
	}

	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);
		bodyColliders.Clear();
		bodyColliders.AddRange(GetComponentsInChildren<Collider>());
		foreach (var body in bodyColliders)
		{
			foreach (var wreck in VehicleFeedback.wreckColliders)
			{
				if (wreck) Physics.IgnoreCollision(body, wreck);
			}
			deadBodyColliders.Add(body);
		}
	}

	internal override void BeforeDestroy()
	{
		base.BeforeDestroy();
		foreach (var body in bodyColliders)
		{
			deadBodyColliders.Remove(body);
		}
		bodyColliders.Clear();
	}

	/// <summary>
	/// A crew member thrown out of an exploding vehicle: taken off the vehicle and pushed away from
	/// the blast.
	/// </summary>
	internal void ExplodeFromVehicle(VehicleFeedback vehicle, Vector3 explosionPosition, float power, float radius)
	{
		transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
		var body = GetComponent<Rigidbody>();
		if (!body) body = gameObject.AddComponent<Rigidbody>();
		body.velocity = Vector3.zero;
		body.AddExplosionForce(power, explosionPosition, radius, 1f, ForceMode.Impulse);
		foreach (var c in GetComponentsInChildren<Collider>())
		{
			foreach (var v in vehicle.GetComponentsInChildren<Collider>())
			{
				Physics.IgnoreCollision(c, v);
			}
		}
	}
}
