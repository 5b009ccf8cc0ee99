/*
 * Gives on-screen feedback while a command is being aimed. It swaps the cursor when the ground
 * under it cannot take the selected units, and it places direction arrows, air-strike and torpedo
 * markers and heavy-gun range cones as decals. It also draws a formation line mesh, places a name
 * label over hovered foreign units and shows mission chatter. UpdateDecals is the per-frame entry
 * point: it clears formationLineMode, picks markers by GameInput's drag mode through the Add*
 * methods, positions them with UpdateDirectionArrows, and ends by reconciling range cones.
 * directionArrows is the shared list of live decals; rangeConeArrowOfHighlightedDeployedHeavyGuns
 * is the subset of them that are cones, which the arrow pass skips.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI> {
	/// <summary>
	/// Builds a terrain flag mask from the selection counts and tests the cursor's terrain
	/// position. On a block it sets a blocking cursor, clears needWatercraftLandingGhosts and
	/// returns true. On false, neither the cursor nor that flag is touched. Example: three selected
	/// units, none of them watercraft or amphibious, give 0 + 0 != 3, so Ground is added; three
	/// watercraft give 3 == 3, so Ground is left out and Water is added.
	/// </summary>
	public bool CheckMapEdgeOrRestrictingSurfaceHit (bool landingCraftCheck, BlockMap.EBlockFlag referenceFlag = BlockMap.EBlockFlag.None) {
		// Infantry restriction is always part of the mask, whatever the selection holds.
		referenceFlag |= BlockMap.EBlockFlag.RestrictInfantry;
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.UnloadToPoint) {
			// For an unload check the counts are overwritten to stand for a single vehicle, and
			// these fields stay changed after the call.
			if (landingCraftCheck) {
				selectedVehicleCount = 1;
				selectedArmorCount = selectedAmphibianCount = selectedWatercraftCount = 0;
				needWatercraftLandingGhosts = true;
			}
		}
		if (selectedVehicleCount > 0) {
			referenceFlag |= BlockMap.EBlockFlag.RestrictVehicle;
		}
		if (selectedArmorCount > 0) {
			referenceFlag |= BlockMap.EBlockFlag.RestrictArmored;
		}
		// Ground is required unless every selected unit is a watercraft or an amphibian.
		if (selectedWatercraftCount + selectedAmphibianCount != selectedUnitCount) {
			referenceFlag |= BlockMap.EBlockFlag.Ground;
		}
		if (selectedWatercraftCount > 0) {
			referenceFlag |= BlockMap.EBlockFlag.Water;
		}
		bool blockedForSelection = !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsSurfaceWalkable(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, referenceFlag);
		// An infantry-only test runs on the same spot, so that a spot blocked only for vehicles
		// can be told apart below.
		bool blockedForInfantry = !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsSurfaceWalkable(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, BlockMap.EBlockFlag.RestrictInfantry);
		// On naval levels the surface mask is not consulted at all; only the map edge or the area
		// outside the map blocks.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel) {
			if (MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || MonoBehaviourSingleton<GameInput>.instance.mapOuterHit) {
				SetCursor(InGameUI.CursorState.Block);
				needWatercraftLandingGhosts = false;
				return true;
			}
		} else {
			// Mixed selections get the vehicle-specific cursor when infantry could stand here but
			// the vehicles or armor in the selection could not.
			if (!blockedForInfantry && blockedForSelection && selectedInfantryUnitCount > 0 && (selectedVehicleCount > 0 || selectedArmorCount > 0)) {
				SetCursor(InGameUI.CursorState.BlockVehicle);
				needWatercraftLandingGhosts = false;
				return true;
			}
			if (MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || blockedForSelection) {
				SetCursor(InGameUI.CursorState.Block);
				needWatercraftLandingGhosts = false;
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// A null target counts as reinforcable.
	/// </summary>
	private bool CanReinforce (Unit targetUnit) {
			return targetUnit == null ||targetUnit.prototype.IsReinforcable();
	}
	/// <summary>
	/// Runs only in multiplayer. It hides the label when nothing is hovered or the unit is own or
	/// neutral, so only allied and enemy units get a name.
	/// </summary>
	private void UpdatePlayerNameLabel () {
		if (!Multiplayer.instance.IsMultiplayerGame) {
			return;
		}
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
		if (!targetUnit) {
			playerNameLabel.SetActive(value: false);
			return;
		}
		Unit.UnitAlignment unitAlignment = targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		if (unitAlignment == Unit.UnitAlignment.Own || unitAlignment == Unit.UnitAlignment.Neutral) {
			playerNameLabel.SetActive(value: false);
			return;
		}
		// In developer mode, units of a skirmish AI group show that group's debug tooltip in place
		// of the player name.
		if (MetaGameSingleton<PlayerProfile>.instance.isDeveloperMode && targetUnit.unitGroup != null && targetUnit.unitGroup.IsSkirmishAI()) {
			playerNameText.text = targetUnit.unitGroup.GetDebugUnitTooltip(targetUnit);
		} else {
			playerNameText.text = Multiplayer.instance.GetPlayerOrComputerName(targetUnit.state.player);
		}
		Vector2 labelPosition = RectTransformUtility.WorldToScreenPoint(CameraControl.main, targetUnit.ServerPosition);
		Vector2 labelOffset;
		if (targetUnit.prototype.type == UnitType.Infantry) {
			labelOffset = FeedbackPrototype.instance.ui.infantryPlayerNameLabelOffset;
		} else if (targetUnit.IsBuilding()) {
			labelOffset = FeedbackPrototype.instance.ui.buildingPlayerNameLabelOffset;
		} else {
			labelOffset = FeedbackPrototype.instance.ui.vehiclePlayerNameLabelOffset;
		}
		// Offsets are authored for a 1080-pixel-high screen. At a 720-pixel camera the scale is
		// 0.667, so an offset of (0, 30) becomes (0, 20).
		float heightScale = (float)CameraControl.main.pixelHeight / 1080f;
		labelPosition += labelOffset * heightScale;
		playerNameLabel.transform.position = labelPosition;
		playerNameLabel.SetActive(value: true);
	}

	/// <summary>
	/// Positions and rotates every arrow for this frame. When a formation line is wanted but no
	/// arrows exist yet, it only draws the line. A negative maxLineLength lets
	/// DrawFormationDirectionLine use the maximum formation drag length.
	/// </summary>
	private void UpdateDirectionArrows (float dir, float maxLineLength = -1f) {
		if (formationLineMode != 0 && directionArrows.Count <= 0) {
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				// In controller mode the line runs from the cursor along the left stick, rotated
				// into world space by the camera yaw, for the full maximum drag length; with a
				// mouse it runs from the drag start to the cursor.
				Vector3 stickDir = Kite.Vec2.Rotate(MonoBehaviourSingleton<Controller>.instance.lStickDir, MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
				DrawFormationDirectionLine(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos + MovementGroup.GetMaximumFormationDragLength() * stickDir, maxLineLength);
			} else {
				DrawFormationDirectionLine(MonoBehaviourSingleton<GameInput>.instance.terrainStartPos, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, maxLineLength);
			}
		} else {
			for (int arrowIndex = 0, count = directionArrows.Count; arrowIndex < count; arrowIndex++) {
				InGameUI.DirectionArrow directionArrow = directionArrows[arrowIndex];
				// Range cones are skipped here; their placement is done by
				// UpdateRangeConeOfHighlightedDeployedHeavyGuns.
				if (rangeConeArrowOfHighlightedDeployedHeavyGuns.Contains(directionArrow)) {
					continue;
				}
				bool isCommandAttackTurnWithDir = false;
				Vector3 lineStart, lineEnd;
				if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
					isCommandAttackTurnWithDir = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir;
					Vector3 stickDir = Kite.Vec2.Rotate(MonoBehaviourSingleton<Controller>.instance.lStickDir, MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
					lineStart = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
					lineEnd = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos + MovementGroup.GetMaximumFormationDragLength() * stickDir;
				} else {
					lineStart = MonoBehaviourSingleton<GameInput>.instance.terrainStartPos;
					lineEnd = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
				}
				directionArrow.marker.position = GetDirectionArrowMarkerPosition(directionArrows[arrowIndex], isCommandAttackTurnWithDir);
				if (formationLineMode != 0) {
					DrawFormationDirectionLine(lineStart, lineEnd, maxLineLength);
				}
				if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.LaunchTorpedoes) {
					// Uses the first module whose first gunner's first projectile is a torpedo. If
					// no module qualifies, the marker keeps its previous rotation.
					for (int i = 0, moduleCount = directionArrow.owner.prototype.moduleMap.Length; i < moduleCount; i++) {
						UnitPrototype up = directionArrow.owner.prototype.moduleMap[i].module;
						if (up.gunners.Length == 0 || up.gunners[0].weapon.projectiles.Length == 0 || up.gunners[0].weapon.projectiles[0].ammo != AmmoType.Torpedo) {
							continue;
						}
						// The wanted direction is made relative to the ship, clamped to the
						// gunner's limits, then made absolute again. With dir 90° and yaw 30° the
						// relative angle is 60°; if the limits cut that to 45°, the marker points
						// at 75°.
						Kite.Angle angle = Kite.Angle.FromDegrees(dir) - directionArrow.owner.ServerYaw;
						Gunner.ClampAngleToLimitsWithExclusion(ref angle, up.gunners[0].properties);
						directionArrow.marker.rotation = directionArrow.owner.ServerYaw + angle;
						break;
					}
				} else {
					directionArrow.marker.rotation = Kite.Angle.FromDegrees(dir);
				}
			}
		}
	}

	/// <summary>
	/// Shows a range cone for each deployed heavy gun, found here as a vehicle carrying heavy-gun
	/// cargo. A cone is shown while Alt is held or the gun is highlighted, the gun is visible to
	/// the local player and it has a crew. Cones whose gun no longer qualifies are removed.
	/// </summary>
	private void UpdateRangeConeOfHighlightedDeployedHeavyGuns () {
		HashSet<Unit> highlightedHeavyGuns = new HashSet<Unit>();
		List<Unit> deployedMGUnits = (from u in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits
			where u.IsVehicle() && u.state.cargos.Count > 0 && u.state.cargos.Exists((ResourceAmount ra) => ra.heavyGun != HeavyGunType.None)
			select u).ToList();
		foreach (Unit deployedMGUnit in deployedMGUnits) {
			// The first crew unit, or null when there is none; a gun without crew never shows a
			// cone.
			Unit crew = ((deployedMGUnit.GetCrewUnits().Count <= 0) ? null : deployedMGUnit.GetCrewUnits()[0]);
			bool showCone = (MonoBehaviourSingleton<GameInput>.instance.altKeyPressed || deployedMGUnit.isHighlighted) && deployedMGUnit.IsVisibleByLocalPlayer() && crew != null;
			// Both lookups search the whole list, not this gun's markers. So a new cone is added
			// only while no cone of either material exists anywhere.
			DirectionArrow directionArrow = directionArrows.Find((DirectionArrow element) => element.marker.material == heavyGunRangeConeMarker);
			DirectionArrow enemyDirectionArrow = directionArrows.Find((DirectionArrow element) => element.marker.material == heavyGunEnemyRangeConeMarker);
			if (showCone) {
				highlightedHeavyGuns.Add(deployedMGUnit);
				if (directionArrow == null && enemyDirectionArrow == null) {
					// AddRangeConeMarkerToHeavyGun can return null; a null entry stored here is
					// dropped by the cleanup loop below.
					directionArrow = AddRangeConeMarkerToHeavyGun(crew);
					rangeConeArrowOfHighlightedDeployedHeavyGuns.Add(directionArrow);
				}
			}
		}
		// Every owned marker that is not a range cone is snapped onto its owner's position and yaw.
		// This runs after UpdateDirectionArrows, so it overrides the cursor-driven placement; an
		// unowned marker (an air strike being aimed) stays where the cursor put it.
		foreach (DirectionArrow item in directionArrows.Where((DirectionArrow element) => element.owner != null && element.marker.material != heavyGunEnemyRangeConeMarker && element.marker.material != heavyGunRangeConeMarker)) {
			item.marker.position = item.owner.ServerPosition;
			item.marker.rotation = item.owner.ServerYaw;
		}
		// Walks backwards so RemoveAt does not shift unvisited entries.
		for (int coneIndex = rangeConeArrowOfHighlightedDeployedHeavyGuns.Count - 1; coneIndex >= 0; coneIndex--) {
			DirectionArrow coneArrow = rangeConeArrowOfHighlightedDeployedHeavyGuns[coneIndex];
			if (coneArrow == null) {
				rangeConeArrowOfHighlightedDeployedHeavyGuns.RemoveAt(coneIndex);
				continue;
			}
			// A cone's owner is the crew's ownerUnit. It survives only if that unit is alive and
			// was added to this frame's highlighted set.
			if (coneArrow.owner == null || coneArrow.owner.serverUnit.IsDeadOrDestroyed || !highlightedHeavyGuns.Contains(coneArrow.owner)) {
				rangeConeArrowOfHighlightedDeployedHeavyGuns.RemoveAt(coneIndex);
				directionArrows.Remove(coneArrow);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(coneArrow.marker);
			}
		}
	}
	/// <summary>
	/// Priority order: first a heavy-gun ghost position while DeployHeavyGun is selected, then the
	/// owner's position, then a cursor position. In mouse mode the result is also written into the
	/// marker.
	/// </summary>
	private Kite.Vec2 GetDirectionArrowMarkerPosition (DirectionArrow arrow, bool isCommandAttackTurnWithDir = false) {
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun && heavyMGGhostPositions.ContainsKey(arrow.owner.serverUnit)) {
			return heavyMGGhostPositions[arrow.owner.serverUnit];
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			// With no owner, controller mode uses the drag start during an
			// attack-turn-with-direction, otherwise the current cursor.
			return arrow.owner ? arrow.owner.ServerPosition : (isCommandAttackTurnWithDir ? MonoBehaviourSingleton<GameInput>.instance.terrainStartPos : MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
		}
		return arrow.marker.position = (arrow.owner ? arrow.owner.ServerPosition : MonoBehaviourSingleton<GameInput>.instance.terrainStartPos);
	}
	/// <summary>
	/// Builds the formation line as a Lines-topology mesh with one vertex per world unit along the
	/// direction. It is capped at maxLength, and a last vertex sits exactly at the capped end.
	/// Example: a 5.5-unit line gives vertices at 0, 1, 2, 3, 4, 5 and 5.5, that is 7 vertices and
	/// 6 segments (12 indices). A zero-length drag gives two vertices at the start point.
	/// </summary>
	private void DrawFormationDirectionLine (Vector3 startPos, Vector3 targetPos, float maxLength = -1f) {
		// Nothing is drawn until AddDirectionArrow has created the mesh and a line material is
		// assigned.
		if (!(formationLineMaterial == null) && !(formationLineMesh == null)) {
			if (maxLength < 0f) {
				maxLength = MovementGroup.GetMaximumFormationDragLength();
			}
			// Reverse mode swaps the endpoints, so the line and its fades run from the target back
			// to the start.
			Vector3 from = ((formationLineMode != FormationLineMode.Reverse) ? startPos : targetPos);
			Vector3 to = ((formationLineMode != FormationLineMode.Reverse) ? targetPos : startPos);
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();
			Vector3 toTarget = to - from;
			Vector3 normalized = toTarget.normalized;
			float lineLength = Mathf.Min(toTarget.magnitude, maxLength);
			int vertexIndex = 0;
			while (true) {
				float distanceFromStart = (float)vertexIndex * 1f;
				bool isLastVertex = false;
				if (distanceFromStart > lineLength) {
					isLastVertex = true;
					distanceFromStart = lineLength;
				}
				// Each vertex is dropped onto the ground or water surface with a 0.1 offset, so
				// the line follows the terrain.
				Vector3 vertex = TerrainManager.AlignToGroundOrWater(from + normalized * distanceFromStart, 0.1f);
				vertices.Add(vertex);
				float distanceToTarget = Vector3.Distance(to, vertex);
				// Alpha is 0 within 1 unit of `to` and reaches 1 at 11 units away; the next line
				// gives 0 up to 2 units from the start and 1 from 12 units. The fade is measured
				// to `to`, not to the capped end, so a capped line may not fade at its far end.
				float a = Mathf.Clamp01((distanceToTarget - 1f) * 0.1f);
				a *= Mathf.Clamp01((distanceFromStart - 2f) * 0.1f);
				colors.Add(new Color(1f, 1f, 1f, a));
				// u stays at 0.5 and v is the distance from the start in world units.
				uvs.Add(new Vector2(0.5f, distanceFromStart));
				if (vertexIndex > 0) {
					indices.Add(vertexIndex - 1);
					indices.Add(vertexIndex);
				}
				if (isLastVertex) {
					break;
				}
				vertexIndex++;
			}
			formationLineMesh.Clear();
			formationLineMesh.SetVertices(vertices);
			formationLineMesh.SetColors(colors);
			formationLineMesh.SetUVs(0, uvs);
			formationLineMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			formationLineMesh.UploadMeshData(markNoLongerReadable: false);
			// Graphics.DrawMesh renders only for the current frame, so the line disappears unless
			// this is called again next frame.
			Graphics.DrawMesh(formationLineMesh, Matrix4x4.identity, formationLineMaterial, 0, null, 0, materialProperties);
		}
	}

	private void UpdateDecals () {
		// Cleared every frame, so the line shows only while a case below sets Normal.
		formationLineMode = FormationLineMode.None;
		switch (MonoBehaviourSingleton<GameInput>.instance.dragMode) {
		case GameInput.DragMode.Command: {
			bool showMarker = false;
			// COUNT marks that no aircraft type was chosen.
			AircraftType aircraftType = AircraftType.COUNT;
			if (!MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit) {
				UnitCommandType selectedCommand = MonoBehaviourSingleton<GameInput>.instance.selectedCommand;
				if (selectedCommand == UnitCommandType.CallParatroopers) {
					aircraftType = AircraftType.ParatrooperPlane;
					// Paratroopers, tactical bombers, recon and heavy bombers get no marker while
					// the cursor is inside a cave; the torpedo bomber ignores caves.
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
				} else if (selectedCommand == UnitCommandType.DeployTorpedoBomber) {
					aircraftType = AircraftType.NavalTorpedoBomber;
					showMarker = true;
				} else if (selectedCommand == UnitCommandType.CallTacBomber) {
					aircraftType = AircraftType.TacBomber;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
				} else if (selectedCommand == UnitCommandType.CallRecon) {
					aircraftType = AircraftType.Recon;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
				} else if (selectedCommand == UnitCommandType.CallHeavyBomber) {
					aircraftType = AircraftType.HeavyBomber;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
				} else if (selectedCommand == UnitCommandType.AttackMoveToPointWithDir || selectedCommand == UnitCommandType.DeployHeavyGun) {
					showMarker = true;
				}
			}
			if (showMarker) {
				if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun) {
					UpdateHeavyGunDeploymentArrows();
				} else {
					AddAirStrikeMarker(aircraftType, null);
					if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber) {
						// The torpedo bomber's markers are turned only until a drag starts.
						if (!MonoBehaviourSingleton<GameInput>.instance.dragStarted) {
							UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
						}
					} else if (aircraftType != AircraftType.COUNT) {
						UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
					}
					// Air-strike markers have no owner, so the cone pass leaves them at the
					// cursor.
					for (int i = 0, count = directionArrows.Count; i < count; i++) {
						directionArrows[i].marker.position = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
					}
				}
			} else if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.LaunchTorpedoes) {
				// Torpedo markers are created once, one per selected unit with torpedo ammo and
				// sized to its launch range. Because each has an owner, it is snapped onto its
				// ship.
				if (directionArrows.Count == 0) {
					foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
						if (selectedClientUnit.state.resources.ammoTorpedo > 0) {
							AddAirStrikeMarker(torpedoLaunchMarker, selectedClientUnit, selectedClientUnit.GetTorpedoLaunchMaxRange(), ignoreTextureSize: true);
						}
					}
				}
				UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
			} else {
				ResetDirectionArrows();
			}
			break;
		}
		case GameInput.DragMode.CommandAttackTurn:
		case GameInput.DragMode.CommandAttackTurnWithDir: {
			// -1 means the default maximum drag length.
			float maxLineLength = -1f;
			if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun) {
				UpdateHeavyGunDeploymentArrows();
			} else {
				if (!UnitCommand.IsAirSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) && !UnitCommand.IsNavalDeployCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand)) {
					AddDirectionArrow(UnitCommand.IsArtillerySupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand));
					formationLineMode = FormationLineMode.Normal;
				} else if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployBomber || MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployFighter) {
					// Bombers and fighters show no arrows while turning; the break leaves the
					// switch but still reaches the cone pass.
					ResetDirectionArrows();
					break;
				}
				float commandDirectionForCommandAttackTurn = MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn();
				UpdateDirectionArrows(commandDirectionForCommandAttackTurn, maxLineLength);
			}
			break;
		}
		case GameInput.DragMode.CommandTurn:
		case GameInput.DragMode.CommandMoveTurn: {
			// No arrow or line while every target unit is being towed or rescue-towed.
			if (!UnitCommand.IsAirSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) && !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed()) {
				AddDirectionArrow(UnitCommand.IsArtillerySupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand));
				formationLineMode = FormationLineMode.Normal;
			}
			float commandDirection = MonoBehaviourSingleton<GameInput>.instance.GetCommandDirection();
			UpdateDirectionArrows(commandDirection);
			break;
		}
		default:
			ResetDirectionArrows();
			break;
		}
		// This runs after every drag mode, including the reset, so range cones that
		// ResetDirectionArrows removed are recreated by this pass.
		UpdateRangeConeOfHighlightedDeployedHeavyGuns();
	}
	/// <summary>
	/// While a heavy gun is being placed, a range cone is created once for each selected unit
	/// carrying a heavy gun. Creation waits until the list is empty and the pointer is not over UI.
	/// The cones are then turned to the deploy direction.
	/// </summary>
	private void UpdateHeavyGunDeploymentArrows () {
		float heavyMGDeployDirection = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
		if (directionArrows.Count == 0 && !CheckUIHit()) {
			IEnumerable<Unit> enumerable = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Where((Unit u) => u.serverUnit.state.resources.heavyGun != HeavyGunType.None);
			foreach (Unit item in enumerable) {
				AddRangeConeMarkerToHeavyGunCrew(item);
			}
		}
		UpdateDirectionArrows(heavyMGDeployDirection);
	}
	/// <summary>
	/// The cone is owned by the carrying unit itself; its radius is the max range of the first
	/// gunner of the prototype that would be deployed. Returns null if there is no deployer or
	/// prototype.
	/// </summary>
	private DirectionArrow AddRangeConeMarkerToHeavyGunCrew (Unit unit) {
		ServerHeavyGunDeployer serverHeavyGunDeployer = unit.serverUnit.TryGetHeavyGunDeployerWeapon();
		if (serverHeavyGunDeployer == null || serverHeavyGunDeployer.GetDeployableUnitPrototype() == null) {
			return null;
		}
		float maxRange = serverHeavyGunDeployer.GetDeployableUnitPrototype().gunners[0].weapon.maxRange;
		return AddRangeConeMarker(GetRangeConeMarkerMaterialByAlignment(unit), unit, maxRange, ignoreTextureSize: true);
	}

	/// <summary>
	/// Same as the crew variant, except that the cone is owned by the unit's ownerUnit.
	/// </summary>
	private DirectionArrow AddRangeConeMarkerToHeavyGun (Unit unit) {
		ServerHeavyGunDeployer serverHeavyGunDeployer = unit.serverUnit.TryGetHeavyGunDeployerWeapon();
		if (serverHeavyGunDeployer == null || serverHeavyGunDeployer.GetDeployableUnitPrototype() == null) {
			return null;
		}
		float maxRange = serverHeavyGunDeployer.GetDeployableUnitPrototype().gunners[0].weapon.maxRange;
		return AddRangeConeMarker(GetRangeConeMarkerMaterialByAlignment(unit), unit.ownerUnit, maxRange, ignoreTextureSize: true);
	}
	/// <summary>
	/// Own and allied units get the friendly cone material; every other alignment, neutral
	/// included, gets the enemy one.
	/// </summary>
	private Material GetRangeConeMarkerMaterialByAlignment (Unit unit) {
		Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		return (unitAlignment != Unit.UnitAlignment.Allied && unitAlignment != Unit.UnitAlignment.Own) ? heavyGunEnemyRangeConeMarker : heavyGunRangeConeMarker;
	}
	/// <summary>
	/// The default arrow angle is -90 degrees.
	/// </summary>
	private void AddDirectionArrow (bool hiddenCenter) {
		AddDirectionArrow(hiddenCenter, Kite.Angle.FromDegrees(-90f));
	}
	/// <summary>
	/// The primary arrow is created only when the center is not hidden and no marker exists yet.
	/// The line mesh and property block are still prepared when the arrow is skipped.
	/// </summary>
	private void AddDirectionArrow (bool hiddenCenter, Kite.Angle angle) {
		if (!hiddenCenter && directionArrows.Count == 0) {
			ghostFormationMode = MovementGroup.FormationMode.None;
			primaryDirectionArrow = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(directionArrowMaterial, Kite.Vec2.zero, angle, hiddenCenter ? 0.0001f : 2.5f, false, 120f);
			directionArrows.Add(new DirectionArrow(primaryDirectionArrow));
		}
		// The mesh is made on the first call and reused; a new property block is made on every call.
		if (formationLineMesh == null) {
			formationLineMesh = new Mesh();
			formationLineMesh.name = "FormationLineMesh";
		}
		materialProperties = new MaterialPropertyBlock();
		materialProperties.SetFloat("_Alpha", 1f);
	}
	/// <summary>
	/// Adds the aircraft type's marker and its first stage marker, if any. This happens only into
	/// an empty list, or when an owner is given. It also hides the beacons of selected aircraft,
	/// which ResetDirectionArrows shows again.
	/// </summary>
	private void AddAirStrikeMarker (AircraftType aircraftType, Unit owner) {
		if (directionArrows.Count == 0 || (bool)owner) {
			foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
				if (selectedClientUnit.GetUnitType() == UnitType.Aircraft) {
					((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(show: false);
				}
			}
			if (airStrikeMarkers[(int)aircraftType].marker != null) {
				Decal2 item = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(airStrikeMarkers[(int)aircraftType].marker, 4.3f);
				directionArrows.Add(new DirectionArrow(item, owner));
				if (airStrikeMarkers[(int)aircraftType].stageMarkers != null && airStrikeMarkers[(int)aircraftType].stageMarkers.Length > 0) {
					item = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(airStrikeMarkers[(int)aircraftType].stageMarkers[0], 4.3f);
					directionArrows.Add(new DirectionArrow(item, owner));
				}
			}
		}
	}
	/// <summary>
	/// Refuses an unowned marker when markers already exist, returning null; owned markers are
	/// always added.
	/// </summary>
	private DirectionArrow AddRangeConeMarker (Material markerMaterial, Unit owner, float baseScale = 4.3f, bool ignoreTextureSize = false) {
		if (directionArrows.Count != 0 && !owner) {
			return null;
		}
		Decal2 decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(markerMaterial, baseScale, ignoreTextureSize);
		DirectionArrow item = new DirectionArrow(decal, owner);
		directionArrows.Add(item);
		return item;
	}
	/// <summary>
	/// Takes the marker set directly with a caller-chosen scale; the stage marker uses the same
	/// scale but the CreateDecal defaults.
	/// </summary>
	private void AddAirStrikeMarker (AircraftMarker aircraftMarker, Unit owner, float baseScale = 4.3f, bool ignoreTextureSize = false) {
		if (directionArrows.Count == 0 || (bool)owner) {
			foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
				if (selectedClientUnit.GetUnitType() == UnitType.Aircraft) {
					((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(show: false);
				}
			}
			if (aircraftMarker.marker != null) {
				Decal2 decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(aircraftMarker.marker, baseScale, ignoreTextureSize, 120f, false, true, !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel);
				directionArrows.Add(new DirectionArrow(decal, owner));
				if (aircraftMarker.stageMarkers != null && aircraftMarker.stageMarkers.Length > 0) {
					decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(aircraftMarker.stageMarkers[0], baseScale);
					directionArrows.Add(new DirectionArrow(decal, owner));
				}
			}
		}
	}
	/// <summary>
	/// Sets the flag and puts the cursor back to default.
	/// </summary>
	internal void DisableCursorUpdate () {
		isUpdateDisabled = true;
		SetCursor(InGameUI.CursorState.Default);
	}
	/// <summary>
	/// Removes every decal and empties both lists. Aircraft beacons are shown again on each call,
	/// even when no markers existed.
	/// </summary>
	internal void ResetDirectionArrows () {
		if (directionArrows.Count > 0) {
			foreach (DirectionArrow directionArrow in directionArrows) {
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(directionArrow.marker);
			}
			directionArrows.Clear();
			rangeConeArrowOfHighlightedDeployedHeavyGuns.Clear();
		}
		foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
			if (selectedClientUnit.GetUnitType() == UnitType.Aircraft) {
				((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(show: true);
			}
		}
	}

	/// <summary>
	/// Does nothing without a Localization instance. Otherwise it stores the chatter's values, and
	/// starts it at once only when preDelay is exactly zero.
	/// </summary>
	internal void MissionChatter (Portrait portrait, string vo, MissionVoiceMode mode, float preDelay, bool lastChatter, float postDelay) {
		if (!MonoBehaviourSingleton<Localization>.instance) {
			return;
		}
		this.portrait = portrait;
		this.vo = vo;
		chatterMode = mode;
		this.preDelay = preDelay;
		this.lastChatter = lastChatter;
		this.postDelay = postDelay;
		if (preDelay == 0f) {
			StartMissionChatter();
		}
	}
	/// <summary>
	/// Plays the voice line with the stored chatterMode, with no panel, text or timer.
	/// </summary>
	internal void OnShout (string vo, MissionVoiceMode mode) {
		MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(vo, chatterMode);
	}
	private void StartMissionChatter () {
		// A chatter still running only logs an error, and only outside autotest; the new one
		// replaces it anyway.
		if (missionChatterTimer > 0f && !MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled) {
			Debug.LogError("StartMissionChatter: Still running");
		}
		preDelay = 0f;
		// Loads the sprite by the portrait's string form from Resources.
		Sprite sprite = Resources.Load<Sprite>("UI/Portraits/" + portrait);
		missionChatterPanel.transform.Find("Hero").GetComponent<Image>().sprite = sprite;
		// With chatter disabled in settings, the panel stays hidden, but its text and the voice
		// are still set.
		if (GameplaySettings.missionChattersEnabled) {
			missionChatterPanel.SetActive(value: true);
		}
		string localizedText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(vo);
		missionChatterPanel.transform.Find("Text").GetComponent<Text>().text = localizedText;
		// The timer is the voice length plus postDelay. A zero voice length falls back to 3
		// seconds: with postDelay 1 the timer is 4, while a 2.5-second voice gives 3.5.
		missionChatterTimer = MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(vo, chatterMode) + postDelay;
		if (missionChatterTimer == postDelay) {
			missionChatterTimer = 3f + postDelay;
		}
	}
}
