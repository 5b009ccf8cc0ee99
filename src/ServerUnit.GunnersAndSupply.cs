using UnityEngine;
using Kite;
using KiteWithUnity;

public partial class ServerUnit
{
	#region Gunners

	#region Primary Gunner

	/// <returns> Returns true when gunner changed</returns>
	internal bool SwitchPrimaryGunner(Gunner g)
	{
		// if the gunner is on lock
		// switch the pending gunner

		if (g != primaryGunner || nextPrimaryGunner != null)
		{

			// If it is a instant weapon change, the weapon is not able to be inquiried(stopped) from the unit command perspective
			// So it is not worth sending a unit command
			if (!IsInstantWeaponChange(g))
			{
				// Only the first request for a given gunner locks the unit and queues the change
				// command. Asking again for the pending gunner just keeps waiting, so the command
				// is not queued twice.
				if (g != nextPrimaryGunner)
				{
					// the unit command to handle the check: if the nextPrimaryGunner is the one
					Lock(g.serverWeapon.weaponId);
					// Set before the command is queued so the completion delegate knows which
					// gunner to switch to.
					nextPrimaryGunner = g;
					interruption = new UnitCommand(UnitCommandType.ChangeWeapon);
					interruption.ProcessStartDelegate += OnWeaponChangeStarted;
					interruption.CompletionDelegate += OnWeaponChangeCompleted;
					this.currentDriver.RequestMove(interruption, this);
				}
				// A non-instant change is pending. The primary gunner stays unchanged until
				// OnWeaponChangeCompleted runs, so the caller gets false.
				return false;
			}
		}

		// if a instant change or not instant but in the sequence is done
		// invoke directly the method
		CompleteSwitchPrimaryGunner(g);
		return true;

	}

	/// <summary> Check the authorized control again because the command / situation may change before the changing is reaching its completion. </summary>
	void CompleteSwitchPrimaryGunner(Gunner g)
	{
		if (primaryGunner != null && g != primaryGunner)
		{
			// The new gunner is authorized with the old gunner's control before the old one
			// resigns, so the authority carries across the switch.
			g.AuthorizeControl(primaryGunner.GetAuthorizedControl());
			primaryGunner.ResignControl(primaryGunner.GetAuthorizedControl());
			// Supply and heal managers keep their command when they stop being primary. Every
			// other gunner has its command reset.
			if (primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager &&
				primaryGunner.weaponInfo.gunnerType != GunnerType.FuelSupplyManager &&
				primaryGunner.weaponInfo.gunnerType != GunnerType.MedicineHealManager)
			{
				primaryGunner.ResetCommand();
			}
		}
		primaryGunner = g;
	}

	internal void OnWeaponChangeStarted(ServerUnit executor, UnitCommand command)
	{
		executor.AddEvent(new OnWeaponChangeStartedEvent());
	}

	internal void OnWeaponChangeCompleted(ServerUnit executor, UnitCommand command)
	{
		// If the pending gunner was cleared before completion, no switch happens, but the lock is
		// still released.
		if (nextPrimaryGunner != null)
		{
			CompleteSwitchPrimaryGunner(nextPrimaryGunner);
			nextPrimaryGunner = null;
		}
		// Pairs with the Lock taken in SwitchPrimaryGunner.
		Unlock();
	}

	/// <summary>
	/// The first gunner with a unit or group command is picked. A later gunner with a high-priority
	/// command overrides it and ends the search. Failing that, the first gunner with any valid
	/// command is picked. Returns the new primary gunner when the switch completed at once. Returns
	/// null when nothing was found or a change command is pending.
	/// </summary>
	internal Gunner SwitchPrimaryGunnerOnDemand()
	{
		// find the unit command and execute
		Gunner immediateReNeed = null;
		int totalGunners = gunners.Length;
		for (int g = 0, end = totalGunners; g < end; g++)
		{
			Gunner gunner = gunners[g];
			// find unit command now prior the group command because it has higher priority if the type is unknown
			if (gunner.CurrentCommand.authority == CommandAuthority.Unit || gunner.CurrentCommand.authority == CommandAuthority.Group)
			{
				if (immediateReNeed == null)
				{
					immediateReNeed = gunner;
				}
				else
				{
					// the high priority command can override the first matched gunner
					if (gunner.CurrentCommand.IsHighPriority())
					{
						immediateReNeed = gunner;
					}
				}
				if (gunner.CurrentCommand.IsHighPriority())
					break;
			}
		}

		if (immediateReNeed != null)
		{
			if (SwitchPrimaryGunner(immediateReNeed))
			{
				return primaryGunner;
			}
			else if (nextPrimaryGunner != null)
			{
				// A change is pending, so stop before a second gunner is requested in the same
				// pass.
				return null;
			}
		}

		for (int g = 0, end = totalGunners; g < end; g++)
		{
			// find a command
			if (gunners[g].CurrentCommand.IsValid())
			{
				if (SwitchPrimaryGunner(gunners[g]))
				{
					return primaryGunner;
				}
				else if (nextPrimaryGunner != null)
				{
					return null;
				}
			}
		}

		return null;
	}

