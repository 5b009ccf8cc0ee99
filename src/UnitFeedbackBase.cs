/*
 * Drives a unit's client-side visuals each frame. It instantiates the model and decides visibility
 * from both the visibility system and the camera. It fades renderers in and out, colours outlines
 * and silhouettes, and runs the water foam, snow, track and command-queue line effects.
 * ClientUpdate calls BaseClientUpdate, which resets the material-dirty flag, refreshes visibility
 * and throttles skeleton and track updates by frame count; UI steps may then mark the shared
 * MaterialPropertyBlock dirty, and it is pushed to every renderer at most once per call. InitModel
 * must run before ClientStart, because properties stays null until then and UpdateUI returns early
 * on null. A static flag forces every instance to recompute outline colours, and LateUpdate clears
 * it after one extra frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnitSurfaceEffectSize = UnitEffectSize;
using UnitTrackType = TrackMark.TrackMarkType;

/**
* Contains all unit pieces that provide Unit with feedback (client-side only, unsynchronized)
**/
public abstract class UnitFeedbackBase : MonoBehaviour {
	/// <summary>
	/// Profiler sections wrap the timed sub-steps of BaseClientUpdate; they are static, so every
	/// unit's feedback reports into the same four counters.
	/// </summary>
	protected static Profiler.Section profileBaseClientUpdate					= new Profiler.Section("UnitFeedbackBase.BaseClientUpdate", Profiler.Frame.Client);
	private static Profiler.Section profileServerTransformClientUpdate		= new Profiler.Section("ServerTransform.ClientUpdate", Profiler.Frame.Client);
	private static Profiler.Section profileUpdateVisibleByCamera			= new Profiler.Section("UnitFeedbackBase.UpdateVisibleByCamera", Profiler.Frame.Client);
	private static Profiler.Section profileUpdateVisibleByVisibilitySystem	= new Profiler.Section("UnitFeedbackBase.UpdateVisibleByVisibilitySystem", Profiler.Frame.Client);

	/// <summary>
	/// Owning unit; most methods read its state, prototype and server model, so it must be assigned
	/// before InitModel or any update runs.
	/// </summary>
	internal Unit unit;
	/// <summary>
	/// Instance of the prototype's model, parented under this transform; it stays null when the
	/// prototype has no model, and HideUnit and ShowUnit then do nothing.
	/// </summary>
	internal GameObject modelInstance;
	/// <summary>
	/// The eight water prefabs are picked by GetWaterFoamEffectPrefab from three inputs: ocean or
	/// inland water, moving or idle, and large or small effect size.
	/// </summary>
	public GameObject idleInWaterEffectPrefab;
	public GameObject idleInWaterSmallEffectPrefab;
	public GameObject moveInWaterEffectPrefab;
	public GameObject moveInWaterSmallEffectPrefab;
	public GameObject idleInOceanEffectPrefab;
	public GameObject idleInOceanSmallEffectPrefab;
	public GameObject moveInOceanEffectPrefab;
	public GameObject moveInOceanSmallEffectPrefab;
	/// <summary>
	/// At most one of idleInWaterEffect and moveInWaterEffect is alive at a time;
	/// UpdateWaterFoamEffects stops one before creating the other.
	/// </summary>
	protected Effect idleInWaterEffect;
	protected Effect moveInWaterEffect;
	protected Effect snowfallEffect;

	// Visibility
	internal bool isVisibleByCamera;
	/// <summary>
	/// Result of UpdateVisibleByVisibilitySystem; stored units read this field from their owner's
	/// feedback.
	/// </summary>
	internal bool isVisibleByVisibilitySystem;
	/// <summary>
	/// False until the first visibility pass, so that pass forces an immediate show or hide instead
	/// of a fade.
	/// </summary>
	private bool isVisibleByVisibilitySystemEverUpdated;
	private bool _renderersEnabled; // don't use this, better property renderersEnabled exist

	/// <summary>
	/// Virtual so subclasses can react when renderers are switched; HideUnit and ShowUnit set it,
	/// and UpdateVisibleByCamera treats false as not visible.
	/// </summary>
	protected virtual bool renderersEnabled {
		get {
			return _renderersEnabled;
		}
		set {
			_renderersEnabled = value;
		}
	}

	/// <summary>
	/// When set, the next visibility pass is forced like the first one and then cleared.
	/// </summary>
	protected bool isJustUnboarded;

	// Visuals
	internal List<Renderer> renderers = new List<Renderer>();
	/// <summary>
	/// Starts as a copy of renderers in InitRenderers.
	/// </summary>
	internal List<Renderer> outlineRenderers = new List<Renderer>();
	/// <summary>
	/// Fade amount written to the _Fade and _ShadowFade shader floats: 0 is fully shown, 1 is fully
	/// faded out.
	/// </summary>
	private float fade;
	private float pulseStrength;
	/// <summary>
	/// Single property block shared by all of this unit's renderers; UI steps write into it and
	/// UpdateMaterialPropertyBlock pushes it out.
	/// </summary>
	protected MaterialPropertyBlock properties;
	/// <summary>
	/// Dirty flag, reset at the start of BaseClientUpdate and set by UpdateFade or
	/// UpdateOutlineAndSilhouetteColor.
	/// </summary>
	protected bool needsToUpdateMaterialProperties;
	/// <summary>
	/// Makes the next BaseClientUpdate run UpdateTransforms even when the unit is off screen; set
	/// by ShowUnit and OnWeaponShoot.
	/// </summary>
	protected bool needsToUpdateTransforms;
	internal Mesh commandQueueMesh;
	private Decal2 firstCommandQueueDecal;
	/// <summary>
	/// One queued waypoint, plus the decal that marks it once DrawCommandQueueLines has created
	/// that decal.
	/// </summary>
	private class CommandQueueRecord {
		internal Vector3 targetPosition;
		internal Decal2 positionDecal;
		internal CommandQueueRecord(Vector3 targetPosition) {
			this.targetPosition = targetPosition;
		}
	}
	/// <summary>
	/// Waypoints queued after the current command, in order; the current target itself comes from
	/// unit.state and uses firstCommandQueueDecal.
	/// </summary>
	private Queue<CommandQueueRecord> positionalCommandQueue = new Queue<CommandQueueRecord>();
	protected List<TrackMark> tracks = new List<TrackMark>();

