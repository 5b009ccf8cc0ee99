/*
 * Drives the client-side look of a bridge or pontoon segment: which damage or restored model is
 * shown, which collision layer its colliders use, how the ramp is tilted, and the translucent
 * preview shown when it can be repaired or deployed. ClientStart resolves layers, collects
 * "restored" child models, sets up the fader and syncs state with the server model before the
 * first damage-model update. UpdateDamageModel maps hp to a building state, and UpdateFade runs
 * every client update. Sibling segments under the same parent are linked into a chain that
 * HasDeployableSegment walks.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class BridgeFeedback : BuildingFeedback
{
	private int buildingLayer;

	private int bridgeLayer;

	private int ghostLayer;

	public bool nonChained;

	public GameObject pontoonBridgeFoamEffectPrefab;

	public GameObject pontoonBridgeFoamEffectSlowPrefab;

	public bool flipFoamEffect;

	/// <summary>
	/// Created once, the first time the pontoon is deployed, and reused after that.
	/// </summary>
	private Effect pontoonBridgeFoamEffect;

	[Range(-90, 90)]
	public float rampAngle;

	private const float maxAlpha = 0.5f;

	private const float fadeDuration = 0.5f;

	[HideInInspector]
	public ModelFader fader = new ModelFader();

	/// <summary>
	/// Children whose names contain "restored", in any case; when there are none, the first damage
	/// model is faded instead.
	/// </summary>
	private List<GameObject> restoreModels = new List<GameObject>();

	/// <summary>
	/// Set while the preview fade is active, so UnFade(1) runs only once after the segment stops
	/// being repairable or deployable.
	/// </summary>
	private bool lastFade;

	private bool lastFadeIn = true;

	internal BridgeFeedback.BridgeChainInfo chainInfo = new BridgeFeedback.BridgeChainInfo();

	public EffectSpeed foamEffectSpeed = EffectSpeed.Normal;

	/// <summary>
	/// Origin of the damage effect; zero means the segment's own position is used.
	/// </summary>
	internal Kite.Vec2 demolishSource = Kite.Vec2.zero;

	internal override void InitModel()
	{
		base.InitModel();
	}

	internal override void ClientStart()
	{
		// Layers are resolved before UpdateDamageModel runs below, because UpdateColliders uses
		// them.
		buildingLayer = LayerMask.NameToLayer("Buildings");
		bridgeLayer = LayerMask.NameToLayer("Bridges");
		ghostLayer = LayerMask.NameToLayer("Ghosts");
		BaseClientStart();
		InitColliders();
		InitAABB();
		InitDamageModels();

		foreach (Transform t in GetComponentsInChildren<Transform>())
		{
			if (t.name.IndexOf("restored", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				restoreModels.Add(t.gameObject);
			}
		}

		fader.Initialize(restoreModels.Count <= 0 ? damageModel.damageModels[0] : restoreModels, 0, 0.5f);

		ConnectDynamics();
		// SkipEffects keeps the initial state from playing damage effects when the segment spawns.
		UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects);
		UpdateRamp();
	}

	private void ConnectDynamics()
	{
		// Nothing is synced when the server model is not a BridgeServerModel.
		var bridgeServerModel = unit.serverUnit.serverModel as BridgeServerModel;
		if (bridgeServerModel != null)
		{
			// In saves, the state is restored from the server model; otherwise the server model is fed from the client.
			if (MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
			{
				propDynamics = bridgeServerModel.propDynamics;
				chainInfo.portal = bridgeServerModel.portal;
				rampAngle = bridgeServerModel.rampAngle;
				flipFoamEffect = bridgeServerModel.flipped;
			}
			else
			{
				bridgeServerModel.propDynamics = propDynamics;
				bridgeServerModel.portal = chainInfo.portal;
				bridgeServerModel.rampAngle = rampAngle;
				bridgeServerModel.flipped = flipFoamEffect;
			}
			TerrainManager.Instance.surfaceMap.propMap.ResolveStructure(gameObject, bridgeServerModel.unit);
			UpdateRamp();
		}
	}

	internal override void ClientUpdate()
	{
		base.ClientUpdate();
		UpdateFade();
	}

	internal bool IsRepairableBridge()
	{
		// An undeployed pontoon is never a repairable bridge. Otherwise it needs restoredHp above
		// zero and the last building state, which is the ruin.
		if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.PontoonBridge) && unit.state.structureState < UnitState.StructureState.None)
		{
			return false; // Deployable Pontoons are not considered repairable bridges.
		}
		return unit.prototype.restoredHp > 0 && buildingState == buildingStateCount - 1;
	}

	internal bool IsDeployablePontoon()
	{
		// Same test as IsRepairableBridge, but only for a pontoon that has not been deployed yet.
		if (!Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.PontoonBridge) || unit.state.structureState >= UnitState.StructureState.None)
		{
			return false;
		}
		return unit.prototype.restoredHp > 0 && buildingState == buildingStateCount - 1;
	}

	internal override void UpdateDamageModel(PropDamageModel.DamageFlags flags)
	{
		int count = buildingStateCount - 1;
		float ratio = unit.state.hp;
		var structureState = unit.state.structureState;
		// Maps hp to a building state, where 0 is intact and count is the ruin. For example, with
		// 4 states count is 3, and hp 0.5 gives ceil(1.5)=2, so the state is 1. hp 1 gives 0, and
		// hp 0 gives 3.
		int desiredBuildingState = count - Mathf.Clamp(Mathf.CeilToInt(count * ratio), 0, count);

		if (structureState < UnitState.StructureState.None || structureState == UnitState.StructureState.Destroyed)
		{
			desiredBuildingState = count;
		}

		// When the state is unchanged the method returns early, so restored models and colliders
		// are not touched either.
		if (buildingState == desiredBuildingState)
		{
			return;
		}

		buildingState = desiredBuildingState;

		if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.PontoonBridge))
		{
			if (unit.state.structureState >= UnitState.StructureState.None)
			{
				// This is how we subdue deployable units.
				modelInstance.SetActive(true);

				//determines what prefab is going to be assigned to the foam effect
				if (!pontoonBridgeFoamEffect)
				{
					GameObject locPontoonBridgeFoamEffect = null;
					// Other EffectSpeed values leave the prefab null.
					switch (foamEffectSpeed)
					{
						case EffectSpeed.Slow:
							locPontoonBridgeFoamEffect = pontoonBridgeFoamEffectSlowPrefab;
							break;
						case EffectSpeed.Normal:
							locPontoonBridgeFoamEffect = pontoonBridgeFoamEffectPrefab;
							break;
					}

					pontoonBridgeFoamEffect = EffectSystem.instance.CreateAttachedEffect(locPontoonBridgeFoamEffect, transform, true, false, flipFoamEffect);

					if (pontoonBridgeFoamEffect)
					{
						pontoonBridgeFoamEffect.transform.position = TerrainManager.AlignToWater((Kite.Vec2)transform.position, 0);
					}
				}
			}

			else
			{
				// An undeployed pontoon is drawn at state 0 and then hidden, and the method
				// returns before the restored and collider updates.
				damageModel.OnClientDamage(demolishSource != Kite.Vec2.zero ? demolishSource : (Kite.Vec2)transform.position, 0, flags);

				// This is how we unsubdue deployable units.
				modelInstance.SetActive(false);
				return;
			}

		}

		bool restored = unit.state.structureState == UnitState.StructureState.Restored;

		// When restored models exist, they replace the visuals. The damage model is kept on the
		// ruin state, and its effects are skipped.
		bool forcedRestored = restored && restoreModels.Count > 0;
		if (forcedRestored)
		{
			flags |= PropDamageModel.DamageFlags.SkipEffects;
		}

		bool f = damageModel.OnClientDamage(demolishSource != Kite.Vec2.zero ? demolishSource : (Kite.Vec2)transform.position, !forcedRestored ? buildingState : buildingStateCount - 1, flags);

		// restored model plays its own effects
		if (!flags.HasFlag(PropDamageModel.DamageFlags.SkipEffects))
		{
			updateDamageModel = f;
		}

		// Restored models only show when the segment is restored and not in the ruin state.
		UpdateRestored(restored && buildingState < buildingStateCount - 1);
		UpdateColliders(buildingState == buildingStateCount - 1);
	}

	private void UpdateRestored(bool restored)
	{
		for (int i = 0; i < restoreModels.Count; ++i)
		{
			restoreModels[i].SetActive(restored);
		}
	}

	private void UpdateColliders(bool ruin)
	{
		// A ruin moves its normal colliders to the ghost layer and turns on its ruin colliders.
		// Otherwise the bridge or building layer is used, based on unit.IsBridge().
		int layer = !ruin ? (!unit.IsBridge() ? buildingLayer : bridgeLayer) : ghostLayer;
		for (int i = 0; i < colliders.Count; ++i)
		{
			colliders[i].gameObject.layer = layer;
		}
		for (int i = 0; i < ruinColliders.Count; ++i)
		{
			ruinColliders[i].enabled = ruin;
		}
	}

	private void UpdateFade()
	{
		if (IsRepairableBridge() || IsDeployablePontoon())
		{
			// The preview is forced only when the selected command fits the case: Repair for a
			// ruined bridge, DeployBridge for an undeployed pontoon.
			bool forceFade = (IsRepairableBridge() && GameInput.instance.selectedCommand == UnitCommandType.Repair)
				|| (IsDeployablePontoon() && GameInput.instance.selectedCommand == UnitCommandType.DeployBridge);
			var fadeIn = (GameInput.instance.dragMode == GameInput.DragMode.Command && forceFade == true
					|| unit.isHighlighted && IsRepairableBridge()) || unit.IsUnderRepairs();


			// An undeployed pontoon is otherwise hidden, so its whole model follows the preview
			// state.
			if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.PontoonBridge) && unit.state.structureState < UnitState.StructureState.None)
			{
				modelInstance.SetActive(fadeIn);
			}


			if (restoreModels.Count > 0)
			{
				FadeModels(restoreModels, fadeIn);
			}
			else
			{
				FadeModels(damageModel.damageModels[0], fadeIn);
			}

			lastFade = true;
			lastFadeIn = fadeIn;
		}
		else
		{
			if (lastFade)
			{
				fader.UnFade(1);
				lastFade = false;
			}
		}
	}

	private void FadeModels(List<GameObject> models, bool fadeIn)
	{
		for (int i = 0, m = models.Count; i < m; ++i)
		{
			models[i].SetActive(fadeIn);
		}

		if (fadeIn)
		{
			// The fade-out with UnFade(0) runs only on the step from shown to hidden, using
			// lastFadeIn from the previous frame.
			fader.UpdateFading(false);
		}
		else
		{
			if (lastFadeIn)
			{
				fader.UnFade(0);
			}
		}
	}

	internal override void EditorUpdate()
	{
		base.EditorUpdate();
		UpdateRamp();
	}

	private void UpdateRamp()
	{
		// unit may be null in the editor - then the ramps are always updated.
		if ((unit && !Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.PontoonBridge)) && rampAngle == 0) return;

		Transform[] children = GetComponentsInChildren<Transform>(true);
		for (int i = 0; i < children.Length; ++i)
		{
			// Children prefixed p_, r_ or v_ are left alone, even if their name contains "ramp".
			// Inactive children are included.
			if (children[i] != transform && !children[i].name.StartsWith("p_") && !children[i].name.StartsWith("r_") && !children[i].name.StartsWith("v_"))
			{
				if (children[i].name.IndexOf("ramp", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// Sets, rather than adds to, the rotation about local X, so calling this again
					// is harmless.
					children[i].localRotation = Quaternion.AngleAxis(rampAngle, Vector3.right);
				}
			}
		}
	}

	/// <summary>
	/// Links this segment to its BridgeFeedback siblings in child order. For example, with siblings
	/// A, B, C and this as B, previous is A and next is C. A segment with no parent or marked
	/// nonChained keeps both links null.
	/// </summary>
	internal void CollectBridgeChainInfo()
	{
		Transform f = transform.parent;

		chainInfo.previousSegment = null;
		chainInfo.nextSegment = null;

		if (nonChained)
		{
			return;
		}

		if (f)
		{
			BridgeFeedback item = null;
			for (int i = 0, j = f.childCount; i < j; ++i)
			{
				Transform nextTransform = f.GetChild(i);
				GameObject g = nextTransform.gameObject;
				BridgeFeedback b = !g ? null : g.GetComponent<BridgeFeedback>();

				if (b == null)
				{
					continue;
				}

				if (item != null)
				{
					chainInfo.nextSegment = b;
					break;
				}

				if (g == gameObject)
				{
					item = b;
				}
				else
				{
					// Overwritten on each earlier sibling, so the nearest one before this segment
					// wins.
					chainInfo.previousSegment = b;
				}
			}
		}
	}

	/// <summary>
	/// Rewinds to the head of the chain, then walks forward looking for any undeployed pontoon. It
	/// relies on CollectBridgeChainInfo having set the links.
	/// </summary>
	internal bool HasDeployableSegment()
	{
		BridgeFeedback m = this;
		while (m.chainInfo.previousSegment != null)
		{
			m = m.chainInfo.previousSegment;
		}
		while (m != null)
		{
			if (m.IsDeployablePontoon())
			{
				return true;
			}
			m = m.chainInfo.nextSegment;
		}
		return false;
	}

	internal void SetDemolishSource(Kite.Vec2 demolishSource)
	{
		this.demolishSource = demolishSource;
	}

	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);
		if (unit.GetUnitType() == UnitType.Obstacle)
		{
			// Only obstacle units trample terrain, within the prototype's radius around the server
			// position.
			TerrainManager.Instance.Trample(unit.ServerPosition, unit.prototype.trampleRadius, true);
		}
	}

	public enum EffectSpeed
	{
		Slow,
		Normal
	}

	internal class BridgeChainInfo
	{
		internal BridgeFeedback previousSegment;
		internal BridgeFeedback nextSegment;
		/// <summary>
		/// Kept in sync with the server model by ConnectDynamics.
		/// </summary>
		internal ServerPortal portal;
	}
}
