/*
 * Previews a unit's pending command with an area decal at the aim point, a ballistic trajectory
 * line, a ghost of the unit where it would fire from, a path line and a square marker. Init picks
 * a weapon for the feedback type and builds the decal and meshes. ClientUpdate then runs each
 * frame and dispatches to a warship, naval fighter, bomber, torpedo bomber or carrier handler, or
 * runs the general ground path. The warship and ground paths rebuild materials, state and meshes
 * only when the unit or target has moved, and most paths end with UpdateFade and DrawMeshes.
 * FadeOut starts a half-second fade through the shared property block, after which the manager's
 * RemoveFeedback is called and OnRemove frees the decal and meshes.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;


public class UnitRangeFeedback
{
	/// <summary>
	/// The unit whose command is previewed; for single-use types the ground path can replace it
	/// with the nearest selected unit that still has the needed resource, and the replacement
	/// persists.
	/// </summary>
	public Unit unit;

	/// <summary>
	/// Aim point; SetTargetPos raises it by aim altitude and offsets it for warship modules, and
	/// ClientUpdate overwrites it from targetUnit each frame when one is set.
	/// </summary>
	public Vector3 targetPos;

	/// <summary>
	/// Aim point after the aim-altitude lift but before the warship-module offset; the marker quad
	/// and the flak vertical line are centered here.
	/// </summary>
	public Vector3 centerPos;

	/// <summary>
	/// When set, its server position replaces targetPos every frame, and UpdateDecals hides the
	/// area decal unless the feedback is restricted.
	/// </summary>
	public Unit targetUnit;

	public Type type;

	/// <summary>
	/// Chosen by InitWeapon from the feedback type; stays null if the unit lacks that weapon, and
	/// the ground path then shows nothing.
	/// </summary>
	private ClientWeapon weapon;

	/// <summary>
	/// Cleared through SetEnabled; FadeOut removes a disabled feedback at once instead of fading
	/// it.
	/// </summary>
	private bool enabled = true;

	private Decal2 areaDecal;

	private Mesh markerMesh;

	private Material markerMaterial;

	private Mesh trajectoryMesh;

	private Material trajectoryMaterial;

	private Material ghostMaterial;

	private Mesh movePathMesh;

	private Material movePathMaterial;

	/// <summary>
	/// Shared by every mesh and ghost this object draws, so the _Alpha written by UpdateFade fades
	/// all of them together.
	/// </summary>
	private MaterialPropertyBlock materialProperties;

	/// <summary>
	/// Zero means no fade has begun; FadeOut sets it once from unscaled time, so the fade runs
	/// regardless of Time.timeScale.
	/// </summary>
	private float fadeStartTime;

	private const float fadeDuration = 0.5f;

	/// <summary>
	/// Result of the last range check; decides where the ghost is placed and whether a move path is
	/// drawn.
	/// </summary>
	private TargetState targetState;

	/// <summary>
	/// True when the unit can neither fire nor reposition to fire; UpdateDecals then shows the
	/// decal at the fixed restricted radius.
	/// </summary>
	internal bool isRestricted;

	/// <summary>
	/// Unit and target positions at the last rebuild; the warship and ground paths skip
	/// recomputation while both match the current values.
	/// </summary>
	private Vector3 lastUnitPos;

	private Vector3 lastTargetPos;

	/// <summary>
	/// Where the unit is expected to fire from: a building gunner slot, a standoff point at
	/// fighting range, the unit itself, or an aircraft ghost position.
	/// </summary>
	private Vector3 expectedUnitPos = Vector3.zero;

	/// <summary>
	/// Start of the simulated trajectory: expectedUnitPos raised along the terrain normal by a
	/// muzzle height.
	/// </summary>
	private Vector3 launchPos = Vector3.zero;

	/// <summary>
	/// Facing used for the ghost and for the horizontal part of the trajectory velocity.
	/// </summary>
	private Vector3 direction = Vector3.zero;

	/// <summary>
	/// The same six types that CanUnitHandleCommand checks against a resource count; for these the
	/// ground path picks the closest selected unit able to act.
	/// </summary>
	public bool isSingleType
	{
		get
		{
			return type == Type.Grenade ||
			type == Type.GrenadeAT ||
			type == Type.Panzerfaust ||
			type == Type.SmokeGrenade ||
			type == Type.ACPR ||
			type == Type.ImprovedHE;
		}
	}

	/// <summary>
	/// Must run after unit and type are set and before ClientUpdate; the decal is created at
	/// whatever targetPos holds now and is moved later by the update handlers.
	/// </summary>
	internal void Init()
	{
		InitWeapon();
		if (weapon != null)
		{
			// Only flak and naval fighter feedback get a marker mesh, and every marker draw checks
			// markerMesh, so other types never show one.
			if (type == Type.WarshipFlak || type == Type.NavalFighter)
			{
				markerMesh = new Mesh();
				markerMesh.name = "MarkerMesh";
			}
			if (type == Type.NavalFighter)
			{
				// Fighter feedback gets a decal only on carriers, matching UpdateNavalFighter,
				// which touches areaDecal only in its carrier branch.
				if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
				{
					areaDecal = CreateDecal(MetaGameSingleton<InGameUI>.instance.airStrikeMarkers[5].marker, 70, false);
				}
			}
			else if (type == Type.NavalBomber || type == Type.NavalTorpedoBomber)
			{
				areaDecal = CreateDecal(MetaGameSingleton<InGameUI>.instance.airStrikeMarkers[2].marker, 60, false);

				// Bomber decals start hidden; UpdateCarrier turns them on only while a valid drag
				// is in progress.
				SetAreaDecalEnabled(false);
			}
			else if (type != Type.WarshipModule)
			{
				// Base size is twice the larger of scatter and restricted radius, the same value
				// as targetExtent in UpdateDecals, so scale 1 means full extent. Example: scatter
				// 10, radius 4 gives base 20; a later extent of 5 gives scale 0.5.
				areaDecal = CreateDecal(
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial,
					Mathf.Max(
						weapon.Scatter * 2,
						MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius * 2
					)
				);
			}
		}

		// Trajectory and path meshes exist for every type, because DrawLine and UpdateDecals write
		// to them without a null check.
		trajectoryMesh = new Mesh();
		trajectoryMesh.name = "TrajectoryMesh";

		movePathMesh = new Mesh();
		movePathMesh.name = "MovePathMesh";

		materialProperties = new MaterialPropertyBlock();
		// Starts fully opaque; only UpdateFade lowers it.
		materialProperties.SetFloat("_Alpha", 1);
	}

	/// <summary>
	/// Places the decal at the current targetPos with zero rotation; callers vary only the
	/// material, base scale and tessellation flag, and the other arguments are passed unchanged.
	/// </summary>
	private Decal2 CreateDecal(Material material, float baseScale, bool needTerrainTessellation = true)
	{
		return MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(
			material,
			targetPos,
			Angle.FromDegrees(0),
			baseScale,
			true,
			120,
			false,
			true,
			needTerrainTessellation
		);
	}

	/// <summary>
	/// Every Type value has a case, so a null weapon afterwards means the unit has no weapon of the
	/// looked-up kind.
	/// </summary>
	private void InitWeapon()
	{
		switch (type)
		{
			case Type.GroundAttack:
			case Type.ArtilleryStrike:
				weapon = unit.GetFirstGroundAttackingWeapon();
				break;
			case Type.Attack:
				weapon = unit.GetFirstAttackingWeapon();
				break;
			case Type.ACPR:
			case Type.ImprovedHE:
				weapon = unit.GetPrimaryWeapon();
				break;
			case Type.Grenade:
				weapon = unit.GetWeapon(WeaponType.Grenade);
				break;
			case Type.GrenadeAT:
				weapon = unit.GetWeapon(WeaponType.GrenadeAT);
				break;
			case Type.SmokeGrenade:
				weapon = unit.GetWeapon(WeaponType.Smoke);
				break;
			case Type.Panzerfaust:
				weapon = unit.GetWeapon(WeaponType.Panzerfaust);
				break;
			case Type.SatchelCharge:
				weapon = unit.GetWeapon(WeaponType.SatchelCharge);
				break;
			case Type.WarshipModule:
				weapon = unit.GetPrimaryWeapon();
				break;
			case Type.WarshipFlak:
				weapon = unit.GetWeapon(WeaponType.ManualFlak);
				break;
			case Type.NavalFighter:
			case Type.NavalBomber:
			case Type.NavalTorpedoBomber:
				weapon = unit.GetPrimaryWeapon();
				break;
		}
		if (weapon == null)
		{
			// A null weapon also makes Init skip decal and marker creation.
			Debug.LogError("UnitRangeFeedback: Could not find weapon for unit: " + unit.name, unit);
		}
	}

	/// <summary>
	/// Called with a raw ground point; stores the raised aim point and, for warship modules, a
	/// point pushed away from the hull.
	/// </summary>
	internal void SetTargetPos(Vector3 targetPos)
	{
		this.targetPos = targetPos;
		if (weapon != null)
		{
			this.targetPos.y += weapon.gunnerInfo.aimAltitude;
		}
		// Copied before the warship offset so the marker and flak line stay on the clicked point.
		centerPos = this.targetPos;
		// Pushes the aim point outward on each axis by the module's offset from the hull, but at
		// least scatter. Example: offset x 3, z -12 with scatter 8 gives x +8 and z -12.
		// Mathf.Sign returns 1 for zero, so a zero offset still pushes by +scatter.
		if (weapon != null && weapon.unit && weapon.unit.IsWarshipModule())
		{
			var warship = weapon.unit.ownerUnit;
			if (warship)
			{
				var diff = (Vec2)(weapon.unit.ServerPosition - warship.ServerPosition);
				this.targetPos.x += Mathf.Sign(diff.x) * Mathf.Max(Mathf.Abs(diff.x), weapon.Scatter);
				this.targetPos.z += Mathf.Sign(diff.z) * Mathf.Max(Mathf.Abs(diff.z), weapon.Scatter);
			}
		}
	}

	/// <summary>
	/// Also hides or shows the decal at once; the ground path separately stops updating while
	/// disabled.
	/// </summary>
	internal void SetEnabled(bool enabled)
	{
		this.enabled = enabled;
		SetAreaDecalEnabled(enabled);
	}

	internal void SetAreaDecalEnabled(bool enabled)
	{
		if (areaDecal != null)
		{
			areaDecal.enabled = enabled;
		}
	}

	/// <summary>
	/// Repeated calls while fading do not restart the fade, because the start time is written only
	/// while it is zero.
	/// </summary>
	internal void FadeOut()
	{
		if (!enabled)
		{
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveFeedback(this);
		}
		else if (fadeStartTime == 0)
		{
			fadeStartTime = Time.unscaledTime;
		}
	}

	/// <summary>
	/// Opacity falls linearly over fadeDuration: 0.2 s after start it is 0.6, and at 0.5 s it
	/// reaches 0 and the manager is asked to remove this feedback during the same update.
	/// </summary>
	private void UpdateFade()
	{
		if (fadeStartTime == 0)
		{
			return;
		}
		float time = Time.unscaledTime;
		float fade = Mathf.Clamp01((time - fadeStartTime) / fadeDuration);
		float opacity = 1 - fade;
		if (areaDecal != null)
		{
			areaDecal.opacity = opacity;
		}
		materialProperties.SetFloat("_Alpha", opacity);
		if (opacity <= 0)
		{
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveFeedback(this);
		}
	}

	/// <summary>
	/// The decal is returned only while the decal manager still exists; meshes are destroyed
	/// through Unity's destroyed-object check.
	/// </summary>
	internal void OnRemove()
	{
		if (areaDecal != null && MonoBehaviourSingletonEditMode<DecalManager>.Instance)
		{
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(areaDecal);
		}
		if (trajectoryMesh)
		{
			Object.Destroy(trajectoryMesh);
		}
		if (movePathMesh)
		{
			Object.Destroy(movePathMesh);
		}
		if (markerMesh)
		{
			Object.Destroy(markerMesh);
		}
	}

	/// <summary>
	/// Allows consumable-based types only when the unit has at least one of that resource.
	/// </summary>
	private bool CanUnitHandleCommand(Unit unit)
	{
		switch (type)
		{
			case Type.ACPR:
				return unit.state.resources.apcrAmmo > 0;
			case Type.Grenade:
				return unit.state.resources.grenade > 0;
			case Type.GrenadeAT:
				return unit.state.resources.grenadeAT > 0;
			case Type.ImprovedHE:
				return unit.state.resources.improvedHEAmmo > 0;
			case Type.Panzerfaust:
				return unit.state.resources.panzerfaust > 0;
			case Type.SmokeGrenade:
				return unit.state.resources.smokeGrenade > 0;
		}

		return true; // Feedback Type not handled here are things a soldier can do.
	}


	/// <summary>
	/// Warship module path: follows the owner's focus target and measures range from the hull, but
	/// starts the trajectory at the module with fixed elevation limits of -5 to 25.
	/// </summary>
	internal void UpdateWarship()
	{
		Unit target = null;
		// If the focus target is not in the client map, target stays null and targetPos keeps its
		// last value.
		MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.ownerUnit.state.focusTarget, out target);

		if (target)
		{
			targetPos = target.ServerPosition;
			targetUnit = target;
		}

		if (targetPos != lastTargetPos || unit.ServerPosition != lastUnitPos)
		{
			float maxRange = weapon.MaxRange;
			float minRange = weapon.weaponInfo.minRange;

			// Range is measured from the owner hull, not the module, unless the unit is in a
			// building.
			float distanceToTarget = Vector3.Distance(targetPos, unit.IsInBuilding() ? expectedUnitPos : unit.ownerUnit.ServerPosition);

			bool canHandleTarget = weapon.CanHandleTargetWithoutMove(targetPos);
			bool isInRange = minRange <= distanceToTarget && distanceToTarget <= maxRange;

			if (isInRange && canHandleTarget)
			{
				if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On)
				{
					trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial;
				}
				else
				{
					trajectoryMaterial = null;
				}
				movePathMaterial = null;

				targetState = UnitRangeFeedback.TargetState.CanShoot;
				isRestricted = false;
			}
			else
			{
				if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On)
				{
					trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeTrajectoryMaterial;
					ghostMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeGhostMaterial;
				}
				else
				{
					trajectoryMaterial = null;
					ghostMaterial = null;
				}

				// Classification: inside the range band but unable to aim is OutOfAngle, below
				// minRange is TooClose, otherwise OutOfRange, which alone draws a move path.
				if (isInRange)
				{
					targetState = UnitRangeFeedback.TargetState.OutOfAngle;
					movePathMaterial = null;
				}
				else if (distanceToTarget < minRange)
				{
					targetState = UnitRangeFeedback.TargetState.TooClose;
					movePathMaterial = null;
				}
				else
				{
					targetState = UnitRangeFeedback.TargetState.OutOfRange;
					movePathMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeMovePathMaterial;
				}

				isRestricted = false;
			}

			// The trajectory starts from the module's own position even though range used the
			// hull.
			expectedUnitPos = unit.ServerPosition;

			var diff = targetPos - expectedUnitPos;
			float length = diff.magnitude;
			direction = diff.normalized;

			float muzzleAltitude = 1.8f;
			launchPos = expectedUnitPos + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(expectedUnitPos) * muzzleAltitude;

			UpdateDecals(length, maxRange, minRange, -5, 25);

			lastUnitPos = unit.ServerPosition;
			lastTargetPos = targetPos;
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Non-carrier fighters preview their stored naval target; carriers follow the cursor's terrain
	/// point instead.
	/// </summary>
	private void UpdateNavalFighter()
	{
		if (markerMesh != null)
		{
			markerMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.centralMarkerMaterial;
		}

		Vector3 targetPos = unit.state.navalTargetPos;

		if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
		{
			targetPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;

			SetAreaDecalEnabled(true);
			// The carrier decal was created in Init, so this dereference matches that condition.
			areaDecal.position = targetPos;
		}

		// Builds a 170-unit square marker centered on the water surface below the target and
		// raised 120 units; the four indices form one quad.
		if (markerMaterial && markerMesh)
		{
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();

			float scale = 85;

			var center = TerrainManager.AlignToWaterWithWaves(targetPos);
			center += Vector3.up * 120f;
			Vector3 leftDown = center + new Vector3(-1, 0, -1) * scale;
			Vector3 rightDown = center + new Vector3(1, 0, -1) * scale;
			Vector3 rightUp = center + new Vector3(1, 0, 1) * scale;
			Vector3 leftUp = center + new Vector3(-1, 0, 1) * scale;

			vertices.Add(leftDown);
			vertices.Add(rightDown);
			vertices.Add(rightUp);
			vertices.Add(leftUp);

			uvs.Add(Vector2.zero);
			uvs.Add(Vector2.up);
			uvs.Add(new Vector2(1, 1));
			uvs.Add(Vector2.right);

			indices.Add(3);
			indices.Add(2);
			indices.Add(1);
			indices.Add(0);

			markerMesh.Clear();
			markerMesh.SetVertices(vertices);
			markerMesh.SetColors(colors);
			markerMesh.SetUVs(0, uvs);
			markerMesh.SetIndices(indices.ToArray(), MeshTopology.Quads, 0);
			markerMesh.UploadMeshData(false);
		}

		if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
		{
			// While dragging from a target unit, a line links that unit to the cursor.
			if (MonoBehaviourSingleton<GameInput>.instance.dragStarted && MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit != null)
			{
				// Draw force position
				DrawLine(MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerPosition, targetPos, movePathMesh);
			}
		}
		else
		{
			if (unit.state.isReturningToCarrier)
			{
				// Writes the field targetPos, not the local copy, and draws toward the carrier at
				// cruise height.
				DrawLineReturnToCarrier();
			}
			else
			{
				Unit target = null;
				MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.focusTarget, out target);

				if (target != null)
				{
					// Draw force position
					DrawLine(target.ServerPosition, targetPos, movePathMesh);
				}

				// The aircraft-to-target line is skipped while patrolling an area or after the
				// mission is completed.
				if (unit.state.currentCommandType != UnitCommandType.PatrolArea && !unit.state.currentCommandFlags2.HasFlag(CommandFlags2.MissionCompleted))
				{
					if (unit.prototype.drivers.Length > 0)
					{
						targetPos += new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
					}
					DrawLine(unit.ServerPosition, targetPos, trajectoryMesh);
				}
			}
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Bomber path: the ghost sits at the stored target point on the water raised to cruise height;
	/// lines are drawn directly by DrawLine, and this handler does not call DrawMeshes.
	/// </summary>
	private void UpdateNavalBomber()
	 {
		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		Vector3 targetPos = unit.state.navalTargetPos;
		Vector3 attackPos = unit.state.navalAttackPos;

		targetPos = TerrainManager.AlignToWaterWithWaves(targetPos);
		if (unit.prototype.drivers.Length > 0)
		{
			targetPos += new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
		}
		// Saved before any swap so the ghost and the approach line keep the raised target point.
		expectedUnitPos = targetPos;

		if (unit.state.isReturningToCarrier)
		{
			DrawLineReturnToCarrier();
		}
		else
		{
			// Outside an attack-ground run, or after completion, the two points trade places, so
			// the line runs from the stored attack point to the raised target point.
			if (unit.state.currentCommandType != UnitCommandType.AttackGround || unit.state.currentCommandFlags2.HasFlag(CommandFlags2.MissionCompleted))
			{
				Utils.Swap(ref targetPos, ref attackPos);
			}

			// While the bomber is still flying to its station, a second line links it to the ghost
			// point.
			if (unit.state.currentCommandType != UnitCommandType.AttackGround && !unit.state.currentCommandFlags2.HasFlag(CommandFlags2.MissionCompleted))
			{
				trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;
				DrawLine(unit.ServerPosition, expectedUnitPos, movePathMesh);
			}

			DrawLine(targetPos, attackPos, trajectoryMesh);
		}

		UpdateFade();

		if (!unit.state.isReturningToCarrier)
		{
			// The ghost is hidden while returning, and it faces the stored naval direction.
			direction = unit.state.navalTargetDir;

			// Draw visual feedback
			Ghost.DrawGhostToPosition(unit.serverUnit.prototype, expectedUnitPos, direction,
				MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}
	}

	/// <summary>
	/// Torpedo bomber path: the line runs from the aircraft to the attack point at attack height,
	/// and the ghost there faces the stored naval target.
	/// </summary>
	private void UpdateNavalTorpedoBomber()
	{
		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		Vector3 pathStart = unit.ServerPosition;
		Vector3 pathEnd = unit.state.navalAttackPos;
		pathEnd = TerrainManager.AlignToWaterWithWaves(pathEnd);
		if (unit.prototype.drivers.Length > 0)
		{
			// Raises pathEnd by attack height and copies it to expectedUnitPos in one step; with
			// no drivers, expectedUnitPos keeps its previous value.
			expectedUnitPos = pathEnd += new Vector3(0, unit.prototype.drivers[0].properties.attackHeight, 0);
		}
		if (unit.state.currentCommandFlags2.HasFlag(CommandFlags2.MissionCompleted))
		{
			// Player has manually ordered to leave area.
			Utils.Swap(ref pathStart, ref pathEnd);
		}

		if (unit.state.isReturningToCarrier)
		{
			DrawLineReturnToCarrier();
		}
		else
		{
			DrawLine(pathStart, pathEnd, trajectoryMesh);
		}

		direction = (unit.state.navalTargetPos - pathEnd).normalized;

		UpdateFade();

		if (!unit.state.isReturningToCarrier)
		{
			Ghost.DrawGhostToPosition(unit.serverUnit.prototype, expectedUnitPos, direction,
				MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}
	}

	/// <summary>
	/// Needs the carrier to be in the client map and the prototype to have a driver; otherwise
	/// nothing is drawn.
	/// </summary>
	private void DrawLineReturnToCarrier()
	{
		Unit target = null;
		MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.carrierUnit, out target);
		if (target && unit.prototype.drivers.Length > 0)
		{
			targetPos = target.ServerPosition + new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
			DrawLine(unit.ServerPosition, targetPos, trajectoryMesh);
		}
	}

	/// <summary>
	/// Carrier preview for a deploy drag; when there is no valid drag the decal is hidden and only
	/// the fade advances, with nothing drawn.
	/// </summary>
	private void UpdateCarrier()
	{
		// A bomber drag that did not start on a target unit sends nothing, so it shows nothing.
		if (!MonoBehaviourSingleton<GameInput>.instance.dragStarted || !MonoBehaviourSingleton<GameInput>.instance.IsActiveDraggingForNavalAirCraft() ||
			MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployBomber && !MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit)
		{
			SetAreaDecalEnabled(false);
			UpdateFade();
			return;
		}

		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		Vector3 pathStart = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		Vector3 pathEnd = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		// Local copy of the drag target; the DeployBomber branch replaces it with a point tied to
		// the target unit.
		Vector3 targetPos = this.targetPos;

		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployBomber)
		{
			// Compute the delta offset from the target to the center depending on the orientation of the target
			float oldTargetYaw = MonoBehaviourSingleton<GameInput>.instance.firstTargetUnitServerYaw.degrees;
			float newTargetYaw = MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerYaw.degrees;
			Vector3 oldCenterOffset = MonoBehaviourSingleton<GameInput>.instance.firstTargetUnitHitPoint;
			// Rotates the stored hit offset by the target's yaw change since the drag began, so
			// the aim point turns with the ship. Example: offset (5,0,0), old yaw 30, new 120
			// gives a 90 degree turn, producing (0,0,-5).
			Vector3 newCenterOffset = Quaternion.AngleAxis(-(oldTargetYaw - newTargetYaw), Vector3.up) * oldCenterOffset;
			targetPos = MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerPosition + newCenterOffset;
			targetPos = TerrainManager.AlignToWaterWithWaves(targetPos, 0.1f);
		}
		else if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			float maxRange = unit.prototype.navalTorpedoBomber.gunners[0].weapon.projectiles[0].maxEffectivenessDistance;
			// Clamps the cursor drop point using the torpedo's maximum effectiveness distance.
			pathEnd = MonoBehaviourSingleton<GameInput>.instance.GetTorpedoBomberMaxRange(pathEnd, targetPos, maxRange);
		}
		// The drop point is kept before water alignment; the decal is placed there and the final
		// path line ends there.
		pathStart = pathEnd; // draw visual feedback at the final position

		pathEnd = TerrainManager.AlignToWaterWithWaves(pathEnd, 0.1f);

		// Torpedo ghosts are raised while pathEnd stays on the water; bombers raise pathEnd
		// itself, so their line starts at altitude.
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			if (unit.prototype.navalTorpedoBomber.drivers.Length > 0)
			{
				expectedUnitPos = pathEnd + new Vector3(0, unit.prototype.navalTorpedoBomber.drivers[0].properties.moveHeight, 0);
			}
		}
		else
		{
			if (unit.prototype.navalBomber.drivers.Length > 0)
			{
				pathEnd += new Vector3(0, unit.prototype.navalBomber.drivers[0].properties.moveHeight, 0);
			}
			expectedUnitPos = pathEnd;
		}

		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			// Puts the line's far end exactly maxDistance from the drop point toward the target.
			// Example: drop point at origin, target at (0,0,30), max 50 gives (0,0,50).
			float maxDistance = MonoBehaviourSingleton<GameInput>.instance.GetTorpedoBomberMaxDistance();
			Vector3 maxDiff = targetPos - pathEnd;
			Vector3 maxDirection = maxDiff.normalized;
			targetPos = pathEnd + maxDirection * maxDistance;
		}

		DrawLine(pathEnd, targetPos, trajectoryMesh);

		direction = unit.state.navalTargetDir;
		UpdateFade();

		// The ghost faces from the cursor toward the drag target rather than along the stored
		// naval direction.
		Vector3 tempDirection = (this.targetPos - MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos).normalized;
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			Ghost.DrawGhostToPosition(unit.prototype.navalTorpedoBomber, expectedUnitPos, tempDirection,
				MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}
		else
		{
			Ghost.DrawGhostToPosition(unit.prototype.navalBomber, expectedUnitPos, tempDirection,
				MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}

		if (areaDecal != null)
		{
			SetAreaDecalEnabled(true);
			areaDecal.position = pathStart;
		}

		// Links the ghost to the drop point on the water.
		DrawLine(expectedUnitPos, pathStart, movePathMesh);

		DrawMeshes();
	}

	/// <summary>
	/// Samples one vertex per unit of distance plus the exact end and joins neighbours with line
	/// segments. Example: distance 3.5 gives vertices at 0, 1, 2, 3, 3.5. Alpha is zero within 2
	/// units of either end and full from 12 units in. Vertex count grows with distance.
	/// </summary>
	private void DrawLine(Vector3 startPos, Vector3 targetPos, Mesh mesh)
	{
		List<Vector3> vertices = new List<Vector3>();
		List<Color> colors = new List<Color>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> indices = new List<int>();

		Vector3 diff = targetPos - startPos;
		Vector3 direction = diff.normalized;
		float distance = diff.magnitude;

		int vertexCount = 0;
		for (int total = 0; ; ++total)
		{
			float step = total * 1;
			bool breakOut = false;
			if (step > distance)
			{
				breakOut = true;
                step = distance;
			}
			var vertexPos = startPos + direction * step;
			vertices.Add(vertexPos);

			float distanceToTarget = Vector3.Distance(targetPos, vertexPos);
			float alpha = Mathf.Clamp01((distanceToTarget - 2) * 0.1f);
			alpha *= Mathf.Clamp01((step - 2) * 0.1f);
			colors.Add(new Color(1, 1, 1, alpha));

			// The V coordinate is the distance travelled, so the path texture can repeat once per
			// unit.
			uvs.Add(new Vector2(0.5f, step));
			if (vertexCount > 0)
			{
				indices.Add(vertexCount - 1);
				indices.Add(vertexCount);
			}
			vertexCount++;
			if (breakOut)
			{
				break;
			}
		}

		mesh.Clear();
		mesh.SetVertices(vertices);
		mesh.SetColors(colors);
		mesh.SetUVs(0, uvs);
		mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		mesh.UploadMeshData(false);

		// Draws at once with the manager's path material and the shared property block, so it
		// fades with the rest.
		Graphics.DrawMesh(mesh, Matrix4x4.identity, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.verticalPathMaterial, 0, null, 0, materialProperties);
	}

	/// <summary>
	/// Per-frame entry: naval and warship types return after their own handler, and every other
	/// type takes the general ground path below.
	/// </summary>
	internal void ClientUpdate()
	{
		if (type == Type.WarshipModule)
		{
			UpdateWarship();
			return;
		}

		if (type == Type.NavalFighter)
		{
			UpdateNavalFighter();
			return;
		}
		else if (type == Type.NavalBomber || type == Type.NavalTorpedoBomber)
		{
			// Carrier-type units holding bomber feedback always go to UpdateCarrier, whichever
			// bomber type it is.
			if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
			{
				UpdateCarrier();
			}
			else if (type == Type.NavalBomber)
			{
				UpdateNavalBomber();
			}
			else if (type == Type.NavalTorpedoBomber)
			{
				UpdateNavalTorpedoBomber();
			}
			return;
		}

		if (targetUnit)
		{
			targetPos = targetUnit.ServerPosition;
		}

		// Nothing is shown without a weapon, when disabled, when aiming at the unit's own spot,
		// itself or its owner, or for neutral units; this skips the fade and the draw for the
		// frame.
		if (weapon == null || !enabled || targetPos == unit.ServerPosition || targetUnit == unit ||
			unit.ownerUnit && targetUnit == unit.ownerUnit || unit.IsNeutral())
		{
			SetAreaDecalEnabled(false);
			return;
		}

		if (targetPos != lastTargetPos || unit.ServerPosition != lastUnitPos)
		{
			bool hasGunner = false;
			// For units in a building, chooses a gunner slot: non-trench buildings drop slots
			// facing more than 50 degrees away from the target, and the rest are sorted nearest
			// first.
			if (unit.IsInBuilding())
			{
				// calc spot where gunner should be
				BuildingFeedback building = unit.ownerUnit.feedback as BuildingFeedback;
				if (building.gunners == null || building.gunners.Count == 0)
				{
					// With no gunner slots the method returns early, so this frame neither fades
					// nor draws.
					return;
				}
				List<BuildingFeedback.GunnerPos> sortedGunners = new List<BuildingFeedback.GunnerPos>(building.gunners);
				if (building.unit.GetUnitType() != UnitType.Trench)
				{
					// remove gunners with poor FOV if not trench
					sortedGunners.RemoveAll((BuildingFeedback.GunnerPos gp) => Vector3.Angle((Vec2)gp.transform.forward, (Vec2)(targetPos - gp.transform.position)) > 50);
				}
				sortedGunners.Sort((BuildingFeedback.GunnerPos x, BuildingFeedback.GunnerPos y)
					=> (x.transform.position - targetPos).sqrMagnitude.CompareTo((y.transform.position - targetPos).sqrMagnitude));

				// Takes the slot whose index equals the number of feedbacks already listed for
				// this building, then lists itself. Example: two listed feedbacks means this one
				// gets the third-closest slot, if there is one.
				int alreadyTaken = 0;
				List<UnitRangeFeedback> feedbacksForBuilding;
				if (MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.buildingCrewFeedbacks.TryGetValue(building, out feedbacksForBuilding))
				{
					alreadyTaken = feedbacksForBuilding.Count;
				}
				else
				{
					feedbacksForBuilding = new List<UnitRangeFeedback>();
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.buildingCrewFeedbacks.Add(building, feedbacksForBuilding);
				}

				BuildingFeedback.GunnerPos closest = null;
				if (alreadyTaken < sortedGunners.Count)
				{
					closest = sortedGunners[alreadyTaken];
					hasGunner = true;
				}

				feedbacksForBuilding.Add(this);
				if (closest != null)
				{
					expectedUnitPos = closest.transform.position;
				}
			}

			// Starts from the current unit's squared distance, so another selected unit, or crew
			// member of a selected building, wins only when it is strictly closer and has the
			// resource.
			if (isSingleType)
			{
				// Find closest unit
				float distance = (unit.ServerPosition - targetPos).sqrMagnitude;
				foreach (Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
				{
					List<Unit> toCheck = null;
					if (selectedUnit.IsBuilding())
					{
						toCheck = selectedUnit.GetCrewUnits();
					}
					else
					{
						toCheck = new List<Unit>();
						toCheck.Add(selectedUnit);
					}
					foreach (Unit currentUnit in toCheck)
					{
						if (!CanUnitHandleCommand(currentUnit))
						{
							continue;
						}

						float newDistance = (currentUnit.ServerPosition - targetPos).sqrMagnitude;
						if (newDistance < distance)
						{
							distance = newDistance;
							unit = currentUnit;
						}
					}
				}
			}

			float maxRange = weapon.MaxRange;
			float minRange = weapon.weaponInfo.minRange;

			float distanceToTarget = Vector3.Distance(targetPos, unit.IsInBuilding() ? expectedUnitPos : unit.ServerPosition);

			// Infantry counts as able to hit any target, so only range limits it.
			bool canHandleTarget = unit.GetUnitType() == UnitType.Infantry || weapon.CanHandleTargetWithoutMove(targetPos);
			bool isInRange = minRange <= distanceToTarget && distanceToTarget <= maxRange;

			// Three outcomes: fire from here; reposition, when outside a building and either able
			// to move and only out of angle, or able to move independently; or restricted.
			if (isInRange && canHandleTarget && (!unit.IsInBuilding() || hasGunner))
			{
				if (areaDecal != null)
				{
					if (type == Type.ArtilleryStrike)
					{
						areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaArtilleryStrikeDecalMaterial;
					}
					else if (type == Type.WarshipFlak)
					{
						areaDecal.material = null;

					}
					else if (type != Type.Attack)
					{
						areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial;
					}
					else
					{
						areaDecal.material = null;
					}
				}

				if (markerMesh != null)
				{
					markerMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.centralMarkerMaterial;
				}
				if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On)
				{
					if (type == Type.ArtilleryStrike)
					{
						trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeArtilleryStrikeTrajectoryMaterial;
					}
					else if (type == Type.WarshipFlak)
					{
						trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeFlakTrajectoryMaterial;
					}
					else
					{
						trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial;
					}
				}
				else
				{
					trajectoryMaterial = null;
				}
				ghostMaterial = null;
				movePathMaterial = (type == Type.WarshipFlak) ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.verticalPathMaterial : null;

				targetState = UnitRangeFeedback.TargetState.CanShoot;
				isRestricted = false;
			}
			else if (!unit.IsInBuilding() && ((unit.CanMove() && !canHandleTarget && isInRange) || unit.CanIndependentlyMove()))
			{
				// True only when in range but unable to aim; that case keeps the in-range
				// materials, and everything else in this branch uses out-of-range ones.
				bool isTempOutOfRange = canHandleTarget ? false : isInRange;
				if (areaDecal != null)
				{
					if (type != Type.Attack)
					{
						areaDecal.material = (!isTempOutOfRange) ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeAreaDecalMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial;
					}
					else
					{
						areaDecal.material = null;
					}
				}
				if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On)
				{
					trajectoryMaterial = (!isTempOutOfRange) ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeTrajectoryMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial;
					ghostMaterial = (!isTempOutOfRange) ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeGhostMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial;
				}
				else
				{
					trajectoryMaterial = null;
					ghostMaterial = null;
				}

				if (isInRange)
				{
					targetState = UnitRangeFeedback.TargetState.OutOfAngle;
					movePathMaterial = null;
				}
				else if (distanceToTarget < minRange)
				{
					targetState = UnitRangeFeedback.TargetState.TooClose;
					movePathMaterial = null;
				}
				else
				{
					targetState = UnitRangeFeedback.TargetState.OutOfRange;
					movePathMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeMovePathMaterial;
				}

				markerMaterial = null;
				isRestricted = false;
			}
			else
			{
				if (areaDecal != null)
				{
					areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalMaterial;
				}

				trajectoryMaterial = null;
				ghostMaterial = null;
				movePathMaterial = null;
				markerMaterial = null;

				if (isInRange)
				{
					targetState = UnitRangeFeedback.TargetState.OutOfAngle;
				}
				else if (distanceToTarget < minRange)
				{
					targetState = UnitRangeFeedback.TargetState.TooClose;
				}
				else
				{
					targetState = UnitRangeFeedback.TargetState.OutOfRange;
				}

				isRestricted = true;
			}

			// Outside buildings the ghost goes to a standoff point on the line from target to
			// unit. Example: target at origin, unit at (100,0,0), fighting range 60 gives a ghost
			// at (60,0,0) on the ground. Inside buildings it stays at the gunner slot.
			if (!unit.IsInBuilding())
			{
				expectedUnitPos = unit.ServerPosition;
				if (targetState != UnitRangeFeedback.TargetState.CanShoot)
				{
					if (targetState == UnitRangeFeedback.TargetState.TooClose)
					{
						expectedUnitPos = TerrainManager.AlignToGroundOrWater(targetPos + (unit.ServerPosition - targetPos).normalized * (float)weapon.MinFightingRange, 0);
					}
					else if (targetState == UnitRangeFeedback.TargetState.OutOfRange)
					{
						expectedUnitPos = TerrainManager.AlignToGroundOrWater(targetPos + (unit.ServerPosition - targetPos).normalized * (float)weapon.FightingRange, 0);
					}
				}
			}

			var diff = targetPos - expectedUnitPos;
			float length = diff.magnitude;
			direction = diff.normalized;

			float muzzleAltitude;
			// Muzzle height by unit kind: towed guns 0.7, other armor 1.8, infantry and vehicles
			// 1.5, everything else 0.
			switch (unit.GetUnitType())
			{
				case UnitType.Armor:
					if (unit.prototype.subtype == Subtype.TowedAntiTank ||
						unit.prototype.subtype == Subtype.TowedArtillery)
					{
						muzzleAltitude = 0.7f;
					}
					else
					{
						muzzleAltitude = 1.8f;
					}
					break;
				case UnitType.Infantry:
				case UnitType.Vehicle:
					muzzleAltitude = 1.5f;
					break;
				default:
					muzzleAltitude = 0;
					break;
			}

			launchPos = expectedUnitPos + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(expectedUnitPos) * muzzleAltitude;

			UpdateDecals(length, maxRange, minRange, weapon.gunnerInfo.elevationMin, weapon.gunnerInfo.elevationMax);

			lastUnitPos = unit.ServerPosition;
			lastTargetPos = targetPos;
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Resizes and places the decal, then rebuilds the trajectory, move path and marker meshes
	/// whose materials are set; all three read the state that the caller has just chosen.
	/// </summary>
	private void UpdateDecals(float shootLength, float maxRange, float minRange, float elevationMin, float elevationMax)
	{
		if (areaDecal != null)
		{
			areaDecal.position = targetPos;
			float targetScatter = weapon.Scatter;
			float targetExtent = Mathf.Max(targetScatter, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius);
			// Fraction of the range band already covered. Example: min 10, max 110, distance 60
			// gives t = 0.5; with min scatter 4 and scatter 12, extent = 8, and with radius 5 the
			// scale is 8/12. t is not clamped above 1.
			float t = Mathf.Max(shootLength - weapon.weaponInfo.minRange, 0) / (maxRange - minRange);

			float minScatter = Mathf.Min(weapon.weaponInfo.minScatter, targetScatter);
			float extent;
			if (isRestricted)
			{
				extent = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius;
				SetAreaDecalEnabled(true);
			}
			else
			{
				extent = Mathf.Max(2, minScatter + t * (targetScatter - minScatter));
				// Unrestricted decals show only when aiming at ground rather than at a unit.
				SetAreaDecalEnabled(targetUnit == null);
			}
			areaDecal.scale = Vector2.one * (extent / targetExtent);
		}

		if (trajectoryMaterial)
		{
			// Uses the first projectile's speed and gravity; CalculateTrajectory supplies vertical
			// speed and effective gravity within the elevation limits.
			ProjectilePrototype desc = weapon.weaponInfo.projectiles[0];
			var trajectoryParams = ServerProjectile.CalculateTrajectory(launchPos,
				targetPos, elevationMin, elevationMax, desc.speed, desc.baseGravity);

			Vec2 dir = direction.normalized;
			// Horizontal velocity uses the x and z of direction at projectile speed, with the
			// computed vertical speed.
			Vector3 speed = new Vector3(dir.x * desc.speed, trajectoryParams.vSpeed, dir.z * desc.speed);

			float precision = 0.05f;
			float maxTime = 30.0f;
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();
			int vertexCount = 0;
			// Samples every 0.05 s for up to 30 s, at most 600 points.
			for (float time = 0; time < maxTime; time += precision)
			{
				var vertexPos = launchPos + (speed * time - Vector3.up * trajectoryParams.gravity * 0.5f * time * time);

				float distanceFromLaunch = Vector3.Distance((Vec2)vertexPos, (Vec2)launchPos);
				float distanceFromTarget = Vector3.Distance((Vec2)targetPos, (Vec2)launchPos);

				// Once a sample reaches the target's horizontal distance it is replaced by
				// targetPos and the loop ends, so the arc finishes exactly on the aim point.
				bool passAboveTarget = distanceFromLaunch < distanceFromTarget;

				if (!passAboveTarget && !passAboveTarget)
				{
					vertexPos = targetPos;
				}

				vertices.Add(vertexPos);

				float distanceToTarget = Vector3.Distance(targetPos, vertexPos);
				float alpha = Mathf.Clamp01((distanceToTarget - 2) * 0.1f);
				alpha *= Mathf.Clamp01((distanceFromLaunch - 2) * 0.1f);
				colors.Add(new Color(1, 1, 1, alpha));

				uvs.Add(new Vector2(0.5f, distanceFromLaunch));
				if (vertexCount > 0)
				{
					indices.Add(vertexCount - 1);
					indices.Add(vertexCount);
				}
				vertexCount++;
				if (!passAboveTarget)
				{
					break;
				}
			}

			trajectoryMesh.Clear();
			trajectoryMesh.SetVertices(vertices);
			trajectoryMesh.SetColors(colors);
			trajectoryMesh.SetUVs(0, uvs);
			trajectoryMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			trajectoryMesh.UploadMeshData(false);
		}

		if (movePathMaterial)
		{
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();

			// Flak draws a vertical drop from the aim center to the surface below; other types
			// draw from the unit to the ghost position, each vertex snapped to ground or water.
			var startPos = type == Type.WarshipFlak ? centerPos : expectedUnitPos;
			var endPos = type == Type.WarshipFlak ? TerrainManager.AlignToGroundOrWater(startPos, 0.1f) : unit.ServerPosition;
			Vector3 diff = startPos - endPos;
			Vector3 direction = diff.normalized;
			float distance = diff.magnitude;

			int vertexCount = 0;
			for (int total = 0; ; ++total)
			{
				float step = total * 1;
				bool breakOut = false;
				if (step > distance)
				{
					breakOut = true;
					step = distance;
				}
				var vertexPos = endPos + direction * step;
				if (type != Type.WarshipFlak)
				{
					vertexPos = TerrainManager.AlignToGroundOrWater(vertexPos, 0.1f);
				}
				vertices.Add(vertexPos);

				float distanceToTarget = Vector3.Distance(startPos, vertexPos);
				float alpha = Mathf.Clamp01((distanceToTarget - 2) * 0.1f);
				alpha *= Mathf.Clamp01((step - 2) * 0.1f);
				colors.Add(new Color(1, 1, 1, alpha));

				uvs.Add(new Vector2(0.5f, step));
				if (vertexCount > 0)
				{
					indices.Add(vertexCount - 1);
					indices.Add(vertexCount);
				}
				vertexCount++;
				if (breakOut)
				{
					break;
				}
			}

			movePathMesh.Clear();
			movePathMesh.SetVertices(vertices);
			movePathMesh.SetColors(colors);
			movePathMesh.SetUVs(0, uvs);
			movePathMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			movePathMesh.UploadMeshData(false);
		}

		if (markerMaterial && markerMesh)
		{
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();

			// Half-size is twice scatter, so the marker is four scatter wide. Example: scatter 5
			// gives a 20-unit square.
			float scale = 2f * weapon.Scatter;
			Vector3 leftDown = centerPos + new Vector3(-1, 0, -1) * scale;
			Vector3 rightDown = centerPos + new Vector3(1, 0, -1) * scale;
			Vector3 rightUp = centerPos + new Vector3(1, 0, 1) * scale;
			Vector3 leftUp = centerPos + new Vector3(-1, 0, 1) * scale;

			vertices.Add(leftDown);
			vertices.Add(rightDown);
			vertices.Add(rightUp);
			vertices.Add(leftUp);

			uvs.Add(Vector2.zero);
			uvs.Add(Vector2.up);
			uvs.Add(new Vector2(1, 1));
			uvs.Add(Vector2.right);

			indices.Add(3);
			indices.Add(2);
			indices.Add(1);
			indices.Add(0);

			markerMesh.Clear();
			markerMesh.SetVertices(vertices);
			markerMesh.SetColors(colors);
			markerMesh.SetUVs(0, uvs);
			markerMesh.SetIndices(indices.ToArray(), MeshTopology.Quads, 0);
			markerMesh.UploadMeshData(false);
		}
	}

	/// <summary>
	/// Graphics.DrawMesh draws for one frame only, so this must run every frame for the pieces to
	/// stay visible; each piece needs its material set.
	/// </summary>
	private void DrawMeshes()
	{
		if (trajectoryMaterial && trajectoryMesh)
        {
			Graphics.DrawMesh(trajectoryMesh, Matrix4x4.identity, trajectoryMaterial, 0, null, 0, materialProperties);
		}

		if (ghostMaterial)
		{
			Ghost.DrawGhost(unit.serverUnit, expectedUnitPos, direction, ghostMaterial, materialProperties);
		}

		if (movePathMaterial && movePathMesh)
		{
			Graphics.DrawMesh(movePathMesh, Matrix4x4.identity, movePathMaterial, 0, null, 0, materialProperties);
		}

		if (markerMaterial && markerMesh)
		{
			Graphics.DrawMesh(markerMesh, Matrix4x4.identity, markerMaterial, 0, null, 0, materialProperties);
		}
	}

	/// <summary>
	/// Why a unit cannot fire from where it stands, or CanShoot when it can.
	/// </summary>
	private enum TargetState
	{
		CanShoot,
		OutOfAngle,
		TooClose,
		OutOfRange
	}

	/// <summary>
	/// Selects the weapon lookup in InitWeapon and the update path in ClientUpdate.
	/// </summary>
	public enum Type
	{
		GroundAttack,
		Attack,
		ACPR,
		ImprovedHE,
		Grenade,
		GrenadeAT,
		SmokeGrenade,
		Panzerfaust,
		ArtilleryStrike,
		SatchelCharge,
		WarshipModule,
		WarshipFlak,
		NavalFighter,
		NavalBomber,
		NavalTorpedoBomber,
	}
}