	/// <summary>
	/// Off-screen units refresh their skeleton only when (frameCount + unitIdx) is divisible by
	/// this value. The unit index staggers units across frames; for example, unitIdx 3 updates on
	/// frames 7, 17, 27 and so on.
	/// </summary>
	private const int offScreenTransformUprateRate = 10;
	// number of frames after which the tracks are updated
	private const int tracksUpdateRate = 5;

	/// <summary>
	/// Hit shape used by the IntersectLine overloads that take no proxy; it is read from the server
	/// model each time.
	/// </summary>
	internal virtual Kite.HitProxy hitProxy {
		get { return unit.serverUnit.serverModel.hitProxy; }
	}

	/// <summary>
	/// Returns without creating anything when the prototype or its model is missing.
	/// </summary>
	private void InstantiateModelPrefab() {
		if (!unit.prototype || !unit.prototype.feedback.model) return;
		modelInstance = Instantiate(unit.prototype.feedback.model);
		// Copies this object's layer to every child of the instance, including inactive ones, so
		// the model renders and culls like the unit.
		foreach (var transform in modelInstance.GetComponentsInChildren<Transform>(true)) {
			transform.gameObject.layer = gameObject.layer;
		}
		// Local position and rotation are read before reparenting so that, unless resetTransforms
		// is set, the prefab's own local offset is kept under the unit; scale is forced to one in
		// both cases.
		var localPosition = modelInstance.transform.localPosition;
		var localRotation = modelInstance.transform.localRotation;
		modelInstance.transform.parent = transform;
		if (unit.prototype.feedback.resetTransforms) {
			modelInstance.transform.localRotation = Quaternion.identity;
			modelInstance.transform.localPosition = Vector3.zero;
			modelInstance.transform.localScale = Vector3.one;
		} else {
			modelInstance.transform.localRotation = localRotation;
			modelInstance.transform.localPosition = localPosition;
			modelInstance.transform.localScale = Vector3.one;
		}
		// Hides the spawned hierarchy and keeps it out of saved data.
		HierarchyHider.SetupHideFlags(modelInstance, HideFlags.DontSave | HideFlags.HideInHierarchy);
	}

	/// <summary>
	/// Reuses an existing modelInstance if one was set before this call. properties is created
	/// here, so every method that touches the property block depends on this having run.
	/// </summary>
	internal virtual void InitModel() {
		if (!modelInstance) InstantiateModelPrefab();
		InitRenderers();
		properties = new MaterialPropertyBlock();
	}

	private void InitRenderers() {
		// Takes renderers from the spawned model when there is one, otherwise from this object's
		// own children, inactive ones included; renderers is appended to, not replaced.
		renderers.AddRange(!modelInstance ? GetComponentsInChildren<Renderer>(true) : modelInstance.GetComponentsInChildren<Renderer>(true));
		outlineRenderers.AddRange(renderers);
	}

	internal virtual void ClientStart() {
		// Binds the server skeleton to the unit and model transforms; the model is activated only
		// after that binding, and then the initial property block is applied.
		var serverTransform = unit.serverUnit.serverModel.serverSkeleton;
		if (modelInstance) {
			serverTransform.ClientStart(unit.transform, modelInstance.transform);
			modelInstance.SetActive(true);
		}
		UpdateMaterialPropertyBlock();
	}

	internal virtual void ClientUpdate() {
		profileBaseClientUpdate.Begin();
		BaseClientUpdate();
		profileBaseClientUpdate.End();
	}

	internal void BaseClientUpdate() {
		// Cleared first, so that only changes made during this call trigger the flush at the end.
		needsToUpdateMaterialProperties = false;

		profileUpdateVisibleByVisibilitySystem.Begin();
		// Visibility-system state is updated before camera visibility because it can call HideUnit
		// or ShowUnit, which change renderersEnabled, and UpdateVisibleByCamera reads that.
		UpdateVisibleByVisibilitySystem();
		profileUpdateVisibleByVisibilitySystem.End();

		profileUpdateVisibleByCamera.Begin();
		UpdateVisibleByCamera();
		profileUpdateVisibleByCamera.End();

		// FEEDBACK_OPTIMIZATION
		bool upldateThisFrame = isVisibleByCamera || needsToUpdateTransforms || ((Time.frameCount + unit.serverUnit.unitIdx) % offScreenTransformUprateRate == 0) || unit.IsWarship();
		if (upldateThisFrame) {
			// Structures, static explosives, zeppelins, destructibles, and dead units other than
			// infinite wrecks never get skeleton updates here.
			if ((!unit.IsStructure() && !unit.IsStaticExplosive() && !unit.IsZeppelin() && unit.prototype.type != UnitType.Destructible) && (!unit.IsFunctionallyDead() || unit.IsInfiniteWreck())) {
				// A hidden unit still updates while it is fading, so the fade-out animates on a
				// current pose.
				if (isVisibleByVisibilitySystem || fadingMode != FadingMode.None || needsToUpdateTransforms) {
					if (unit.HasOwnTransforms()) {
						UpdateTransforms();
						needsToUpdateTransforms = false;
					}
				}
			}
		}
		// Tracks are refreshed on one frame in five, staggered by unit index in the same way as
		// transforms.
		bool upldateTracksThisFrame = ((Time.frameCount + unit.serverUnit.unitIdx) % tracksUpdateRate == 0);
		if (upldateTracksThisFrame) {
			UpdateTracks();
		}
		// The order here matters: UpdateUI may set needsToUpdateMaterialProperties, so the flush
		// must come after it.
		CleanupCommandQueueMesh();
		UpdateUI();
		if (needsToUpdateMaterialProperties) {
			UpdateMaterialPropertyBlock();
		}
	}

	/// <summary>
	/// This function is called when Time.timeScale is equal to 0 where the normal ClientUpdate function is skipped.
	/// All visual work that are not dependent on the frame update have to be preformed here.
	/// </summary>
	internal virtual void ClientUpdateWhenPaused() {
		// Does no transform, track or command-queue work while paused; only camera visibility, UI
		// and the material flush run.
		UpdateVisibleByCamera();
		UpdateUI();
		if (needsToUpdateMaterialProperties) {
			UpdateMaterialPropertyBlockPaused();
		}
	}

