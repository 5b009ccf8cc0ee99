/*
 * Runs the command feedback and HUD button side of the InGameUI singleton. Issued commands become
 * timed ghost previews through AddGhost, which UpdateGhost ages each frame alongside a live
 * preview of the command being dragged. InsertQueuedGroupCommand and the two Remove methods
 * maintain groupCommandQueueFeedbacks, which UpdateGroupCommandQueueFeedback turns into decals and
 * a ground line mesh drawn by DrawGroupCommandQueueLines. The rest handles support-arrival
 * flashes, prestige, pause state, menu and ping buttons, the multiplayer status panel, and leaving
 * a game through coroutines that wait frames or real-time seconds before disconnecting.
 */
using Kite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngineEditMode;
using Object = UnityEngine.Object;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{

    /// <summary>
    /// Only move, turn and heavy gun deploy commands get a ghost; every other command type returns
    /// at once. The fields are copied into a new UnitCommand, so the queued command itself is not
    /// passed to ghost creation. Each resulting MovementGroup is wrapped in a GhostInfo and
    /// appended to ghostInfos, where UpdateGhost counts down its lifetime, fades it and removes it.
    /// </summary>
    internal void AddGhost(CommandQueue.Command command) {
		if (command.commandType != UnitCommandType.MoveToPoint
			&& command.commandType != UnitCommandType.MoveToPointWithDir
			&& command.commandType != UnitCommandType.AttackMoveToPoint
			&& command.commandType != UnitCommandType.AttackMoveToPointWithDir
			&& command.commandType != UnitCommandType.BackMoveToPoint
            && command.commandType != UnitCommandType.TurnToDir
            && command.commandType != UnitCommandType.TurnToDirInPlace
            && command.commandType != UnitCommandType.DeployHeavyGun)
        {
			return;
        }

		UnitCommand atomicClone = new UnitCommand(command.commandType);
		atomicClone.targetPoint = command.targetPoint;
		atomicClone.inputReleasePoint = command.inputReleasePoint;
		atomicClone.intParam = command.intParam;
		atomicClone.direction = command.direction;
		// Matches the live preview in UpdateGhost, which also sets ForceReverse for
		// BackMoveToPoint.
		if(command.commandType == UnitCommandType.BackMoveToPoint)
        {
			atomicClone.reverseMode = ReverseMode.ForceReverse;
        }

        // A turn is previewed per unit as a MoveToPointWithDir to the unit's own current position.
        // The facing is the angle from that position toward the command's target point, so each
        // unit turns on the spot in the preview.
        if (command.commandType == UnitCommandType.TurnToDir)
        {
            foreach (int unitIndex in command.unitIndices)
            {
                // A new list is made for each unit, so each CreateGhosts call covers only that one
                // unit.
                var unitList = new List<int>();
                ServerUnit unit;
                // Indices missing from unitsByIndex are skipped and get no ghost.
                if(MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIndex, out unit) && unit != null) {
                    if(unit != null) {
                        unitList.Add(unitIndex);
                    }

                    atomicClone = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                    atomicClone.targetPoint = unit.ServerPosition;
                    atomicClone.direction = Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;

                    MovementGroup group = MovementGroup.CreateGhosts(unitList, atomicClone, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
                    ghostInfos.Add(new GhostInfo(group));
                }
            }
        }
        else
        {
            // Every other ghostable type makes one group for all the command's units, so the
            // formation is laid out together.
            MovementGroup group = MovementGroup.CreateGhosts(command.unitIndices, atomicClone, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
            ghostInfos.Add(new GhostInfo(group));
        }
    }

	/// <summary>
	/// Previews an UnloadToPoint at the cursor for every selected unit, using LandingGroup instead
	/// of MovementGroup. The ghost is shown once at full strength and is not stored in ghostInfos.
	/// </summary>
	private void DrawWatercraftLandingGhotsts() {
		UnitCommand atomicClone = new UnitCommand(UnitCommandType.UnloadToPoint);
		atomicClone.targetPoint = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		List<ServerUnit> serverUnits = new List<ServerUnit>();
		foreach (Unit item in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			serverUnits.Add(item.serverUnit);
		}
		MovementGroup movementGroup = LandingGroup.CreateLandingGhosts(serverUnits, atomicClone, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
		movementGroup.ShowGhostMembers(1f);
	}

	/// <summary>
	/// The order of steps matters. One-shot landing ghosts and static ghosts come first, then the
	/// foxhole preview for DigIn. After that the method stops early when there is no ghost block
	/// map, or when an external support or naval deploy command is selected. Only then are the
	/// timed ghosts aged and the live command preview built. The live preview is not stored; it is
	/// rebuilt on every call.
	/// </summary>
	void UpdateGhost()
	{
		// The flag is cleared right after drawing, so landing ghosts appear only on calls where it
		// has been set again.
		if(needWatercraftLandingGhosts) {
            DrawWatercraftLandingGhotsts();
            needWatercraftLandingGhosts = false;
		}

        commandGhostHandler.ProcessStaticGhostByCommand();

        if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DigIn &&
           CanDig())
        {
            Ghost.DrawGhost(DamageSystemPrototype.instance.deployableFoxholePrototype, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, 0f, ghostMaterial);
		}

		// The timed ghosts and the live preview below both need blockMapForGhost, so neither runs
		// without it.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost == null)
			return;
		if (UnitCommand.IsExternalSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) || UnitCommand.IsNavalDeployCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand))
			return;

		// Draw all ghosts, but only if the time is not zero yet
		for (int i = ghostInfos.Count-1; i >= 0; --i)
		{
			// The loop runs backwards so RemoveAt does not skip the entry that moves into the
			// freed slot.
			GhostInfo ghostInfo = ghostInfos[i];
			// Unscaled time keeps ghosts fading while the game is paused or slowed.
			ghostInfo.lifeTime -= Time.unscaledDeltaTime;
			if(ghostInfo.lifeTime < 0f) {
				ghostInfos.RemoveAt(i);
			}
            else {
				// Blink effect
				ghostInfo.group.ShowGhostMembers(ghostInfo.lifeTime / 0.5f);
            }
        }

		// Update current command ghost (move, attack, - no ghosts for patrol)
		bool showAttackMoveGhosts = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandMoveTurn
                                    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandTurn
            					    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir;

        // Drive ghosts are used for a plain Command drag while TurnToDir is selected.
        bool showDriveGhosts = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command
                               && MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.TurnToDir;

		// The naval preview depends only on Alt being held on a naval level, not on the drag mode.
		bool showNavalDriveGhost = MonoBehaviourSingleton<GameInput>.instance.altKeyPressed
								   && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel;

		// Heavy gun deploy ghosts are skipped whenever CheckUIHit reports a hit.
		bool showHeavyMGghosts = !CheckUIHit() && MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun;

		// Exception show ghosts but only once if only one unit was selected and a direct move is issued:
		if (cursorState != CursorState.Move
			&& !showAttackMoveGhosts
			&& !showDriveGhosts
			&& !showNavalDriveGhost
			&& !showHeavyMGghosts)
		{
			// With no preview mode active, nothing is drawn unless the cursor is in its Move
			// state.
			return;
		}

        // But if the target unit is an enemy unit, we don't want to show a ghost of the unit, but to draw the strikepoint line
        if(cursorState == CursorState.Move
           && MonoBehaviourSingleton<GameInput>.instance.targetUnit != null
           && !showHeavyMGghosts)
        {
            return;
        }

        // The profiler sample covers only the work for the live preview.
        profileGhost.Begin();
				
		// Previews default to a plain move; only BackMoveToPoint keeps its own type, so the ghost
		// can reverse.
		UnitCommandType commandType = UnitCommandType.MoveToPoint;
		if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.BackMoveToPoint) {
			commandType = UnitCommandType.BackMoveToPoint;
		}

		List<ServerUnit> serverUnits = new List<ServerUnit>();
		foreach (var item in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			serverUnits.Add(item.serverUnit);
		}			
			
		Vector3 position = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		float direction = 0f;
		// With a mouse, the formation is anchored where the drag started and the cursor gives the
		// facing. In controller mode the anchor stays at the current cursor position. In both
		// cases the preview becomes MoveToPointWithDir.
		if(showAttackMoveGhosts)
        {
			if(!MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
                position = MonoBehaviourSingleton<GameInput>.instance.terrainStartPos;
			}

			if(showHeavyMGghosts) {
				direction = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
			}
			else {
				direction = MonoBehaviourSingleton<GameInput>.instance.GetCommandDirection();
			}
			commandType = UnitCommandType.MoveToPointWithDir;
        }
		else if(showHeavyMGghosts) {
            direction = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
        }

		// Each naval-driven unit gets a ghost from its driver's current command, not from the
		// cursor. Units without a driver or without a current command are skipped. If Alt is held
		// but the drag mode is not Command, control falls to the branches below.
		if(showNavalDriveGhost && MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command) {
			// Special case. Draught depends on current heading and future heading difference
			foreach(ServerUnit serverUnit in serverUnits) {
				if(serverUnit.currentDriver != null && serverUnit.currentDriver.currentCommand != null) {
					if(serverUnit.currentDriver.prototype.type == DriverType.NavalDriver) {
						List<ServerUnit> singleUnitList = new List<ServerUnit>();
						singleUnitList.Add(serverUnit);
						MovementGroup group = MovementGroup.CreateGhosts(singleUnitList, serverUnit.currentDriver.currentCommand.command, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
						group.ShowGhostMembers();
					}
				}
			}
		}
        else if(showDriveGhosts) {
            // Draw a virtual move taking dir into account
            foreach(ServerUnit serverUnit in serverUnits) {
                List<ServerUnit> singleUnitList = new List<ServerUnit>();
                singleUnitList.Add(serverUnit);
                UnitCommand atomicClone = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                atomicClone.targetPoint = serverUnit.ServerPosition;
                atomicClone.direction = Angle.FromDir(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos - serverUnit.ServerPosition).degrees;
                MovementGroup group = MovementGroup.CreateGhosts(singleUnitList, atomicClone, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
                group.ShowGhostMembers();
            }
        }
		else {
			// One group covers all selected units. Its target is the anchor chosen above, the
			// release point is the cursor, and intParam carries the maximum number of formation
			// rows from GameInput.
			UnitCommand atomicClone = new UnitCommand(commandType);
			atomicClone.targetPoint = position;
			atomicClone.inputReleasePoint = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
			atomicClone.direction = direction;
			atomicClone.intParam = MonoBehaviourSingleton<GameInput>.instance.GetMaxNumOfFormationRows();
            if(commandType == UnitCommandType.BackMoveToPoint) {
                atomicClone.reverseMode = ReverseMode.ForceReverse;
            }

            MovementGroup group = MovementGroup.CreateGhosts(serverUnits, atomicClone, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
			group.ShowGhostMembers();

			// The arrow material changes only when the formation mode differs from the cached
			// ghostFormationMode, so it is not reassigned every frame. The mode's integer value
			// indexes formationArrowMaterials, and any value outside the array falls back to
			// directionArrowMaterial.
			MovementGroup.FormationMode newGhostFormationMode = atomicClone.useLineFormation ? group.GetFormationMode() : MovementGroup.FormationMode.None;
			if (ghostFormationMode != newGhostFormationMode)
			{
				ghostFormationMode = newGhostFormationMode;
				int formatModeIndex = (int)newGhostFormationMode;
				Material formationArrowMaterial = 0 <= formatModeIndex && formatModeIndex < formationArrowMaterials.Length ? formationArrowMaterials[formatModeIndex] : directionArrowMaterial;
				if (formationArrowMaterial != null && primaryDirectionArrow != null) {
                    primaryDirectionArrow.material = formationArrowMaterial;
				}
			}
        }

		profileGhost.End();
    }

	/// <summary>
	/// Only selected units draw their own command queue lines.
	/// </summary>
	internal void UpdateCommandQueueFeedback()
	{
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			unit.feedback.DrawCommandQueueLines();
		}
	}

	/// <summary>
	/// Finds the first feedback that has any record containing the unit, then drops that feedback's
	/// last record and its decal. Because InsertQueuedGroupCommand inserts at index 0, the last
	/// record is the oldest one inserted. When the queue becomes empty, its line mesh and
	/// first-position decal are released and the feedback is removed.
	/// </summary>
	internal void RemoveQueuedGroupCommand(Unit memberUnit)
	{
		GroupCommandQueueFeedback removedQueue = null;
		foreach (GroupCommandQueueFeedback queueFeedback in groupCommandQueueFeedbacks)
		{
			foreach (CommandQueueRecord queueRecord in queueFeedback.commandQueue)
			{
				if (queueRecord.unitList.Contains(memberUnit))
				{
					removedQueue = queueFeedback;
					break;
				}
			}
			// The break above leaves only the record loop, so this second check stops the outer
			// loop.
			if (removedQueue != null)
				break;
		}

		if (removedQueue != null && removedQueue.commandQueue != null)
		{
			// The matched feedback was found by walking its records, so it holds at least one and
			// this index is valid.
			int commandIndex = removedQueue.commandQueue.Count - 1;
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(removedQueue.commandQueue[commandIndex].positionDecal);
			removedQueue.commandQueue.RemoveAt(commandIndex);

			if (removedQueue.commandQueue.Count == 0)
			{
				// Remove the line
				UnityEngine.Object.Destroy(removedQueue.commandQueueMesh);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(removedQueue.firstPositionDecal);

				// Remove the empty queueFeedback
				groupCommandQueueFeedbacks.Remove(removedQueue);
			}
		}
	}

	/// <summary>
	/// Removes the unit from every record in every feedback. A record left with no units is dropped
	/// together with its decal, and a feedback left with no records loses its mesh, its
	/// first-position decal and its list entry. Both loops run backwards so RemoveAt does not skip
	/// elements.
	/// </summary>
	internal void RemoveUnitFromGroupCommands(Unit unitToRemove)
	{
		for (int i = groupCommandQueueFeedbacks.Count - 1; i >= 0; i--)
		{
			GroupCommandQueueFeedback queueFeedback = groupCommandQueueFeedbacks[i];
			for (int j = queueFeedback.commandQueue.Count - 1; j >= 0; --j)
			{
				CommandQueueRecord queueRecord = queueFeedback.commandQueue[j];
				if (queueRecord.unitList.Contains(unitToRemove))
				{
					queueRecord.unitList.Remove(unitToRemove);
					if (queueRecord.unitList.Count == 0)
					{
						// Remove current decal, remove position indicator
						queueFeedback.commandQueue.RemoveAt(j);
						MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(queueRecord.positionDecal);
					}
				}
			}

			if(queueFeedback.commandQueue.Count == 0)
			{
				// Remove the line
				UnityEngine.Object.Destroy(queueFeedback.commandQueueMesh);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(queueFeedback.firstPositionDecal);

				// Remove the empty queueFeedback
				groupCommandQueueFeedbacks.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// New records join the first existing feedback where any record shares a unit with unitList;
	/// otherwise a new feedback is created. The record is inserted at index 0, so each queue lists
	/// the newest record first and the oldest last.
	/// </summary>
	internal void InsertQueuedGroupCommand(List<Unit> unitList, Vector3 targetPosition)
    {
		GroupCommandQueueFeedback removedQueue = null;
		foreach (GroupCommandQueueFeedback queueFeedback in groupCommandQueueFeedbacks)
		{
			foreach (CommandQueueRecord queueRecord in queueFeedback.commandQueue)
			{
				foreach (Unit unit in queueRecord.unitList)
				{
					if (unitList.Contains(unit))
					{
						removedQueue = queueFeedback;
						break;
					}
				}
				if (removedQueue != null)
					break;
			}
			if (removedQueue != null)
				break;
		}

		CommandQueueRecord commandQueue = new CommandQueueRecord();
		// A list is a reference type, so the record keeps the caller's list object itself. Later
		// Remove calls on the record change that same list.
		commandQueue.unitList = unitList;
		commandQueue.targetPosition = targetPosition;

		if (removedQueue == null)
		{
			removedQueue = new GroupCommandQueueFeedback();
			groupCommandQueueFeedbacks.Add(removedQueue);
		}
		removedQueue.commandQueue.Insert(0, commandQueue);		
	}	

	/// <summary>
	/// Runs once per frame for every feedback. Records are walked from the end, so oldest first,
	/// and their target positions are collected in that order. hasSelectedUnits is set per
	/// feedback, not per record: records before the first one with a selected, non-neutral unit get
	/// their decals hidden, and every record from that one on is shown. The first shown record
	/// supplies the units used for the start of the line.
	/// </summary>
	void UpdateGroupCommandQueueFeedback()
	{
		profileGroupCommandQueue.Begin();

		CommandQueueRecord lastGhostUnitIndices = null;
		int queueFeedbackIndex = -1;
		foreach (GroupCommandQueueFeedback queueFeedback in groupCommandQueueFeedbacks)
		{
			List<Vector3> commandQueuePositions = new List<Vector3>();
			lastGhostUnitIndices = null;
			bool hasSelectedUnits = false;
			for (int i = queueFeedback.commandQueue.Count - 1; i >= 0; i--)
			{
				CommandQueueRecord queueRecord = queueFeedback.commandQueue[i];
				foreach (Unit unit in queueRecord.unitList)
				{
					if (unit.isSelected && !unit.IsNeutral())
					{
						hasSelectedUnits = true;
						break;
					}
				}

				if (!hasSelectedUnits)
				{
					if (queueRecord.positionDecal != null)
					{
						queueRecord.positionDecal.enabled = false;
					}
					continue;
				}

				if (lastGhostUnitIndices == null)
				{
					lastGhostUnitIndices = queueRecord;
				}

				commandQueuePositions.Add(queueRecord.targetPosition);
				if (queueRecord.positionDecal == null)
				{
					queueRecord.positionDecal = CreateCommandQueueFeedbackDecal(queueRecord.targetPosition);
				}
				else
				{
					queueRecord.positionDecal.position = queueRecord.targetPosition;
				}
				queueRecord.positionDecal.enabled = true;
			}

			// Nothing in this feedback belongs to the selection, so its line and first decal are
			// hidden until a later frame finds selected units again.
			if (!hasSelectedUnits)
			{
				if (queueFeedback.commandQueueMesh != null)
				{
					UnityEngine.Object.Destroy(queueFeedback.commandQueueMesh);
				}
				if (queueFeedback.firstPositionDecal != null)
				{
					queueFeedback.firstPositionDecal.enabled = false;
				}
				queueFeedback.firstPositionDecal = null;
				continue;
			}

			if (lastGhostUnitIndices == null)
			{
				continue;
			}

			// A zero vector marks firstTargetPosition as not yet found. It takes the
			// movement-group target of the first unit whose command came from a group queue.
			Vector3 unitCenter = Vector3.zero;
			Vector3 firstTargetPosition = Vector3.zero;
			foreach (Unit unit in lastGhostUnitIndices.unitList)
			{
				unitCenter += unit.ServerPosition;
				if (firstTargetPosition == Vector3.zero && unit.state.movementGroupTargetPoint != Vector3.zero && unit.state.movementGroupCommandFlags.HasFlag(CommandFlags.GroupQueueOriginated))
				{
					firstTargetPosition = unit.state.movementGroupTargetPoint;						
					commandQueuePositions.Insert(0, firstTargetPosition);
				}
			}
			// The line starts at the average unit position. For example, units at (0,0,0) and
			// (4,0,2) give a center of (2,0,1). Inserting the center at index 0 after the target
			// puts it first, so the order is center, current target, then the queued records.
			unitCenter /= lastGhostUnitIndices.unitList.Count;
			commandQueuePositions.Insert(0, unitCenter);

			if (queueFeedback.commandQueueMesh == null)
			{
				queueFeedback.commandQueueMesh = new Mesh();
				queueFeedback.commandQueueMesh.name = "CommandQueueMesh";
			}

			if(firstTargetPosition != Vector3.zero)
			{
				if (queueFeedback.firstPositionDecal == null)
				{
					queueFeedback.firstPositionDecal = CreateCommandQueueFeedbackDecal(firstTargetPosition);
				}
				else
				{
					queueFeedback.firstPositionDecal.position = firstTargetPosition;
				}
				queueFeedback.firstPositionDecal.enabled = true;
			}

			DrawGroupCommandQueueLines(commandQueuePositions, queueFeedback.commandQueueMesh);
		}

		profileGroupCommandQueue.End();
	}

	/// <summary>
	/// The decal is created at size 5 with no rotation and starts at a tenth of its scale. ScaleTo
	/// is then asked to grow it to full scale with a value of 0.5.
	/// </summary>
	internal Decal2 CreateCommandQueueFeedbackDecal(Vec2 position)
	{
		Decal2 newDecal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(commandQueueDecalMaterial, position, Angle.Zero, 5f);
		newDecal.scale = 0.1f * Vector2.one;
		newDecal.ScaleTo(1.0f * Vector2.one, 0.5f);
		return newDecal;
	}

	/// <summary>
	/// Builds a line mesh by walking the positions from the last to the first. A position equal to
	/// Vector3.zero only becomes the start point, so an exact origin is never treated as a segment
	/// end. Each segment is sampled every 1 unit, with a final sample clamped to the segment's end.
	/// For example, a length of 2.5 gives samples at 0, 1, 2 and 2.5. Each sample is lifted onto
	/// ground or water with a 0.1 offset. UV y holds the distance along the segment.
	/// </summary>
	internal void DrawGroupCommandQueueLines(List<Vector3> commandQueuePositions, Mesh commandQueueMesh)
	{
		// A single position produces no segments, so the mesh is cleared and drawn empty.
		if(commandQueuePositions.Count == 0)
		{
			return;
		}

		List<Vector3> vertices = new List<Vector3>();
		List<Color> colors = new List<Color>();
		List<Vector2> coords = new List<Vector2>();
		List<int> indices = new List<int>();

		Vector3 lastPos = Vector3.zero;
		int currIndex = 0;
		for (int i = commandQueuePositions.Count - 1; i >= 0; i--)
		{
			Vector3 currPos = commandQueuePositions[i];
			if (lastPos == Vector3.zero)
			{
				lastPos = currPos;
				continue;
			}

			Vector3 diff = currPos - lastPos;
			Vector3 diffNorm = diff.normalized;
			float diffLen = diff.magnitude;
			int j = 0;
			while (true)
			{
				float lenj = j * 1f;

				bool lastRound = false;
				if (lenj > diffLen)
				{
					lastRound = true;
					lenj = diffLen;
				}
				Vector3 pos = TerrainManager.AlignToGroundOrWater((lastPos + diffNorm * lenj), 0.1f);

				vertices.Add(pos);
				colors.Add(new Color(1.0f, 1.0f, 1.0f, 1.0f));
				coords.Add(new Vector2(0.5f, lenj));

				if (currIndex > 0)
				{
					indices.Add(currIndex - 1);
					indices.Add(currIndex);
				}

				if (lastRound)
				{
					break;
				}
				j++;
				currIndex++;
			}
			lastPos = currPos;
		}

		// Graphics.DrawMesh draws only for the current frame, so this has to be called again every
		// frame to stay visible. Passing false to UploadMeshData keeps the mesh readable for the
		// next rebuild.
		commandQueueMesh.Clear();
		commandQueueMesh.SetVertices(vertices);
		commandQueueMesh.SetColors(colors);
		commandQueueMesh.SetUVs(0, coords);
		commandQueueMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		commandQueueMesh.UploadMeshData(false);
		Graphics.DrawMesh(commandQueueMesh, Matrix4x4.identity, commandQueueFeedbackMaterial, 0, null, 0, commandQueueFeedbackMaterialProperties);
	}

	/// <summary>
	/// Reacts only to the local player and only after initialization. In controller mode the event
	/// is handed to CommandPanelPS4UI instead. Otherwise the unit buttons are refreshed and the tab
	/// animator at the aircraft type's integer value plays its flash.
	/// </summary>
	internal void OnAddAirSupportEvent(AircraftType type, PlayerId player)
	{
		if (!initialized)
			return;
		if (player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
			return;
		if(MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
            MonoBehaviourSingleton<CommandPanelPS4UI>.instance.OnAddAirSupportEvent(type, player);
			return;
		}
		UpdateUnitButtons();
		aicraftReceivedAnimators[(int)type].Play("TabFlash");
	}

	/// <summary>
	/// Works the same way as the air support handler, but the raw int indexes the same
	/// aicraftReceivedAnimators array.
	/// </summary>
	internal void OnAddExternalSupportEvent(int type, PlayerId player)
	{
		if (!initialized)
			return;
        if (player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
            return;
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MonoBehaviourSingleton<CommandPanelPS4UI>.instance.OnAddExternalSupportEvent(type, player);
            return;
        }
        UpdateUnitButtons();
		aicraftReceivedAnimators[type].Play("TabFlash");
    }

	/// <summary>
	/// Prestige is not shown in Classic games. A currentPrestige of -1 means nothing has been shown
	/// yet, so the first real value also turns the panel on. The text changes only when the value
	/// changes.
	/// </summary>
	void UpdatePrestige()
	{
		if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
			return;

		// Only set this for the local player as empty object in other cases.
		Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		if (!localPlayer)
			return;

		int prestige = localPlayer.prestige;
		if (currentPrestige != prestige)
		{
			if (currentPrestige == -1)
				prestigePanel.SetActive(true);

			currentPrestige = prestige;
			prestigeText.text = prestige.ToString();
        }
    }

	void UpdatePaused()
	{
		// Pause feedback is shown only during GamePlay or InGameMenu, and is hidden while an
		// active countdown timer exists. The play and pause buttons are set to opposite states, so
		// exactly one of them is visible.
		bool displayPaused = MetaGameSingleton<MetaGame>.instance.isPaused && (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay || MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu);
		bool menuFeedbackPanelActive = displayPaused && (!countdownTimer || !countdownTimer.isActive);

		pausedFeedbackPanel.SetActive(menuFeedbackPanelActive);
        playButton.SetActive(menuFeedbackPanelActive);
		pauseButton.SetActive(!menuFeedbackPanelActive);
    }


	public void OnPauseButtonPressed()
	{
		// The pending command is cleared before the pause starts.
		MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
		MetaGameSingleton<MetaGame>.instance.PauseGame(false);
	}
	
	public void OnPlayButtonPressed()
	{
		MetaGameSingleton<MetaGame>.instance.ResumeGame();
	}

	public void OpenIngameMenu()
	{
		// The menu does not open over the results screen, a tutorial popup, or an additive load.
		if (MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive || MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive || MetaGameSingleton<MetaGame>.instance.IsLoadingAdditive)
			return;

		MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
		gameMenuPanel.SetActive(true);
        MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
    }


    public void ReplayButtonEvent()
    {
		// The level is exited before the start is reported and loading begins again.
		LevelExit();

        MetaGameSingleton<CommonUI>.instance.ReportStartGame();
        DisableCursorUpdate();
        MetaGameSingleton<MetaGame>.instance.StartLoading();
    }

    public void FinishBriefing()
    {
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.GamePlay);
    }
	
	public void ReturnToMainMenuButtonEvent()
	{
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			// A multiplayer game leaves through the coroutine so the network can be shut down over
			// several frames.
			StartCoroutine(MultiplayerDisconnect());
		}
		else
		{
            ReturnToMainMenu();
        }
	}

	/// <summary>
	/// Only a connected client does the leave handshake. It stops UI updates, marks the game
	/// finished, waits two frames, sends the leave message, then waits one second of real time,
	/// which still passes while paused. A server, or a client that is no longer connected, skips
	/// straight to exiting the level, disconnecting and returning to the menu.
	/// </summary>
	IEnumerator MultiplayerDisconnect()
	{
		if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer)
		{
			isUpdateDisabled = true;
			MonoBehaviourSingleton<GameLogic>.instance.isGameFinished = true;
			yield return null;
			yield return null;   // Two frames to process all unprocessed buffers

			Multiplayer.instance.SendLeaveGameMessage();
			yield return new WaitForSecondsRealtime(1.0f);
		}
		MonoBehaviourSingleton<GameLogic>.instance.LevelExit();
		Multiplayer.instance.Disconnect();
        ReturnToMainMenu();
    }

	internal void MultiplayerGameFinished()
	{
		StartCoroutine(DisconnectWithDelay());
    }
	/// <summary>
	/// Real-time waiting lets the disconnect happen even when the game's time scale is zero.
	/// </summary>
	IEnumerator DisconnectWithDelay()
	{
        yield return new WaitForSecondsRealtime(1.0f);
        Multiplayer.instance.Disconnect();
    }

    /// <summary>
    /// Updates are disabled before the state change, and the debug main menu is chosen when
    /// debugMainMenuEnabled is set.
    /// </summary>
    void ReturnToMainMenu()
	{
		SetCursor(CursorState.Default);
		isUpdateDisabled = true;
		if (MetaGameSingleton<MetaGame>.instance.debugMainMenuEnabled)
			MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenuDebug);
		else
			MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.BackToMainMenu);
	}

	/// <summary>
	/// Each ping button sets a drag mode, plays the click sound, and sets
	/// skipNextUpdateBecauseOfUIEvent on CommonUI. The color mode and camera reset buttons below
	/// follow the same pattern.
	/// </summary>
	public void OnPingButtonPressed()
    {
        MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.Ping);
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    public void OnPingAttackButtonPressed()
    {
        MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.PingAttack);
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    public void OnPingDefenseButtonPressed()
    {
        MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.PingDefense);
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    public void OnColorModeButtonPressed()
    {
        // The mode is toggled first, so UpdateColorModeButtons reads the new color mode.
        ToogleColorMode();
        UpdateColorModeButtons();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    public void OnResetCameraButtonPressed()
    {
        MonoBehaviourSingleton<CameraControl>.instance.Reset();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    public void ToogleColorMode()
    {
        MonoBehaviourSingleton<UIColorPalettes>.instance.ToogleColorMode();
        UpdateIconsNextToNames();
    }

    void UpdateColorModeButtons()
    {
        // Only the button whose index equals the color mode's integer value is active. If that
        // value is outside the array, no button is active.
        for (int i = 0; i < colorModeButtons.Length; i++)
        {
            colorModeButtons[i].SetActive(i == (int)MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode);
        }
    }

    void InitColorModeButtons()
    {
        // Only the palette is reset; the buttons are not refreshed here.
        MonoBehaviourSingleton<UIColorPalettes>.instance.SetToDefault();
    }

    void UpdateMultiplayer() {
		if (!Multiplayer.instance.IsMultiplayerGame)
			return;

		// The timer is reset on every frame where all packets have arrived. The box appears once
		// packets have been missing for more than 3 seconds of Time.time. For example, if the last
		// complete frame was at 10 s, the box shows after 13 s.
		if (!MonoBehaviourSingleton<CommandQueue>.instance.IsEveryPacketReceived()) {
			if (!waitingForDataMessageBox.activeSelf && Time.time - waitingForDataMessageBoxTimer > 3f) {
				waitingForDataMessageBox.SetActive(true);
			}
		}
		else {
			waitingForDataMessageBoxTimer = Time.time;
			if (waitingForDataMessageBox.activeSelf) {
				waitingForDataMessageBox.SetActive(false);
			}
		}

		// The label is rebuilt only when the unit count changes. It is red when no units remain
		// under the limit, yellow when five or fewer remain, and white otherwise. For example, a
		// limit of 50 with 46 units leaves 4, which gives yellow. Player id 0 maps to the child
		// named "Player1".
		if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit > 0)
		{
            Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
			if (player != null)
			{
                int unitCount = player.ClientGetUnitCount();
				if (unitCount != playerUnitCounterCache)
				{
					playerUnitCounterCache = unitCount;
                    int playerId = (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
                    string playerName = Multiplayer.instance.GetPlayerName(playerId);
					string colorStart = "<color=white>";
					if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - unitCount <= 0)
						colorStart = "<color=red>";
					else if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - unitCount <= 5)
						colorStart = "<color=yellow>";
					playerName += "   " + colorStart + unitCount + "/" + MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit + "</color>";
					Text label = multiPanel.transform.Find("Player" + (playerId + 1)).Find("Text").gameObject.GetComponent<Text>();
					label.text = playerName;
                }
            }
		}

		// multiplayerTimer holds the frame count when the timer started, and -1 means no timer.
		// Frames elapsed divided by serverFPS give seconds, and the lobby setting is in minutes.
		// For example, a 5-minute setting after 120 s shows 180, with the int cast truncating.
		if (multiplayerTimer >= 0f)
		{
			float countdown = GameParams.multiplayerTimeUntilDefeat[Multiplayer.instance.lobbySettings.timeUntilDefeat] * 60f;
			float time = (MonoBehaviourSingleton<GameLogic>.instance.frameCount - multiplayerTimer) / GameLogic.serverFPS;
			float timeToDefeat = countdown - time;
			string locString = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(multiplayerVictory ? "TimeToVictory" : "TimeToDefeat");
			locString = string.Format(locString, (int)timeToDefeat);
			multiplayerGameState.text = locString;
		}

        // Disconnect checks are skipped while the waiting box is showing.
        if (waitingForDataMessageBox.activeSelf)
            return;

        // Check connection state of clients.
        List<NetworkHumanPlayer> players = Multiplayer.instance.networkHumanPlayers;
        if (players != null) 
		{
            for (int i = 0, l = players.Count; i < l; ++i) 
			{
                NetworkHumanPlayer networkPlayer = players[i];
                if (networkPlayer.playerId != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
                {
                    int playerId = (int)networkPlayer.playerId;
                    // disconnectCache is indexed by position in networkHumanPlayers, not by player
                    // id. Each disconnect is highlighted and announced in chat only once. The
                    // color around the player's name is chosen by the slot's team.
                    if (networkPlayer.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected && !disconnectCache[i])
                    {
                        disconnectCache[i] = true;
                        //Highlight the disconnect
                        multiPanel.transform.Find("Player" + (playerId + 1)).GetComponent<Image>().color = disconnectColor;
                        multiPanel.transform.Find("Player" + (playerId + 1)).Find("Image").gameObject.GetComponent<Image>().color = disconnectColor;
						multiPanel.transform.Find("Player" + (playerId + 1)).Find("Text").gameObject.GetComponent<Text>().color = disconnectColor;
                        string locString = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("PlayerDisconnected");
						string playerName = Multiplayer.instance.lobbySettings.slots[playerId].playerName;
						if (Multiplayer.instance.lobbySettings.slots[playerId].team == TeamId.Blue)
						{
							locString = string.Format(locString, "<color=green>" + playerName + "</color>");
						}
						else
						{
							locString = string.Format(locString, "<color=blue>" + playerName + "</color>");
						}
						MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddSystemText(locString, Color.white);
					}
				}
			}
		}
	}

	/// <summary>
	/// In Classic games, only events for the local player's own team are handled, so
	/// multiplayerVictory is always false there. Other game types handle both teams, and an event
	/// for the other team counts down to victory. Start records the frame and picks one of two
	/// fixed text colors. Any other state hides the panel, clears the text and sets the timer back
	/// to -1.
	/// </summary>
	internal void GameEndTimerEvent(OnGameEndTimerEvent.TimerState state, TeamId team)
	{
		TeamId myTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;
		if(myTeam != team && Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
		{
			return;
		}

		if (state == OnGameEndTimerEvent.TimerState.Start)
		{
			multiplayerGameState.transform.parent.gameObject.SetActive(true);
			multiplayerTimer = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
			multiplayerVictory = myTeam != team;
			if(multiplayerVictory) {
				multiplayerGameState.color = new Color32(172, 225, 45, 255);
            }
			else {
				multiplayerGameState.color = new Color32(184, 15, 10, 255);
            }
        }
		else
		{
			multiplayerGameState.transform.parent.gameObject.SetActive(false);
			multiplayerTimer = -1f;
			multiplayerGameState.text = string.Empty;
		}
	}
}
