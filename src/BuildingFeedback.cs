using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Client side of a building or other structure. Its model parts are sorted into building states
/// by the prop damage model (state 0 intact, the last state the ruin); the state follows the
/// unit's hp. Colliders named "ruin" only work in the ruin state, the others move to the ghost
/// layer there. Children named "gunner" are the spots where the garrison is shown.
/// </summary>
public class BuildingFeedback : UnitFeedbackBase
{
	public class GunnerPos
	{
		internal Transform transform;
		internal Unit crew;
	}

	internal List<GunnerPos> gunners = new List<GunnerPos>();
	internal PropDamageModel damageModel = new PropDamageModel();
	[HideInInspector]
	public PropDynamics propDynamics = new PropDynamics();
	internal int buildingState = -1;
	internal int buildingStateCount;
	internal List<Collider> colliders = new List<Collider>();
	internal List<Collider> ruinColliders = new List<Collider>();
	internal bool updateDamageModel;
	internal Bounds aabb;

	private GameObject modelRoot
	{
		get { return modelInstance ? modelInstance : gameObject; }
	}

	internal override void ClientStart()
	{
		BaseClientStart();
		InitColliders();
		InitAABB();
		InitDamageModels();
		InitGunners();
		UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects);
	}

	protected void BaseClientStart()
	{
		base.ClientStart();
		// Structures are never hidden by the fog, so their renderers count as shown from the start.
		renderersEnabled = true;
	}

	protected void InitColliders()
	{
		colliders.Clear();
		ruinColliders.Clear();
		foreach (var c in modelRoot.GetComponentsInChildren<Collider>(true))
		{
			if (c.name.IndexOf("ruin", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				c.enabled = false;
				ruinColliders.Add(c);
			}
			else
			{
				colliders.Add(c);
			}
		}
	}

	protected void InitAABB()
	{
		bool first = true;
		foreach (var r in modelRoot.GetComponentsInChildren<Renderer>(true))
		{
			if (first) aabb = r.bounds;
			else aabb.Encapsulate(r.bounds);
			first = false;
		}
		if (first) aabb = new Bounds(transform.position, Vector3.zero);
	}

	protected void InitDamageModels()
	{
		damageModel.Init(modelRoot, null);
		buildingStateCount = damageModel.damageModels.Length;
		buildingState = -1;
	}

	private void InitGunners()
	{
		gunners.Clear();
		foreach (var t in modelRoot.GetComponentsInChildren<Transform>(true))
		{
			if (t.name.StartsWith("gunner", StringComparison.OrdinalIgnoreCase))
			{
				gunners.Add(new GunnerPos { transform = t });
			}
		}
	}

	internal override void ClientUpdate()
	{
		base.ClientUpdate();
		UpdateDamageModel(PropDamageModel.DamageFlags.None);
		if (updateDamageModel)
		{
			damageModel.ClientUpdate();
			updateDamageModel = damageModel.hasPendingChange;
		}
	}

	/// <summary>
	/// Full hp shows state 0; each lost share of hp moves one state on; a destroyed structure shows
	/// the ruin.
	/// </summary>
	internal virtual void UpdateDamageModel(PropDamageModel.DamageFlags flags)
	{
		if (buildingStateCount == 0) return;
		int count = buildingStateCount - 1;
		int desired = count - Mathf.Clamp(Mathf.CeilToInt(count * unit.state.hp), 0, count);
		if (unit.state.structureState == UnitState.StructureState.Destroyed || unit.isDead)
		{
			desired = count;
		}
		if (desired == buildingState) return;
		buildingState = desired;
		bool f = damageModel.OnClientDamage((Kite.Vec2)transform.position, buildingState, flags);
		if ((flags & PropDamageModel.DamageFlags.SkipEffects) == 0)
		{
			updateDamageModel = f;
		}
		bool ruin = buildingState == count;
		int layer = ruin ? LayerMask.NameToLayer("Ghosts") : LayerMask.NameToLayer("Buildings");
		for (int i = 0; i < colliders.Count; ++i)
		{
			colliders[i].gameObject.layer = layer;
		}
		for (int i = 0; i < ruinColliders.Count; ++i)
		{
			ruinColliders[i].enabled = ruin;
		}
	}

	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);
		UpdateDamageModel(PropDamageModel.DamageFlags.None);
	}

	/// <summary>
	/// Shows a garrison member at the gunner spot of its crew position.
	/// </summary>
	internal override void OnBuildingCrewSetup(int position, Unit crew)
	{
		if (position < 0 || position >= gunners.Count) return;
		gunners[position].crew = crew;
		crew.transform.parent = gunners[position].transform;
		crew.transform.localPosition = Vector3.zero;
		crew.transform.localRotation = Quaternion.identity;
	}
}