	internal void ServerUpdateGunners()
	{
		// The combat zone test is cached once it passes. While it fails, it is repeated every
		// tick, so a unit can start firing once it is clear of the map edge.
		if (combatZoneValidated == false || combatZoneValid == false)
		{
			if (prototype.unitSize > 0 && state.isExternal == false)
				combatZoneValid = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(ServerPosition, prototype.unitSize, BlockMap.EBlockFlag.MapEdge);
			else
				combatZoneValid = true;

			combatZoneValidated = true;
		}

		// Dumb units and units outside the combat zone drop every gunner command each tick and
		// never fire.
		if (state.isDumb || !combatZoneValid)
		{
			// reset gunner if the unit is dumb
			for (int g = 0, end = gunners.Length; g < end; g++)
				gunners[g].ResetCommand();
			return;
		}

		// Infantry logic: only fire if it is not at building.
		if (GetUnitType() == UnitType.Infantry)
		{
			// only on attack if it is not regruited
			if (HasOwner() && !state.isUsingSelfProtection && (!IsInBuilding() || (prototype.subtype == Subtype.Mortar && ownerUnit.prototype.type != UnitType.Trench)))
				return;

			// let the general check always rule out all the issue
			if (nextPrimaryGunner == null)
			{
				// a direct self-firing command will trigger this
				if (IsLocked())
				{
					// While locked, only the locking gunner updates. Its ServerUpdate runs only
					// when ServerPreUpdate returns false.
					if (!gunners[commandLockerGunner].ServerPreUpdate())
						gunners[commandLockerGunner].ServerUpdate();
				}

				else
				{
					// Every gunner gets its pre-update. If any returns true, the on-demand switch
					// and the primary update are skipped this tick.
					bool attackWithHighPriority = false;
					for (int g = 0, end = gunners.Length; g < end; g++)
					{
						if (gunners[g].ServerPreUpdate())
							attackWithHighPriority = true;
					}
					// make gunners fire
					// the ground attacking is the default pre-target if there is no command of all subtype infantries


					// for non instant weapon: start a command to change the weapon first and wait for the completion
					// the return value is null if the process is pending. return the actual primary gunner immediately if it is a instant weapon.
					if (!attackWithHighPriority)
					{
						// Null means nothing was found or a weapon change is pending, and no
						// gunner fires this tick.
						var main = SwitchPrimaryGunnerOnDemand();
						if (main != null)
						{
							main.ServerUpdate();
						}
					}
				}
			}
		}
		else if (HasGunner(GunnerType.AmmoSupplyManager) || HasGunner(GunnerType.FuelSupplyManager) || HasGunner(GunnerType.RepairManager) || HasGunner(GunnerType.ReinforceManager))
		{
			// make managers update here because they are taken as independent focus and should be updated first
			for (int g = 0, end = gunners.Length; g < end; g++)
				gunners[g].ServerPreUpdate();

			// switch to the authorized to do work first
			if (SwitchPrimaryGunnerOnDemand() == null)
				SwitchPrimaryGunner(GetGunner(defaultPrimaryGunnerIndex));

			for (int g = 0, end = gunners.Length; g < end; g++)
			{
				if (gunners[g].serverWeapon.IsReloading())
					continue;

				gunners[g].ServerUpdate();
			}
		}
		else
		{
			// gunners
			Gunner newPrimaryGunner = GetGunner(defaultPrimaryGunnerIndex);
			// The default primary gunner takes over whenever its weapon is operational. It
			// switches directly, without a change command.
			if (newPrimaryGunner != null && newPrimaryGunner.serverWeapon != null && newPrimaryGunner.serverWeapon.IsOperational())
			{
				// If need to replace the primary gunner, set the reload timer to 0
				if (primaryGunner != newPrimaryGunner)
				{
					// Medics and Demolishers are sometimes substituded by infantry. Only substitute primary gunners during normal procedure
					if (primaryGunner == null || !IsValidPrimaryGunnerSubstitution(primaryGunner.weaponInfo.gunnerType) || !primaryGunner.CurrentCommand.IsValid())
					{
						CompleteSwitchPrimaryGunner(newPrimaryGunner);
						// complete the interruption in the service the player asked
						newPrimaryGunner.serverWeapon.Reshot();
					}
				}
			}
			else
			{
				// The default gunner is not operational. The current primary is replaced only if
				// its own weapon is not operational, by the first primary-reserve gunner whose
				// weapon is.
				bool substitePrimaryGunner = false;
				if (primaryGunner != null && primaryGunner.serverWeapon != null && !primaryGunner.serverWeapon.IsOperational())
					substitePrimaryGunner = true;

				// look for a new gunner with reserved authority

				if (substitePrimaryGunner)
				{
					for (int g = 0, end = gunners.Length; g < end; g++)
					{

						if (gunners[g].gunnerInfo.primaryReserve && gunners[g].serverWeapon != null && gunners[g].serverWeapon.IsOperational())
						{
							CompleteSwitchPrimaryGunner(gunners[g]);

							// complete the interruption in the service the player asked
							gunners[g].serverWeapon.Reshot();

							// do not look for further change 
							break;
						}
					}
				}
			}

            for (int g = 0, end = gunners.Length; g < end; g++)
            {
                if (!gunners[g].ServerPreUpdate())
                    gunners[g].ServerUpdate();
            }
        }
	}

	private bool IsValidPrimaryGunnerSubstitution(GunnerType substitution)
	{
		return substitution == GunnerType.Demolisher || substitution == GunnerType.MedicineHealManager;
	}