	protected virtual void UpdateUI() {
		// Guards against calls before InitModel has created the property block.
		if (properties == null) return;
		// Structures do not fade through this path; their visibility changes skip ShowUnit and
		// HideUnit as well.
		if (!unit.IsStructure()) UpdateFade();
		// Outline colours are recomputed for on-screen units, or for all units while the static
		// flag is raised.
		if (isVisibleByCamera || needOutlineAndSilhouetteColorUpdate) UpdateOutlineAndSilhouetteColor();
		if (UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate) {
			UpdateOutlineAndSilhouetteColor();
		}
	}

	/// <summary>
	/// Paused-mode hook, so subclasses can override how the block is applied while time is stopped.
	/// </summary>
	protected virtual void UpdateMaterialPropertyBlockPaused() {
		UpdateMaterialPropertyBlock();
	}

	private void UpdateVisibleByCamera() {
		// Hidden renderers mean not visible, whatever the frustum says.
		if (!renderersEnabled) {
			isVisibleByCamera = false;
			return;
		}
		if (unit.IsStructure()) {
			var bf = (BuildingFeedback)unit.feedback;
			// Structures test their bounding box against the main camera frustum; a result of 0 or
			// below counts as visible.
			isVisibleByCamera = MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bf.aabb) <= 0;
			return;
		}
		var owner = unit.ownerUnit;
		// A unit stored inside another takes its owner's camera visibility instead of testing its
		// own renderers.
		if (owner) {
			isVisibleByCamera = owner.feedback.isVisibleByCamera;
		} else { // unit is not stored, let's use renderers to determine visibility
			isVisibleByCamera = false;
			// Visible if any live renderer was rendered by some camera; an empty renderer list
			// gives false.
			foreach (var r in renderers) {
				if (r && r.isVisible) {
					isVisibleByCamera = true;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Moves this feedback object to the given pose.
	/// </summary>
	internal void OnPositionChanged(Vector3 position, Quaternion orientation) {
		transform.position = position;
		transform.rotation = orientation;
	}

	/// <summary>
	/// Advances the server skeleton on the client and records the time under the ServerTransform
	/// profiler section.
	/// </summary>
	private void UpdateTransforms() {
		profileServerTransformClientUpdate.Begin();
		unit.serverUnit.serverModel.serverSkeleton.ClientUpdate();
		profileServerTransformClientUpdate.End();
	}

	private void UpdateVisibleByVisibilitySystem() {
		// Previous value kept so that changes can be detected after the new value is computed.
		var wasVisibleByVisibilitySystem = isVisibleByVisibilitySystem;

		// Checked in priority order: permanently faded out, then following the owner, then
		// structures, then ground-level dead units by model position, then the unit's own query.
		if (isPermanentlyFadedOut) {
			isVisibleByVisibilitySystem = false;
		} else if (!unit.HasOwnVisibility()) {
			isVisibleByVisibilitySystem = unit.ownerUnit.feedback.isVisibleByVisibilitySystem;
		} else if (unit.IsStructure()) {
			isVisibleByVisibilitySystem = unit.serverUnit.serverModel.isVisibleByVisibilitySystem;
		} else if (unit.IsFunctionallyDead() && !unit.IsAirborneAircraft() && !unit.IsHugeUnit()) {
			isVisibleByVisibilitySystem = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(modelInstance.transform.position);
		} else {
			isVisibleByVisibilitySystem = unit.IsVisibleByLocalPlayer();
		}

		// A forced pass shows or hides even when visibility is unchanged. A forced hide is
		// instant, while an unforced one starts a fade-out that calls HideUnit when it completes.
		bool forced = (!isVisibleByVisibilitySystemEverUpdated || isJustUnboarded);
		if (isVisibleByVisibilitySystem != wasVisibleByVisibilitySystem || forced) {
			if (!unit.IsStructure()) {
				if (isVisibleByVisibilitySystem) ShowUnit(forced);
				else {
					if (forced) HideUnit();
					else FadeOut();
				}
			}
			// Both flags are cleared only inside this branch, so they are consumed by the first
			// pass that acts on them.
			isVisibleByVisibilitySystemEverUpdated = true;
			isJustUnboarded = false;
		}
	}

	/// <summary>
	/// Sticky: the next visibility pass sees false from then on, which starts a fade-out.
	/// </summary>
	internal void FadeOutPermanently() {
		isPermanentlyFadedOut = true;
	}

	protected void FadeOut() {
		// Ignored when already fading out or when idle and already fully faded (fade 1).
		if (fadingMode == FadingMode.FadeOut || (fadingMode == FadingMode.None && Mathf.Approximately(fade, 1f))) return;
		fadingMode = FadingMode.FadeOut;
		fadeStart = Time.unscaledTime;
	}

	/// <summary>
	/// forced restarts the fade-in clock even when one is running or the unit is already fully
	/// shown.
	/// </summary>
	internal void FadeIn(bool forced = false) {
		if (!forced && (fadingMode == FadingMode.FadeIn || (fadingMode == FadingMode.None && Mathf.Approximately(fade, 0f)))) return;
		fadingMode = FadingMode.FadeIn;
		fadeStart = Time.unscaledTime;
	}

	private enum FadingMode {
		None, FadeIn, FadeOut
	}

	private FadingMode fadingMode;
	/// <summary>
	/// MaxValue means no fade has started yet.
	/// </summary>
	private float fadeStart = float.MaxValue;
	private bool isPermanentlyFadedOut;

	/// <summary>
	/// Fades last 0.5 s in unscaled time, so they still run while the game is paused. For example,
	/// 0.1 s into a fade-in the ratio is 0.2, so fade is 1 - 0.2 = 0.8; at 0.25 s into a fade-out,
	/// fade is 0.5.
	/// </summary>
	private void UpdateFade() {
		if (fadingMode == FadingMode.None) return;

		var time = Time.unscaledTime;
		var duration = 0.5f;
		if (time >= fadeStart && time < fadeStart + duration) {
			fade = Mathf.Clamp01((time - fadeStart) / duration);
			if (fadingMode == FadingMode.FadeIn) fade = 1f - fade;
		} else {
			// When the window has passed, fade snaps to its end value; a finished fade-out then
			// hides the renderers, and the mode returns to None.
			fade = fadingMode == FadingMode.FadeIn ? 0f : 1f;
			if (fadingMode == FadingMode.FadeOut) HideUnit();
			fadingMode = FadingMode.None;
		}
		// Writes the same value to the body fade and the shadow fade, so both disappear together.
		properties.SetFloat("_Fade", fade);
		properties.SetFloat("_ShadowFade", fade);
		needsToUpdateMaterialProperties = true;
	}

	private float currentTime;
	private float pulseStart = float.MaxValue;
	private float pulseDuration = 0.4f;
	/// <summary>
	/// True for pulseDuration seconds after PulseOutline; currentTime is refreshed only in
	/// UpdateOutlineAndSilhouetteColor.
	/// </summary>
	internal bool isOutlinePulsing {
		get {
			return currentTime >= pulseStart && currentTime <= pulseStart + pulseDuration;
		}
	}

	internal void PulseOutline() {
		pulseStart = Time.unscaledTime;
	}

	private float outlineStrength = 1.0f;
	private float fadeOutStart = float.MaxValue;
	private float fadeOutDuration = 0.4f;

	/// <summary>
	/// The outline fade-out window does not apply while the unit is highlighted.
	/// </summary>
	internal bool isOutlineFading {
		get {
			return currentTime >= fadeOutStart && currentTime <= fadeOutStart + fadeOutDuration && !unit.isHighlighted;
		}
	}

	internal void FadeOutlineOut() {
		fadeOutStart = Time.unscaledTime;
	}

	/// <summary>
	/// Static, shared by every feedback instance: raising it makes all units recompute outline
	/// colours until LateUpdate clears it.
	/// </summary>
	internal static bool needOutlineAndSilhouetteColorUpdate = false;
	/// <summary>
	/// The last* fields cache the inputs from the previous colour computation, so material writes
	/// happen only when one of them changes.
	/// </summary>
	internal bool lastIsHighlighted;
	private float lastOutlineStrength = 1.0f;
	private float lastPulseStrength;
	private bool lastHasOwner;
	private bool lastIsDead;
	private Unit.UnitAlignment lastUnitAlignment;
	private bool lastIsNeutral;
	private bool lastWasHighlighted;
	private bool wasOutlineAndSilhouetteEverUpdated;

	protected void UpdateOutlineAndSilhouetteColor() {
		// reset fading out effect on deselect or invalidation of highlight
		if (unit.isHighlighted != lastIsHighlighted) {
			lastIsHighlighted = unit.isHighlighted;

			// Losing the highlight starts an outline fade-out unless the Alt key is held.
			if (!unit.isHighlighted && !MonoBehaviourSingleton<GameInput>.instance.altKeyPressed) {
				FadeOutlineOut();
			}
		}

		// update fading in/out effect for outlines
		currentTime = Time.unscaledTime;
		if (isOutlinePulsing && !isOutlineFading) {
			var t = currentTime - pulseStart;
			var d = pulseDuration;
			// Quadratic decay from 1 to 0 over the pulse. With d = 0.4: at t = 0 the strength is
			// 1, at t = 0.2 it is 0.04 / 0.16 = 0.25, and at t = 0.4 it is 0.
			pulseStrength = (t - d) * (t - d) / (d * d);
		} else if (!isOutlineFading) {
			// Reset the pulse strength after it is done to zero.
			pulseStrength = 0;
		}

		if (isOutlineFading) {
			var t = currentTime - fadeOutStart;
			var d = fadeOutDuration;
			// Same curve as the pulse, dimming the outline RGB from full to zero over
			// fadeOutDuration.
			outlineStrength = (t - d) * (t - d) / (d * d);
		} else {
			outlineStrength = 1.0f;
		}

		// now if something changed since last update, modify/recalculate expensive material values
		var ualliance = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		var isNeutral = unit.IsNeutral();

		// Any change in alignment, strength, ownership, death or highlight, a first run, or the
		// static flag triggers a recompute.
		if (isNeutral != lastIsNeutral ||
		    ualliance != lastUnitAlignment ||
		    outlineStrength != lastOutlineStrength ||
		    pulseStrength != lastPulseStrength ||
		    unit.HasOwner() != lastHasOwner ||
		    unit.isDead != lastIsDead ||
			!wasOutlineAndSilhouetteEverUpdated ||
		    needOutlineAndSilhouetteColorUpdate ||
		    unit.IsOutlineHighlighted != lastWasHighlighted) {
			// No silhouette for units inside buildings, dead units, detailed proxies, or
			// coop-highlighted units.
			var showSilhouette = !unit.IsInBuilding()
					&& !unit.isDead
					&& !Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.DetailedProxy)
					&& unit.state.outlineHighlightState != UnitState.OutlineHighlightState.Coop;
			// In every branch the outline alpha carries the pulse strength, while the RGB is
			// scaled by outlineStrength, except for highlighted units, whose highlight colour is
			// not scaled.
			if (unit.IsOutlineHighlighted) {
				var c = unit.OutlineHighlightColor;
				c.a = pulseStrength;
				properties.SetColor("_OutlineColor", c);
				// A coop highlight uses the highlight colour for the silhouette as well; otherwise
				// the silhouette uses the ally colour.
				var silhouetteColor = Utils.HasFlag(unit.state.outlineHighlightState, UnitState.OutlineHighlightState.Coop) ? unit.OutlineHighlightColor : GetAllyColor();
				properties.SetColor("_SilhouetteColor", silhouetteColor);
			} else if (ualliance == Unit.UnitAlignment.Own) {
				Color ulc;
				// Four-colour mode uses fixed palette colours per alignment; otherwise the colour
				// comes from the owning player in the nine-colour palette.
				if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.FourColor) {
					ulc = UIColorPalettes.OwnUnitColorFourCMP;
				} else {
					ulc = UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
				}
				var c = ulc * outlineStrength;
				c.a = pulseStrength;
				properties.SetColor("_OutlineColor", c);
				properties.SetColor("_SilhouetteColor", showSilhouette ? ulc : Color.clear);
			} else if (isNeutral || ualliance == Unit.UnitAlignment.Neutral) {
				Color ulc;
				if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.FourColor) {
					ulc = UIColorPalettes.NeutralUnitColorFourCMP;
				} else {
					ulc = UIColorPalettes.GetNeutralColorNineCMP();
				}
				var c = ulc * outlineStrength;
				c.a = pulseStrength;
				properties.SetColor("_OutlineColor", c);
				properties.SetColor("_SilhouetteColor", showSilhouette ? ulc : Color.clear);
			} else if (ualliance == Unit.UnitAlignment.Allied) {
				var sulc = GetAllyColor();
				var c = sulc * outlineStrength;
				c.a = pulseStrength;
				properties.SetColor("_OutlineColor", c);
				properties.SetColor("_SilhouetteColor", showSilhouette ? sulc : Color.clear);
			} else if (ualliance == Unit.UnitAlignment.Enemy) {
				Color eulc;
				if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.FourColor) {
					eulc = UIColorPalettes.EnemyUnitColorFourCMP;
				} else {
					eulc = UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
				}
				var c = eulc * outlineStrength;
				c.a = pulseStrength;
				properties.SetColor("_OutlineColor", c);
				properties.SetColor("_SilhouetteColor", showSilhouette ? eulc : Color.clear);
			}

			lastIsNeutral = isNeutral;
			lastUnitAlignment = ualliance;
			lastWasHighlighted = unit.IsOutlineHighlighted;
			lastOutlineStrength = outlineStrength;
			lastPulseStrength = pulseStrength;
			lastHasOwner = unit.HasOwner();
			lastIsDead = unit.isDead;
			// Marks the block dirty so the caller's update flushes it to the renderers.
			needsToUpdateMaterialProperties = true;
			wasOutlineAndSilhouetteEverUpdated = true;
		}
	}

	/// <summary>
	/// Ally colour, chosen by the same four-colour or nine-colour rule as the other alignments.
	/// </summary>
	private Color GetAllyColor() {
		Color ulc;
		if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.FourColor) {
			ulc = UIColorPalettes.AllyUnitColorFourCMP;
		} else {
			ulc = UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
		}
		return ulc;
	}

	protected virtual void UpdateMaterialPropertyBlock() {
		// Destroyed renderers are skipped; every remaining one receives the same shared block.
		foreach (var renderer in renderers) if (renderer) renderer.SetPropertyBlock(properties);
		needsToUpdateMaterialProperties = false;
	}

	protected virtual void HideUnit() {
		// Units without a model are left as they are.
		if (!modelInstance) return;
		foreach (var renderer in renderers) {
			if (renderer != null) {
				renderer.enabled = false;
			}
		}
		renderersEnabled = false;
		var cs = unit.state.crewState;
		// Crew slots holding -1 are empty; each listed crew member is hidden recursively, and a
		// missing index is only logged.
		for (int i = 0, n = cs.Length; i < n; i++) {
			var crewState = cs[i];
			var crewMemberIndex = crewState.unit;
			if (crewMemberIndex == -1) continue;
			Unit crewMember;
			if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(crewMemberIndex, out crewMember)) {
				crewMember.feedback.HideUnit();
			} else {
				Debug.LogWarning("Unit index " + crewMemberIndex + ", which is a crew of unit" + unit.name + "is not in the clientUnitByIndex dictionary.");
			}
		}
		// Water foam stops with the hide; UpdateWaterFoamEffects recreates it later if the unit is
		// still in water.
		Effect.DetachAndStop(moveInWaterEffect);
		Effect.DetachAndStop(idleInWaterEffect);
		moveInWaterEffect = null;
		idleInWaterEffect = null;
		// Snaps to fully faded, so a later FadeIn starts from invisible.
		fade = 1f;
	}

	protected virtual void ShowUnit(bool forceFade = false) {
		if (!modelInstance) return;
		foreach (var renderer in renderers) {
			if (renderer != null) {
				renderer.enabled = true;
			}
		}
		renderersEnabled = true;
		var cs = unit.state.crewState;
		// Crew members are shown without forcing their fade; a missing crew index is silently
		// skipped here.
		for (int i = 0, n = cs.Length; i < n; i++) {
			var crewState = cs[i];
			var crewMemberIndex = crewState.unit;
			if (crewMemberIndex == -1) continue;
			Unit crewMember;
			if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(crewMemberIndex, out crewMember)) {
				crewMember.feedback.ShowUnit();
			}
		}
		// Starts the fade-in and requests a transform refresh, so the pose is current on the first
		// visible frame.
		FadeIn(forceFade);
		needsToUpdateTransforms = true;
	}

	/// <summary>
	/// Moves each renderer's own GameObject to the layer; destroyed renderers are skipped.
	/// </summary>
	internal virtual void SetLayerOnRenderers(int layer) {
		if (renderers != null) {
			for (int j = 0; j < renderers.Count; j++) {
				if (renderers[j]) {
					renderers[j].gameObject.layer = layer;
				}
			}
		}
	}

	/// <summary>
	/// Base units report not moving, so foam stays idle and snowfall stays off unless a subclass
	/// overrides this.
	/// </summary>
	protected virtual bool IsMoving() {
		return false;
	}

	/// <summary>
	/// Ocean is tested before inland water. A Large effect size picks the large prefab and any
	/// other size picks the small one; non-water terrain returns null.
	/// </summary>
	private GameObject GetWaterFoamEffectPrefab(SurfaceTypes.TerrainType tt, bool moving) {
		if (moving) {
			if (TerrainTypeHelper.IsOcean(tt)) {
				return unit.prototype.feedback.effectSize == UnitSurfaceEffectSize.Large ? moveInOceanEffectPrefab : moveInOceanSmallEffectPrefab;
			} else if (TerrainTypeHelper.IsWater(tt)) {
				return unit.prototype.feedback.effectSize == UnitSurfaceEffectSize.Large ? moveInWaterEffectPrefab : moveInWaterSmallEffectPrefab;
			}
		} else {
			if (TerrainTypeHelper.IsOcean(tt)) {
				return unit.prototype.feedback.effectSize == UnitSurfaceEffectSize.Large ? idleInOceanEffectPrefab : idleInOceanSmallEffectPrefab;
			} else if (TerrainTypeHelper.IsWater(tt)) {
				return unit.prototype.feedback.effectSize == UnitSurfaceEffectSize.Large ? idleInWaterEffectPrefab : idleInWaterSmallEffectPrefab;
			}
		}
		return null;
	}

	protected virtual void UpdateWaterFoamEffects() {
		// Terrain is sampled at the unit's own position each call.
		var tt = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(transform.position).terrain;
		// Foam shows only for a free, living unit on water; otherwise both effects are stopped.
		if (TerrainTypeHelper.IsWater(tt) && !unit.HasOwner() && !unit.isDead) {
			if (IsMoving()) {
				if (!moveInWaterEffect) {
					Effect.DetachAndStop(idleInWaterEffect);
					idleInWaterEffect = null;
					// The moving effect is created once when the state switches, after stopping
					// the idle one; later calls only reposition it.
					moveInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(GetWaterFoamEffectPrefab(tt, true), transform, true, false, false, true);
				}
				// Ocean effects follow the waves, while inland water uses the flat water level.
				if (moveInWaterEffect) moveInWaterEffect.transform.position = !TerrainTypeHelper.IsOcean(tt) ? TerrainManager.AlignToWater(transform.position, 0) : TerrainManager.AlignToWaterWithWaves(transform.position);
			} else {
				if (!idleInWaterEffect) {
					Effect.DetachAndStop(moveInWaterEffect);
					moveInWaterEffect = null;
					idleInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(GetWaterFoamEffectPrefab(tt, false), transform, true, false, false, true);
				}
				if (idleInWaterEffect) idleInWaterEffect.transform.position = !TerrainTypeHelper.IsOcean(tt) ? TerrainManager.AlignToWater(transform.position, 0) : TerrainManager.AlignToWaterWithWaves(transform.position);
			}
		} else {
			Effect.DetachAndStop(idleInWaterEffect);
			Effect.DetachAndStop(moveInWaterEffect);
			idleInWaterEffect = null;
			moveInWaterEffect = null;
		}
	}

	protected virtual void UpdateSnowfallEffect(GameObject prefab, Transform attach, Vector3 offset) {
		if (IsMoving()) {
			var weatherController = MonoBehaviourSingletonEditMode<WeatherControl>.Instance;
			// Snowfall starts only while moving, with snow enabled, a snow layer strength above
			// 0.3, a prefab given, and no effect already running; the offset is applied in the
			// attach transform's local space.
			if (weatherController.enableSnow && unit.state.snowLayerStrength > 0.3f && prefab && !snowfallEffect) {
				snowfallEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(prefab, attach, true, false, false, true);
				if (snowfallEffect) snowfallEffect.transform.localPosition += offset;
			}

			if (snowfallEffect && (!weatherController.enabled || unit.state.snowLayerStrength <= 0.3)) {
				Effect.DetachAndStop(snowfallEffect);
				snowfallEffect = null;
			}
		} else {
			// Stopping clears the reference, so the next move can create a fresh effect.
			Effect.DetachAndStop(snowfallEffect);
			snowfallEffect = null;
		}
	}

	/// <summary>
	/// Stops every track mark and empties the list; called on death and before destroy.
	/// </summary>
	private void DetachTracks() {
		for (int i = 0, n = tracks.Count; i < n; i++) {
			tracks[i].DetachAndStop();
		}
		tracks.Clear();
	}

	internal virtual void EditorUpdate() {
	}

	protected virtual void LateUpdate() {
		// The static flag survives one LateUpdate pass per instance before being lowered, so each
		// unit gets a chance to see it.
		if (needOutlineAndSilhouetteColorUpdate && !waitedOneFrame) { // FEEDBACK_OPTIMIZATION: this way we avoid situation were we keep need of material update frame after frame - capping it to two updates per selection/deselection
			waitedOneFrame = true;
		} else {
			waitedOneFrame = false;
			needOutlineAndSilhouetteColorUpdate = false;
		}
	}

	bool waitedOneFrame = false;

	internal virtual void BeforeDestroy() {
		DetachTracks();
	}

	internal virtual void OnActivated() {
	}

	internal virtual void OnDeactivated() {
	}

	internal virtual void OnDie(OnDieEvent ev) {
		DetachTracks();
	}

	internal virtual void OnWalkingDie() {
	}

	internal virtual void OnWeaponPrepareShoot() {
	}

	/// <summary>
	/// A shot makes the next update refresh transforms even if the unit is off screen.
	/// </summary>
	internal virtual void OnWeaponShoot(int weaponIdx, int barrelIdx) {
		needsToUpdateTransforms = true;
	}

	internal virtual void OnPrimaryGunnerReset() {
	}

	internal virtual void OnWeaponChangeStarted() {
	}

	internal virtual void OnImpact(Vector3 impactDir, float damage) {
	}

	internal virtual void UpdateOfficer(Unit crewMember, OnUpdateOfficer.Option updateOption) {
	}

	internal virtual void UpdateStoredUnits() {
	}

	internal virtual void OnUnboard(bool allowFadeIn) {
	}

	internal virtual void OnBeforeLoad() {
	}

	internal virtual void CloseHatch() {
	}

	/// <summary>
	/// Teleporting restarts every track so no mark is drawn across the jump.
	/// </summary>
	internal virtual void OnUnitTeleportEvent() {
		foreach (var track in tracks) {
			track.RequestRestart();
		}
	}

	/// <summary>
	/// Loading parents the crew member under this unit at a scale of 0.78, passes on the unit's
	/// crew animator, and moves selection from the crew member to the carrier.
	/// </summary>
	internal virtual void OnLoadUnit(Unit crewMember) {
		crewMember.feedback.OnBeforeLoad();
		crewMember.transform.parent = transform;
		var newScale = 0.78f;
		crewMember.transform.localScale = new Vector3(newScale, newScale, newScale);
		crewMember.feedback.SetCrewMemberAnimatorController(unit.crewAnimatorController);
		if (crewMember.isSelected) {
			unit.isSelected = true;
			crewMember.isSelected = false;
		}
	}

	/// <summary>
	/// Stored cargo is reparented here, and its selection moves to the carrier.
	/// </summary>
	internal virtual void OnStoreUnit(Unit cargo) {
		cargo.transform.parent = transform;
		if (cargo.isSelected) {
			unit.isSelected = true;
			cargo.isSelected = false;
		}
	}

	/// <summary>
	/// The crew member is returned to its unit group, or to the unit store when it has none, then
	/// placed at pos and told it was unboarded.
	/// </summary>
	internal void OnUnLoadUnit(Unit crewMember, Vector3 pos, bool selectCrew, bool allowFadeIn) {
		if (crewMember.unitGroup) crewMember.transform.parent = crewMember.unitGroup.transform;
		else crewMember.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
		var newScale = 0.78f;
		crewMember.transform.localScale = new Vector3(newScale, newScale, newScale);
		crewMember.transform.position = pos;
		crewMember.crewState = UnitState.CrewState.None;
		crewMember.feedback.OnUnboard(allowFadeIn);
		// The crew member ends up selected only if this was requested, the carrier was selected,
		// and the local player owns the carrier.
		crewMember.isSelected = selectCrew && unit.isSelected && MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player;
	}

	internal virtual void OnUnStoreUnit(Unit cargo, bool selectCargo) {
		if (cargo.unitGroup) cargo.transform.parent = cargo.unitGroup.transform;
		else cargo.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
		cargo.isSelected = selectCargo && unit.isSelected && MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player;
	}

	internal void OnUnitAttacked() {
		// Attacks on units not visible on camera are reported to the minimap.
		if (!isVisibleByCamera) MonoBehaviourSingleton<MiniMap>.instance.RegisterUnitAttacked(unit);
	}

	internal virtual void OnBuildingCrewSetup(int position, Unit crew) {
	}

	protected void AddTrackMark(Transform attach, TrackMark.TrackMarkType trackType) {
		// Nothing is created when the prototype's trackMarkType2 is None; otherwise the manager's
		// mark is kept for UpdateTracks.
		if (unit.prototype.feedback.trackMarkType2 == UnitTrackType.None) return;
		var track = MonoBehaviourSingleton<TrackMarkManager>.instance.CreateTrackMark(unit.prototype, attach, trackType);
		tracks.Add(track);
	}

	protected virtual void UpdateTracks() {
		for (int i = 0; i < tracks.Count; i++) {
			// Emission requires a unit not carried by another and a moving driver state, and is
			// then switched off by surface.
			tracks[i].emit = !unit.HasOwner() && unit.state.currentDriverState.isMoving;
			if (!tracks[i].emit) continue;
			var tt = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(tracks[i].transform.position).terrain;
			// Tracks are suppressed on ice and deep water, plain footprints on snow, and deep-snow
			// footprints on any surface but snow.
			if (tt == SurfaceTypes.TerrainType.Ice || TerrainTypeHelper.IsDeepWater(tt) ||
					tracks[i].trackType == TrackMark.TrackMarkType.Foot && tt == SurfaceTypes.TerrainType.Snow ||
					tracks[i].trackType == TrackMark.TrackMarkType.FootDeepSnow && tt != SurfaceTypes.TerrainType.Snow) {
				tracks[i].emit = false;
			}
		}
	}

	internal virtual void OnRam(Unit targetUnit) {
	}

	internal virtual void OnRampOpened(Vector3 position) {
	}

	internal virtual void SetCrewMemberAnimatorController(RuntimeAnimatorController animatorController) {
	}

	internal virtual void SetCrewStateInitialized(bool state) {
	}

	/// <summary>
	/// Turns off every active child collider of the object.
	/// </summary>
	protected static void DisableCollisions(GameObject at) {
		var cs = at.GetComponentsInChildren<Collider>();
		foreach (var c in cs) {
			c.enabled = false;
		}
	}

	/// <summary>
	/// Converts world to unit space with the server pose, not the rendered transform, so hit tests
	/// match the simulation.
	/// </summary>
	private Vector3 ConvertPointFromWorldToUnitSpace(Vector3 worldSpacePoint) {
		return Quaternion.Inverse(unit.ServerRotation) * (worldSpacePoint - unit.ServerPosition); // convert point to local space
	}

	private Vector3 ConvertPointFromUnitToWorldSpace(Vector3 unitSpacePoint) {
		return unit.ServerRotation * unitSpacePoint + unit.ServerPosition; // convert point to world space
	}

	/// <summary>
	/// Convenience overloads that all test against this unit's own hitProxy.
	/// </summary>
	internal bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint) {
		float lineDistanceFromHitBoxCenter;
		return IntersectLine(hitProxy, p1, p2, out hitPoint, out lineDistanceFromHitBoxCenter);
	}

	internal bool IntersectLine(Vector3 p1, Vector3 p2, out float lineDistanceFromHitBoxCenter) {
		Vector3 hitPoint;
		return IntersectLine(hitProxy, p1, p2, out hitPoint, out lineDistanceFromHitBoxCenter);
	}

	internal bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint, out float lineDistanceFromHitBoxCenter) {
		return IntersectLine(hitProxy, p1, p2, out hitPoint, out lineDistanceFromHitBoxCenter);
	}

	/// <summary>
	/// The unit-space centre defaults to the origin; subclasses may offset it.
	/// </summary>
	protected virtual Vector3 GetUnitSpaceCenter() {
		return Vector3.zero;
	}

	public Vector3 GetWorldSpaceCenter() {
		return ConvertPointFromUnitToWorldSpace(GetUnitSpaceCenter());
	}

	/// <summary>
	/// Both endpoints go to unit space, because the proxy tests there; a hit is converted back to
	/// world space. On a miss, hitPoint is p1 and the distance is MaxValue, so a miss compares as
	/// farther than any hit.
	/// </summary>
	internal bool IntersectLine(Kite.HitProxy hitProxy, Vector3 p1, Vector3 p2, out Vector3 hitPoint, out float lineDistanceFromHitBoxCenter) {
		var from = ConvertPointFromWorldToUnitSpace(p1);
		var to = ConvertPointFromWorldToUnitSpace(p2);
		
		if (hitProxy != null && hitProxy.IntersectLine(from, to) is Vector3 nullablePoint) {
			hitPoint = ConvertPointFromUnitToWorldSpace(nullablePoint);
			// The distance is measured in unit space between the line and the unit-space centre.
			lineDistanceFromHitBoxCenter = Utils.LineDistanceToPoint(from, to, GetUnitSpaceCenter());
			return true;
		} else {
			hitPoint = p1;
			lineDistanceFromHitBoxCenter = float.MaxValue;
			return false;
		}
	}

	bool HasQueuedCommandForFeedback() {
		// A zero target point counts as no current command; in that case, any waypoint in the
		// queue counts as queued feedback.
		if (unit.state.currentCommandTargetPoint != Vector3.zero) {
			return Utils.HasFlag(unit.state.currentCommandFlags, CommandFlags.QueueOriginated);
		} else if (positionalCommandQueue.Count > 0) {
			return true;
		}
		return false;
	}

	private void CleanupCommandQueueMesh() {
		// While the unit is unselected, neutral, or has nothing queued, all command decals are
		// disabled and the line mesh is destroyed.
		if (!unit.isSelected || unit.IsNeutral() || !HasQueuedCommandForFeedback()) {
			if (firstCommandQueueDecal != null) {
				firstCommandQueueDecal.enabled = false;
			}
			foreach (var record in positionalCommandQueue) {
				if (record.positionDecal != null) {
					record.positionDecal.enabled = false;
				}
			}
			Destroy(commandQueueMesh);
		}
	}

	/// <summary>
	/// Appends a waypoint without a decal; DrawCommandQueueLines creates the decal later.
	/// </summary>
	internal void EnqueueCommandQueuePosition(Vector3 position) {
		var t = new CommandQueueRecord(position);
		positionalCommandQueue.Enqueue(t);
	}

	/// <summary>
	/// Safe on an empty queue; otherwise it removes the oldest waypoint and its decal.
	/// </summary>
	internal void DequeueCommandQueuePosition() {
		if (positionalCommandQueue.Count == 0) return;
		var ttarget = positionalCommandQueue.Dequeue();
		MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(ttarget.positionDecal);
	}

	/// <summary>
	/// Removes every waypoint decal, then empties the queue.
	/// </summary>
	internal void ClearCommandQueuePosition() {
		foreach (var record in positionalCommandQueue) {
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(record.positionDecal);
		}
		positionalCommandQueue.Clear();
	}

	internal void DrawCommandQueueLines() {
		if (!HasQueuedCommandForFeedback()) return;
		if (unit.IsNeutral()) return;
		// The polyline starts at the unit's server position, then the current target if it is set,
		// then each queued waypoint in order; decals are created on first use and moved after
		// that.
		var commandQueue = new List<Vector3>();
		commandQueue.Add(unit.ServerPosition);

		if (unit.state.currentCommandTargetPoint != Vector3.zero) {
			commandQueue.Add(unit.state.currentCommandTargetPoint);
			if (firstCommandQueueDecal == null) {
				firstCommandQueueDecal = MetaGameSingleton<InGameUI>.instance.CreateCommandQueueFeedbackDecal(unit.state.currentCommandTargetPoint);
			} else {
				firstCommandQueueDecal.position = unit.state.currentCommandTargetPoint;
			}
			firstCommandQueueDecal.enabled = true;
		}
		foreach (var record in positionalCommandQueue) {
			commandQueue.Add(record.targetPosition);
			if (record.positionDecal == null) {
				record.positionDecal = MetaGameSingleton<InGameUI>.instance.CreateCommandQueueFeedbackDecal(record.targetPosition);
			} else {
				record.positionDecal.position = record.targetPosition;
			}
			record.positionDecal.enabled = true;
		}

		if (commandQueueMesh == null) {
			commandQueueMesh = new Mesh();
			commandQueueMesh.name = "CommandQueueMesh";
		}
		var vertices = new List<Vector3>();
		var colors = new List<Color>();
		var uvs = new List<Vector2>();
		var indices = new List<int>();
		var prevCommand = Vector3.zero;
		var idx = 0;
		// Walks the points from last to first, and each leg runs from the later point back toward
		// the earlier one.
		for (var i = commandQueue.Count - 1; i >= 0; i--) {
			var command = commandQueue[i];
			// A zero vector means no previous point yet; the first point visited only seeds
			// prevCommand.
			if (prevCommand == Vector3.zero) {
				prevCommand = command;
				continue;
			}

			var lineDir = (command - prevCommand);
			var dirNorm = lineDir.normalized;
			var dist = lineDir.magnitude;
			var lineSegmentLength = 1f;

			// Samples each leg every 1 unit and clamps the final sample to the leg end. A 2.5-unit
			// leg gives samples at 0, 1, 2 and then 2.5, because 3 exceeds 2.5.
			for (int pointIdx = 0; ; pointIdx++) {
				var interpolator = pointIdx * lineSegmentLength;
				var isLastSegment = false;
				if (interpolator > dist) {
					isLastSegment = true;
					interpolator = dist;
				}

				// Each sample is lifted onto the ground or water surface plus 0.1, so the line
				// follows the terrain.
				var p1 = TerrainManager.AlignToGroundOrWater(prevCommand + dirNorm * (interpolator), .1f);

				vertices.Add(p1);
				colors.Add(new Color(1f, 1f, 1f, 1f));

				// The UV y value is the distance along the leg, so the material can pattern the
				// line by length.
				uvs.Add(new Vector2(.5f, interpolator));
				// Consecutive samples are joined as line-list index pairs.
				if (idx > 0) {
					indices.Add(idx - 1);
					indices.Add(idx);
				}

				if (isLastSegment) break;
				idx++;
			}

			prevCommand = command;
		}

		// The mesh is rebuilt from scratch on each call and drawn once with identity transform,
		// since its vertices are already in world space.
		commandQueueMesh.Clear();
		commandQueueMesh.SetVertices(vertices);
		commandQueueMesh.SetColors(colors);
		commandQueueMesh.SetUVs(0, uvs);
		commandQueueMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		commandQueueMesh.UploadMeshData(false);
		Graphics.DrawMesh(commandQueueMesh, Matrix4x4.identity, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterial, 0, null, 0, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterialProperties);
	}
}