	internal void PrepareUnitGroupTargets()
	{

		// The reset runs before every early return, so a unit that stops qualifying loses its
		// stale group targets.
		ResetGunnerTargetsWithAuthority(CommandAuthority.Group);
		if (state.isDumb || !combatZoneValid)
		{
			return;
		}
		// Only allow unit groups to pick targets for solo trackers.
		if (buildingGroup != null)
		{
			return;
		}
		if (!crewManager.HasCommander() || IsNeutral() || !state.deployed || IsPassive())
		{
			return;
		}
		// Crew members take group targets only when using self protection, being a module, or
		// sitting in a building. A mortar in a building qualifies only if its owner is a trench.
		if (HasOwner() && !(state.isUsingSelfProtection || IsModule()))
		{
			// Always respect unit command issued to buildings and trench.
			if (!IsInBuilding() || (prototype.subtype == Subtype.Mortar && ownerUnit.prototype.type != UnitType.Trench))
				return;
		}
		for (int g = 0, end = gunners.Length; g < end; g++)
		{
			gunners[g].UpdateUnitGroupTarget();
		}
	}

	/// <summary>
	/// Turning self protection on is delayed. The first tick that wants it sets a 30-tick
	/// countdown, and the flag flips only on the tick after the countdown reaches 0. Turning it off
	/// is immediate. -1 means no countdown is running. A countdown cut short by the wish going back
	/// to false keeps its value and resumes from there next time.
	/// </summary>
	private void ServerUpdateSelfProtection()
	{
		bool want2ProtectSelf = ShouldUseSelfProtection();
		if (state.isUsingSelfProtection != want2ProtectSelf)
		{
			if (want2ProtectSelf && selfProtectionDelay == -1)
			{
				selfProtectionDelay = 30;
			}
			if (want2ProtectSelf && selfProtectionDelay > 0)
			{
				selfProtectionDelay--;
			}
			else
			{
				state.isUsingSelfProtection = want2ProtectSelf;
				selfProtectionDelay = -1;
				if (ownerUnit != null)
				{
					ownerUnit.crewManager.SetUpdateVisibility();
				}
			}
		}
	}

	/// <summary>
	/// 0 means no surrender is running. Surrender takes effect on the call that brings the
	/// countdown to 0, e.g. 20 calls after StartSurrender.
	/// </summary>
	private void UpdateSurrendering()
	{
		if (surrenderCountdown == 0)
		{
			return;
		}
		surrenderCountdown--;
		if (surrenderCountdown == 0)
		{
			state.isSurrendered = true;
		}
	}

	/// <summary>
	/// This method is part of utility method that returns the number of gunners.
	/// This methid is related to update of gunners in server.
	/// </summary>
	/// <returns></returns>
	internal int GetGunnerCount()
	{
		return gunners.Length;
	}
	/// <summary>
	/// This method is part of utility method that gets nth Gunner.
	/// This methid is related to update of gunners in server.
	/// </summary>
	/// <param name="gunIdx"></param>
	/// <returns></returns>
	internal Gunner GetGunner(int gunIdx)
	{
		// Index -1, an index past the end and a missing gunner array all give null.
		if (gunners == null || gunIdx >= gunners.Length || gunIdx == -1)
			return null;

		return gunners[gunIdx];
	}
	
	/// <summary>Get a gunner that has a specific type.
	/// It is supposed to be only one, so get the first one.</summary>
	internal Gunner GetGunner(GunnerType type)
	{
		for (int g = 0, end = gunners.Length; g < end; g++)
		{
			// Gunners with no ammo are skipped, so a type whose gunners are all empty gives null.
			if (gunners[g].weaponInfo.gunnerType == type && gunners[g].serverWeapon.GetAmmoCount() > 0)
			{
				return gunners[g];
			}
		}
		return null;
	}

	/// <returns>contains the gunner type</returns>
	internal bool HasGunner(GunnerType type)
	{
		for (int g = 0, end = gunners.Length; g < end; g++)
		{
			// Only gunners with ammo left count, so an empty supply manager does not count.
			if (gunners[g].weaponInfo.gunnerType == type && gunners[g].serverWeapon.GetAmmoCount() > 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <returns>the main gunner has the type</returns>
	internal bool IsPrimaryGunnerOfType(GunnerType type)
	{
		return primaryGunner != null && primaryGunner.weaponInfo.gunnerType == type;
	}

	internal bool HasAttackingGunner()
	{
		for (int g = 0, end = this.GetGunnerCount(); g < end; g++)
		{
			if (this.GetGunner(g).serverWeapon.GetAmmoCount() == 0)
				continue;
			WeaponPrototype weapon = this.GetGunner(g).weaponInfo;
			if (weapon.IsAttackingType()) return true;
		}
		return false;
	}

	internal bool HasGroundAttackGunner(bool ignoreGrenades)
	{
		// Infantry checks every gunner. Other units check only the primary gunner.
		if (GetUnitType() == UnitType.Infantry)
		{
			for (int g = 0, end = gunners.Length; g < end; g++)
			{
				if (ignoreGrenades && gunners[g].weaponInfo.gunnerType == GunnerType.Grenade)
				{
					continue;
				}
				if (gunners[g].CanAttackGround())
					return true;
			}
		}
		else if (primaryGunner != null && primaryGunner.CanAttackGround())
		{
			return true;
		}
		return false;
	}

	internal void OnAfterShooting(Gunner gunner)
	{
		bool isPrimaryOneShotCompleted = false;

		// When the primary gunner runs dry with no change pending and no lock, its command is
		// completed and the auto gunner takes over.
		if (primaryGunner != null && primaryGunner.serverWeapon.GetAmmoCount() == 0 && nextPrimaryGunner == null && !IsLocked())
		{
			// complete command first as long as the primary gunner of this unit finish it command 
			if (currentCommand != null && primaryGunner.CurrentCommand != null && primaryGunner.CurrentCommand.EqualsCommand(currentCommand) && primaryGunner.CurrentCommand.authority == CommandAuthority.Unit)
				CompleteCommand(primaryGunner.CurrentCommand.CommandType);

			// complete gunner command (is too late but must be invoked if there is no ammo left for the followed rearm)
			CheckCompleteOneShotAttack(primaryGunner, false);

			// let the unit command system processing it rather than moving the reset command to UnitCommand.cs because in some special condition, ResetCommand is not suitable to be invoked and the RearmMethod is requested instead
			primaryGunner.ResetCommand();
			SwitchToAutoGunner();
		}

		if (gunner == primaryGunner && currentCommand != null && currentCommand.IsAPCRAttack())
		{
			// Reset command flags associated with attack and repeating
			currentCommand.flags ^= CommandFlags.APCRAttack;
			state.isCurrentCommandAPCRAttack = false;
			// The special attack counts as done only if the next queued command can bypass the
			// queue.
			isPrimaryOneShotCompleted = CheckCommandQueueForSpecialAttack();
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsImprovedHEAttack())
		{
			// Reset command flags associated with attack and repeating
			currentCommand.flags ^= CommandFlags.ImprovedHEAttack;
			state.isCurrentCommandImprovedHEAttack = false;
			isPrimaryOneShotCompleted = CheckCommandQueueForSpecialAttack();
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsOneBurstAttack())
		{
			// A one-burst attack is done once the burst counter is back to 0.
			isPrimaryOneShotCompleted = gunner.serverWeapon.burstCounter == 0;
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsImprovedFirePower2Attack())
		{
			// Reset command flags associated with attack and repeating
			currentCommand.flags ^= CommandFlags.ImprovedFirePower2Attack;
			state.isCurrentCommandImprovedFirePower2Attack = false;
			isPrimaryOneShotCompleted = CheckCommandQueueForSpecialAttack();
		}

		if (CheckCompleteOneShotAttack(gunner, isPrimaryOneShotCompleted))
		{
			// Read before ResetTarget and CompleteCommand run, so the type completed is the one
			// the gunner held when it fired.
			var cmdType = gunner.CurrentCommand.CommandType;
			gunner.ResetTarget();
			CompleteCommand(cmdType);

			// The unit stays on the current gunner only when the next unit command is attack-only.
			if (currentCommand == null || !currentCommand.IsAttackingOnly())
				SwitchToAutoGunner();
		}
	}

	private bool CheckCompleteOneShotAttack(Gunner gunner, bool completeSpecial)
	{
		if (gunner == primaryGunner && gunner.CurrentCommand != null)
		{
			if (gunner.CurrentCommand.IsOneShotAttack() || completeSpecial)
			{
				if (ownerUnit != null)
					ownerUnit.CompleteCrewCommand(gunner.CurrentCommand.sourceCommand);

				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Picks the first gunner marked autocast. A non-instant change may still be pending after
	/// this.
	/// </summary>
	private void SwitchToAutoGunner()
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].weaponInfo.autocastByPlayer)
			{
				SwitchPrimaryGunner(gunners[i]);
				break;
			}
		}
	}

	private bool CheckCommandQueueForSpecialAttack()
	{
		if (commandQueue.Count > 0)
		{
			UnitCommand nextCommand = commandQueue.Peek();
			return nextCommand.CanBypassQueue();
		}
		return false;
	}

	internal void ResetGunnerTargetsWithAuthority(CommandAuthority authority)
	{
		for (int g = 0, end = gunners.Length; g < end; g++)
		{
			if (gunners[g].CurrentCommand != null && gunners[g].CurrentCommand.authority == authority)
				gunners[g].ResetTarget();
		}
	}

	private void ResetAllGunnerCommands(bool ignoreSupplyCommands = false)
	{
		// Warships keep their gunner commands.
		if (IsWarship())
		{
			return;
		}
		for (int g = 0, end = gunners.Length; g < end; g++)
		{
			if (ignoreSupplyCommands &&
				(gunners[g].weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
				gunners[g].weaponInfo.gunnerType == GunnerType.FuelSupplyManager))
				continue;
			gunners[g].ResetCommand();
		}
		if (isActive && IsInfantry())
		{
			AddEvent(new OnPrimaryGunnerResetEvent());
		}
	}
	#endregion


	internal bool IsFighter()
	{
		return !Utils.HasAnyFlag(prototype.subtype, Subtype.Transporter | Subtype.Repair | Subtype.Supply | Subtype.CivilCar);
	}

	internal bool IsFighting()
	{
		Vec2 pos = Vec2.zero;
		return primaryGunner != null && primaryGunner.GetCombatLocation(ref pos);
	}

	internal bool IsPrimaryWeaponBusy()
	{
		return primaryGunner != null && primaryGunner.IsBusy();
	}
	#endregion


	#region Death and Survive
	private void OnSurrender()
	{
		state.outlineHighlightState = UnitState.OutlineHighlightState.None;
		// Surrendering infantry is handled like a dead soldier. 600 ticks at 20 per second is 30
		// s, and the owner's crew and the group are told.
		if (prototype.type == UnitType.Infantry)
		{
			// surrender infantry. those action is same with soldier die.
			dieCounter = 600; // 30 sec.

			// Group schloars that this unit is maintaining.
			if (HasOwner())
			{
				ownerUnit.crewManager.OnCrewMemberDied(this);
			}
			if (unitGroup)
			{
				unitGroup.OnUnitDied(this);
			}
			else if (HasOwner() && ownerUnit.unitGroup)
			{
				ownerUnit.unitGroup.CheckWipe();
			}
		}
		else if (IsGroundVehicle() || IsBuilding())
		{
			if (crewManager != null)
			{
				crewManager.OnSurrender();
			}
			// Vehicles and buildings pass surrender to their crew manager and have isSurrendered
			// cleared.
			state.isSurrendered = false;
		}
	}
	/// <summary>
	/// This is the entry of surrenders.
	/// </summary>
	internal void StartSurrender()
	{
		surrenderCountdown = GameLogic.serverFPS; // 1 second

		// Ground vehicles are not reported to statistics as died at this point.
		if (IsGroundVehicle() == false)
			MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, this);
	}

	public void OnDie()
	{
		state.outlineHighlightState = UnitState.OutlineHighlightState.None;
		state.hp = 0;
		// if unit has any delay countdown run it once (some units may have initial delay before starting a fire)
		if (!state.isDead)
		{
			// The die delay runs once per death. The first call sets the counter to a random
			// number of seconds times 20 ticks, e.g. 1.5 s gives 30. Later calls count it down and
			// return early until it reaches 0. A delay that rounds to 0 proceeds at once.
			if (this.prototype.dieDelayMin > 0)
			{
				if (dieDelayCounter > 0)
				{
					dieDelayCounter--;
				}
				else
				{
					dieDelayCounter = Mathf.RoundToInt((Kite.ServerRandom.Range(this.prototype.dieDelayMin, this.prototype.dieDelayMax) * GameLogic.serverFPS));
				}

				if (dieDelayCounter > 0)
					return;
			}
		}

		// Bridges are never marked dead, so the group notice and die area damage below skip them.
		state.isDead = !IsBridge();

		if (prototype.subtype == Subtype.Engineer)
		{
			// there is no die effect for the Engineering team or the unit will just fall.
			dieCounter = GameLogic.serverFPS;		// 1 sec 
		}
		else if (HasOwner() == true)
		{
			dieCounter = 100;		// 5 sec
		}
		else
		{
			dieCounter = 1200;	// 60 sec
		}

		if (prototype.subtype == Subtype.Repair || prototype.subtype == Subtype.Supply)
		{
			DestroyOwnedEngineers();
		}

		if (isBanzaiChargeStarted)
		{
			AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live));
			isBanzaiChargeStarted = false;
		}

		// A unit already walking dead only clears the flag and falls through to the full death
		// handling.
		if (isWalkingDead)
		{
			state.isWalkingDead = false;
		}
		// If this is a ground vehicle, check the chances of going into walking dead icon state
		else if (IsGroundVehicle())
		{
			MonoBehaviourSingleton<Mission>.instance.UnitDied(this);

			if (IsWarshipModule() && ownerUnit != null)
			{
				// Up to six module slots are searched. Only the first slot whose module matches
				// this prototype is decremented.
				for (int i = 0; i < 6; i++)
				{
					if (i >= ownerUnit.prototype.moduleMap.Length)
					{
						break;
					}

					if (ownerUnit.prototype.moduleMap[i].module == this.prototype)
					{
						ownerUnit.state.moduleState[i].currentNumber--;
						break;
					}
				}
			}

			// A walking-dead vehicle returns here without the full death below. The full death
			// runs on a later OnDie call, which clears isWalkingDead through the branch above.
			if (!disableWalkingDead && (this.state.isIntactDead || Kite.ServerRandom.Range(0f, 1f) < 1))
			{
				state.isWalkingDead = true;
				// Lasts between 0.5 and 3 seconds.
				walkingDeadDuration = Kite.ServerRandom.Range(0.5f, 3.0f);

				crewManager.OnDie();
				cargoManager.OnDie();
				moduleManager.OnDie();
				state.snowLayerStrength = 0.0f;

				// If this unit is a unit of a group, group schloars that this unit became dummy.
				var unitGroupInstance = unitGroup;
				if (unitGroupInstance)
				{
					unitGroupInstance.OnUnitDied(this);
				}

				AddEvent(new OnWalkingDieEvent());

				return;
			}
		}
		// If not, the unit is dead
		else
		{
			MonoBehaviourSingleton<Mission>.instance.UnitDied(this);
		}

		UpdateGridCell();

		if (HasOwner())
		{
			ownerUnit.crewManager.OnCrewMemberDied(this);
		}
		if (crewManager != null)
		{
			crewManager.OnDie();
		}
		if (cargoManager != null)
		{
			cargoManager.OnDie();
		}
		if (moduleManager != null)
		{
			moduleManager.OnDie();
		}

		if (serverModel != null)
		{
			serverModel.OnDie();
		}

		// Only a unit marked dead notifies its group, deals die area damage and frees its carrier
		// mission slot.
		if (state.isDead)
		{
			// This unit was a unit of a group, group schloars that this unit became dummy.
			var grp = unitGroup;
			if (grp)
			{
				grp.OnUnitDied(this);
			}
			else if (HasOwner() && ownerUnit.unitGroup)
			{
				ownerUnit.unitGroup.CheckWipe();
			}

			// area damage effect which triggers additional damage when unit dies
			if (prototype.dieAreaEffect != null)
				DamageSystem.AreaDamage(this, prototype.dieAreaEffect, ServerPosition,
					this, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);

			if (carrier != null)
			{
				switch (this.aircraftType)
				{
					case AircraftType.EXTERNAL_AIR_SUPPORT_COUNT:
						carrier.state.navalFightersOnMission--;
						break;
					case AircraftType.NavalBomber:
						carrier.state.navalBombersOnMission--;
						break;
					case AircraftType.NavalTorpedoBomber:
						carrier.state.navalTorpedoBombersOnMission--;
						break;
				}
			}
		}

		FinalizeCurrentCommand();

		state.snowLayerStrength = 0.0f;
		AddEvent(new OnDieEvent(this.IsAtBuildingWindow() && ownerUnit.prototype.type != UnitType.Trench));
	}
	#endregion


	#region Supply & Repair

	/// <summary>Find out closest entry point as a target position of resupply.
	/// good value = unit.GetClosestEntrance;
	/// </summary>
	/// <param name="enteringUnit">Unit that wants to enter.</param>
	/// <param name="enteringDriver">Driver of enteringUnit. Return last valid position if closest point is not validable by the driver with given criteria</param>
	internal void GetClosestEntrance(ServerUnit enteringUnit, DriverBase enteringDriver, out Vector3 targetPoint, out int intParam)
	{
		// Defaults stay as own position and index 0 when there is no model or no entrance passes
		// the driver check.
		targetPoint = this.ServerPosition;
		intParam = 0;
		if (enteringDriver == null)
		{
			enteringDriver = enteringUnit.currentDriver;
		}
		// if model info exists, search driver of units if it has entrance info.
		if (serverModel != null)
		{
			// Squared distances are compared, so no square root is needed.
			float minDist = float.PositiveInfinity;
			for (int ent = 0, end = serverModel.entrances.Count; ent < end; ent++)
			{
				Vector3 entrance = serverModel.entrances[ent].position;

				// Validity check.
				// Search only entrance that is validate search.
				if (enteringDriver != null
					&& !enteringDriver.pathGenerator.RequestPosition(entrance, BlockMap.EBlockFlag.None))
				{
					continue;
				}

				// distance check
				float sqrDist = (entrance - enteringUnit.ServerPosition).sqrMagnitude;
				if (sqrDist < minDist)
				{
					minDist = sqrDist;
					targetPoint = serverModel.entrances[ent].position;
					intParam = ent;
				}
			}
		}
	}

	/// <summary>
	/// True if any non-supply ammo type is at or below the given fraction of its max. With limit
	/// 0.25 and max 40, that is 10 or less. Types with a max of 0 are ignored.
	/// </summary>
	internal bool IsOutOfAmmo(float indicatorLimit = 0f)
	{
		for (int g = 0, endGunner = this.gunners.Length; g < endGunner; g++)
		{
			for (int p = 0, endP = this.gunners[g].weaponInfo.projectiles.Length; p < endP; p++)
			{
				AmmoType ammo = this.gunners[g].weaponInfo.projectiles[p].ammo;
				if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
					continue;
				int max = this.state.resources.GetMaxAmmoCount(ammo);
				if (max > 0 && this.state.resources.GetAmmoCount(ammo) <= indicatorLimit * max)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// True only if every tracked ammo type is empty. It is false when no type is tracked at all.
	/// </summary>
	internal bool IsFullyOutOfAmmo()
	{
		bool anyComputed = false;
		for (int g = 0, endGunner = this.gunners.Length; g < endGunner; g++)
		{
			for (int p = 0, endP = this.gunners[g].weaponInfo.projectiles.Length; p < endP; p++)
			{
				AmmoType ammo = this.gunners[g].weaponInfo.projectiles[p].ammo;
				if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
					continue;
				int max = this.state.resources.GetMaxAmmoCount(ammo);
				if (max > 0)
				{
					if (this.state.resources.GetAmmoCount(ammo) > 0)
					{
						return false;
					}
					anyComputed = true;
				}
			}
		}
		return anyComputed;
	}

	/// <summary>
	/// Cost is ammoSupplyCost times the missing rounds, truncated per projectile. With cost 2.5,
	/// max 40 and current 30, that is 25.
	/// </summary>
	internal int GetRequiredAmmoSupply(int gunnerIdx)
	{
		int ret = 0;
		for (int p = 0, end = this.gunners[gunnerIdx].weaponInfo.projectiles.Length; p < end; p++)
		{
			AmmoType ammo = this.gunners[gunnerIdx].weaponInfo.projectiles[p].ammo;
			if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
				continue;
			int max = this.state.resources.GetMaxAmmoCount(ammo);
			int current = this.state.resources.GetAmmoCount(ammo);
			if (max > current)
			{
				ret += (int)(gunners[gunnerIdx].weaponInfo.projectiles[p].ammoSupplyCost * (max - current));
			}
		}
		return ret;
	}

	internal int GetRequiredAmmoSupplyCapped(int gunnerIdx, float ratioNormalized = 1f)
	{
		int ret = 0;
		// The max is scaled and truncated before comparing. Max 40 at ratio 0.5 gives 20, so a
		// current of 30 needs nothing.
		ratioNormalized = Mathf.Clamp(ratioNormalized, 0f, 1f);
		for (int p = 0, end = this.gunners[gunnerIdx].weaponInfo.projectiles.Length; p < end; p++)
		{
			AmmoType ammo = this.gunners[gunnerIdx].weaponInfo.projectiles[p].ammo;
			if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
				continue;
			int max = (int)(this.state.resources.GetMaxAmmoCount(ammo) * ratioNormalized);
			int current = this.state.resources.GetAmmoCount(ammo);
			if (max > current)
			{
				ret += (int)(gunners[gunnerIdx].weaponInfo.projectiles[p].ammoSupplyCost * (max - current));
			}
		}
		return ret;
	}

	/// <summary>
	/// An ammo type shared by two gunners is counted once for each gunner.
	/// </summary>
	internal int GetRequiredAmmoSupply()
	{
		int ret = 0;
		for (int g = 0, endGunner = this.gunners.Length; g < endGunner; g++)
		{
			ret += this.GetRequiredAmmoSupply(g);
		}
		return ret;
	}

	internal SupportRequestTypes GetSupportRequestTypes()
	{
		SupportRequestTypes result = SupportRequestTypes.None;
		if (state.engineDamaged || state.trackDamaged || state.gunDamaged)
		{
			result |= SupportRequestTypes.Repair;
		}
		if (IsOutOfAmmo())
		{
			result |= SupportRequestTypes.Ammo;
		}
		if (IsOutOfFuel())
		{
			result |= SupportRequestTypes.Fuel;
		}
		if (Utils.HasAnyFlag(result, SupportRequestTypes.Repair | SupportRequestTypes.Ammo | SupportRequestTypes.Fuel))
		{
			result ^= SupportRequestTypes.None;
		}
		return result;
	}

	/// <summary>
	/// Returns how many projectile entries were topped up. Rounds added are rate over cost: rate 10
	/// and cost 2.5 give 4. Fast loading is a percent bonus: 20 means times 1.2.
	/// </summary>
	internal int ResupplyAmmoUnit(int gunnerIdx, bool fastLoading)
	{
		int gunnersResupplied = 0;
		for (int p = 0, end = this.gunners[gunnerIdx].weaponInfo.projectiles.Length; p < end; p++)
		{
			ProjectilePrototype projectile = this.gunners[gunnerIdx].weaponInfo.projectiles[p];
			int max = this.state.resources.GetMaxAmmoCount(projectile.ammo);
			int current = this.state.resources.GetAmmoCount(projectile.ammo);
			if (max > current)
			{
				float supplyRate = DamageSystemPrototype.instance.resupplyAmount;
				if (fastLoading)
				{
					supplyRate *= 1.0f + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
				}
				if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
				{
					supplyRate *= DamageSystemPrototype.instance.easyModeParams.resourceLoadingMultiplier;
				}
				this.state.resources.AddAmmo(gunners[gunnerIdx].weaponInfo.projectiles[p].ammo, supplyRate / projectile.ammoSupplyCost);
				gunnersResupplied++;
			}
		}
		return gunnersResupplied;
	}

	/// <summary>
	/// Both the tank fraction and the carried supply fuel must be at or below the limit. Units with
	/// no fuel capacity are never out.
	/// </summary>
	internal bool IsOutOfFuel(float indicatorLimit = 0f)
	{
		if (prototype.fuel > 0 && state.resources.fuel <= indicatorLimit && state.resources.supply.fuel <= indicatorLimit)
		{
			return true;
		}
		return false;
	}

	internal float GetRequiredFuelSupply()
	{
		if (prototype.fuel == 0f)
		{
			return 0f;
		}
		// Fuel is stored as a 0..1 fraction. Capacity 200 at 0.25 needs 200 - 50 = 150.
		return this.prototype.fuel - state.resources.fuel * this.prototype.fuel;
	}

	internal void ResupplyFuelUnit(bool fastLoading)
	{
        if (this.state.resources.fuel < 1f)
		{
			float supplyRate = DamageSystemPrototype.instance.fuelResupplyAmount;
			if (fastLoading)
			{
				supplyRate *= 1.0f + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
			}
			if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
			{
				supplyRate *= DamageSystemPrototype.instance.easyModeParams.resourceLoadingMultiplier;
			}
			// Rate over capacity converts to a fraction: 10 over 200 adds 0.05 per call, clamped
			// to 1.
			this.state.resources.fuel += supplyRate / this.prototype.fuel;
			if (this.state.resources.fuel > 1f)
			{
				this.state.resources.fuel = 1f;
			}
		}

    }

	[System.Flags]
	internal enum SupplyNeed
	{
		None = 0,
		Fuel = 1 << 0,
		Ammo = 1 << 1
	}

	internal SupplyNeed GetSupplyTransferNeed()
	{
		SupplyNeed supplyNeed = SupplyNeed.None;
		float fuel;
		float ammo;
		GetSupplyTransferNeed(out fuel, out ammo);
		if (fuel > 0f)
		{
			supplyNeed |= SupplyNeed.Fuel;
		}
		if (ammo > 0f)
		{
			supplyNeed |= SupplyNeed.Ammo;
		}
		return supplyNeed;
	}

	internal void GetSupplyTransferNeed(out float fuel, out float ammo)
	{
		fuel = 0f;
		ammo = 0f;
		if (this.prototype.supply.fuel > 0f)
		{
			// Supply stocks are fractions too. Capacity 100 at 0.4 needs 60.
			fuel = this.prototype.supply.fuel - this.state.resources.supply.fuel * this.prototype.supply.fuel;
		}
		if (this.prototype.supply.ammo > 0f)
		{
			ammo = this.prototype.supply.ammo - this.state.resources.supply.ammo * this.prototype.supply.ammo;
		}
	}

	internal bool NeedCriticalRepair()
	{
		return state.trackDamaged ||
			state.engineDamaged ||
			state.gunDamaged;
	}

	internal bool NeedRepair(PlayerId questioner)
	{
		if (IsBridge())
		{
			return IsRepairableBridge() || IsDeployablePontoon();
		}
		// && binds tighter than ||, so the skill check applies only to the hp test. Any damage
		// flag alone is enough. The threshold is a percent: 50 means hp below 0.5.
		if (state.trackDamaged ||
			state.engineDamaged ||
			state.gunDamaged ||
			state.isCriticalDamaged ||
			state.hp < 0.01f * SkillSystemPrototype.instance.repairSkill.repairThreshold && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(questioner, SkillType.Repair))
		{
			return true;
		}
		if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
		{
			float repairThreshold = (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(questioner, SkillType.Repair)) ? DamageSystemPrototype.instance.easyModeParams.repairThreshold : DamageSystemPrototype.instance.easyModeParams.repairThresholdWithSkill;
			if (state.hp < repairThreshold)
			{
				return true;
			}
		}
		return false;
	}

	internal bool CanBeReinforced()
	{
		// Reinforcing is allowed above full hp. A reinforceHP of 20 allows up to hp 1.2.
		return prototype.IsReinforcable() && state.hp <= 1f + 0.01f * SkillSystemPrototype.instance.addon4SkillParams.reinforceHP;
	}

	#endregion

	#region Engineer Service
	internal int GetFreeEngineerPosition(ServerUnit engineerUnit, out Vector3 engineerPosition)
	{
		engineerPosition = Vector3.zero;
		// Without engineer transforms there are three fixed slots. The engineer gets its own slot
		// or the first free one, and the position stays zero.
		if (serverModel == null || serverModel.engineerTransforms.Count == 0)
		{
			for (int e = 0; e < 3; e++)
			{
				if (usedEngineerSlots[e] == engineerUnit || usedEngineerSlots[e] == null)
				{
					return e;
				}
			}
			return -1;
		}
		float minDist = float.PositiveInfinity;
		int minIdx = -1;
		// The engineer's own slot wins at once. Otherwise the free slot nearest the engineer is
		// taken.
		for (int e = 0, endE = serverModel.engineerTransforms.Count; e < endE; e++)
		{
			if (usedEngineerSlots[e] == engineerUnit)
			{
				engineerPosition = serverModel.engineerTransforms[e].position;
				return e;
			}
			else if (usedEngineerSlots[e] == null)
			{
				float dist = (serverModel.engineerTransforms[e].position - engineerUnit.ServerPosition).sqrMagnitude;
				if (dist < minDist)
				{
					minIdx = e;
					minDist = dist;
					engineerPosition = serverModel.engineerTransforms[e].position;
				}
			}
		}
		return minIdx;
	}

	/// <summary>
	/// Get the engineer position in respect of how accessible there are to the the engineering unit
	/// </summary>
	internal Vector3 GetClosestAccessibleBridgeEngineerPosition(ServerUnit engineerUnit)
	{
		// If a bridge has more than one overlapping engineering model, it's needed to find out which it if the access to engine repair
		var bsm = serverModel as BridgeServerModel;
		if (bsm != null)
		{
			return bsm.GetClosestAccessibleEngineerPosition(engineerUnit);
		}

		return this.ServerPosition;
	}

	/// <summary>
	/// Exact index of usable engineer position if the engineer already locked position.
	/// </summary>
	internal int GetEngineerPosition(ServerUnit engineerUnit, out Vector3 engineerPosition)
	{
		for (int e = 0; e < 3; e++)
		{
			if (usedEngineerSlots[e] == engineerUnit)
			{
				if (serverModel != null && e < serverModel.engineerTransforms.Count)
				{
					engineerPosition = serverModel.engineerTransforms[e].position;
				}
				else
				{
					// Without a matching transform, the engineer stays where it is.
					engineerPosition = engineerUnit.ServerPosition;
				}
				return e;
			}
		}
		engineerPosition = Vector3.zero;
		return -1;
	}

	internal void OccupyEngineerPosition(ServerUnit engineerUnit, int engineerSlotIdx)
	{
		// Only slots 0 to 2 exist. An out-of-range index is logged and nothing is occupied.
		if (engineerSlotIdx < 0 || engineerSlotIdx >= 3)
		{
			Debug.LogError("OccupyEngineerPosition invalid slotIdx: " + engineerSlotIdx);
		}
		else
		{
			usedEngineerSlots[engineerSlotIdx] = engineerUnit;
			engineerUnit.currentEngineerSlotIdx = engineerSlotIdx;
		}
	}

	internal Vector3 GetCloseDemolishPoint(Vector3 from)
	{
		Vector3 p = Vector3.zero;
		Vector3 d = Vector3.zero;
		// Only the point is used. The direction output is discarded.
		GetDemolishPoints(from, ref p, ref d);
		return p;
	}

	#endregion
}
