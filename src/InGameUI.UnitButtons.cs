/*
 * Rebuilds the in-game command bar from the local player's resources and the current unit
 * selection, then applies the result in one step. One pass first hides and un-sticks every button
 * and shows the air-support and artillery buttons. If a fully captured factory of the player's
 * team is selected, only its purchase panel is shown and the method returns early. Otherwise every
 * selected controllable unit is folded into flags, counters and minimum cooldown ratios. Fixed
 * priority chains then turn those into at most one button per group. ApplyNewStates must run last
 * on both paths, since ShowButton and StuckButton only stage the new state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// Uses the counter fields and the buttons and buttonsStucked collections as shared scratch
	/// state, so the selection counts stay readable by other members of the class after this
	/// returns.
	/// </summary>
	private void UpdateUnitButtons()
	{
		// The counters are fields, not locals, so they are zeroed here before anything is counted
		// again.
		selectedUnitCount = 0;
		selectedNotSufferingInfantryCount = 0;
		selectedInfantryUnitCount = 0;
		selectedNotSufferingInfantryCount = 0;
		selectedVehicleCount = 0;
		selectedArmorCount = 0;
		selectedWatercraftCount = 0;
		selectedAmphibianCount = 0;

		// Starting from all buttons hidden and un-stuck means any button not shown again below
		// disappears this frame.
		foreach (var button in buttons)
		{
			button.visible = false;
			button.stuck = false;
		}
		// buttonsStucked is a separate per-button array from the stuck flag on each button, so
		// both have to be cleared.
		for (int i = 0, iEnd = buttonsStucked.Length; i < iEnd; i++)
		{
			buttonsStucked[i] = false;
		}

		Player player = GameLogic.instance.GetLocalPlayer();
		// With no local player, the support buttons are skipped entirely.
		if (player)
		{
			// The ratio of current to full cooldown, for example 15 / 60 = 0.25, is what the
			// support buttons receive as their progress.
			float airSupportCooldownState = player.airSupportCooldownCurrentTime / player.airSupportCooldownFullTime;
			// When the current weather disables air support, the aircraft buttons receive 1.0
			// instead of the real ratio.
			float airSupportMaxCooldownState = (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled ? 1.0f : airSupportCooldownState);
			if (player.IsAircraftAvaliable(AircraftType.Fighter))
			{
				ShowButton(CommandButtonType.FighterButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Fighter), airSupportMaxCooldownState, player.GetAvaliableAircraft(AircraftType.Fighter));
			}
			if (player.IsAircraftAvaliable(AircraftType.TacBomber))
			{
				ShowButton(CommandButtonType.TacBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.TacBomber), airSupportMaxCooldownState, player.GetAvaliableAircraft(AircraftType.TacBomber));
			}
			if (player.IsAircraftAvaliable(AircraftType.Recon))
			{
				ShowButton(CommandButtonType.ReconButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Recon), airSupportMaxCooldownState, player.GetAvaliableAircraft(AircraftType.Recon));
			}
			if (player.IsAircraftAvaliable(AircraftType.HeavyBomber))
			{
				ShowButton(CommandButtonType.HeavyBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.HeavyBomber), airSupportMaxCooldownState, player.GetAvaliableAircraft(AircraftType.HeavyBomber));
			}
			if (player.IsAircraftAvaliable(AircraftType.ParatrooperPlane))
			{
				// The fourth argument carries the paratrooper squad size here, the same slot that
				// factory buttons fill with a crew count.
				ShowButton(CommandButtonType.ParatrooperPlaneButton, null, 0, player.GetParatrooperSquadSize(), player.GetAirSupportPrice(AircraftType.ParatrooperPlane), airSupportMaxCooldownState, player.GetAvaliableAircraft(AircraftType.ParatrooperPlane));
			}
			if (player.IsArtilleryStrikeAvaliable())
			{
				// Artillery uses the raw cooldown ratio, which ignores the weather rule, and -1 in
				// the price slot.
				ShowButton(CommandButtonType.ArtilleryButton, null, 0, 0, -1, airSupportCooldownState, player.GetAvaliableArtilleryStrike());
			}
			if (player.IsArtilleryBarrageAvaliable())
			{
				ShowButton(CommandButtonType.ArtilleryBarrageButton, null, 0, 0, -1, airSupportCooldownState, player.GetAvaliableArtilleryBarrage());
			}
		}

		// The factory check runs before any unit-command logic, and the first qualifying factory
		// decides the whole panel.
		foreach (Unit state in GameLogic.instance.selectedClientUnits)
		{
			if (state.team != player.team) continue;
			// Only a factory whose captureState is exactly 1f qualifies, and only if its team
			// matches the local player's team.
			if (state.prototype.factoryType != FactoryType.Not && state.state.captureState == 1f)
			{
				// The purchasable items come from the player's general, looked up through
				// safeGeneralIndex.
				List<MultiplayerPrototype.FactoryItem> currentFactory = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
				selectedUnitCount++;
				float cooldownState = 0f;
				// Factory cooldowns are stored per player ident. The ratio is taken only when the
				// full time is positive, so a zero full time gives 0 instead of a division by
				// zero. For example, 3 / 12 = 0.25.
				if (state.state.factoryCooldownFullTimeByPlayer[(int)player.ident] > 0f) cooldownState = state.state.factoryCooldownCurrentTimeByPlayer[(int)player.ident] / state.state.factoryCooldownFullTimeByPlayer[(int)player.ident];
				int unitCount = GameLogic.GetPreparedItemsUnitCount(state.state, player.ident);
				for (int index = 0, indexEnd = currentFactory.Count; index < indexEnd; index++)
				{
					// Buy buttons are consecutive enum values from BuyUnitButtonStart, so the
					// third item (index 2) maps to BuyUnitButtonStart + 2, and every item shares
					// the same prepared-unit count and cooldown.
					ShowButton((CommandButtonType)((int)CommandButtonType.BuyUnitButtonStart + index), currentFactory[index].prototype, unitCount, currentFactory[index].crewPrototypes.Length, currentFactory[index].price, cooldownState);
				}
				ServerUnit.BuyingOrder order = state.state.preparedOrderByPlayer[(int)player.ident];
				// Cancel and confirm appear only while this player's prepared order still has
				// unprocessed items.
				if (!order.isProcessed && order.items != null && order.items.Count > 0)
				{
					ShowButton(CommandButtonType.FactoryCancelButton, null, 0, 0, -1, cooldownState);
					ShowButton(CommandButtonType.FactoryConfirmButton, null, 0, 0, -1, cooldownState);
				}
				// The early return means none of the unit command buttons below are shown while a
				// factory panel is open.
				ApplyNewStates();
				return;
			}
		}

		// Per-selection accumulators. Flags become true if any one qualifying unit has the
		// feature, and counts are summed over the units.
		bool foundCommandableUnit = false;
		bool foundNonWatercraft = false;
		bool foundOffensiveBehaviour = false;
		bool foundLoad = false;
		bool foundLay = false;
		bool foundBackMove = false;
		bool foundAttackGround = false;
		bool showFlakButton = false;
		bool fillFlak = false;
		float maxFlakLoad = 0f;
		int grenadeCount = 0;
		int navalFighterCount = 0;
		int navalBomberCount = 0;
		int navalTorpedoBomberCount = 0;
		float navalDeployLoad = 0f;
		bool fillNavalDeploy = false;
		int torpedoCount = 0;
		float maxTorpedoLoad = 0f;
		bool fillTorpedo = false;
		int satchelChargeCount = 0;
		int shovelCount = 0;
		HeavyGunType heavyGun = HeavyGunType.None;
		int panzerfaustCount = 0;
		int grenadeATCount = 0;
		int apcrAmmoCount = 0;
		int improvedHEAmmoCount = 0;
		int improvedFirePower2AmmoCount = 0;
		int reinforceCount = 0;
		bool foundHealing = false;
		bool foundMedicineHeal = false;
		// foundRepair is a field rather than a local, so its result is visible outside this
		// method.
		foundRepair = false;
		bool foundDemolisher = false;
		int TNTCount = 0;
		bool foundDetonateTNT = false;
		int mineCount = 0;
		int seaMineCount = 0;
		// Starting at float.MaxValue lets the loop keep the smallest ratio seen. The value stays
		// there if no warship has a mine kit with a positive reload time.
		float seaMineState = float.MaxValue;
		bool foundDisarmMine = false;
		bool foundAmmoSupply = false;
		bool foundFuelSupply = false;
		bool foundSupplyTransfer = false;
		bool foundSufferingWithMedkit = false;
		bool foundEmergencySupplies = false;
		bool foundMedkit = false;
		bool foundRepairkit = false;
		bool foundOpenHatch = false;
		bool foundCloseHatch = false;
		bool foundUnloadAll = false;
		bool foundUnloadPassengers = false;
		bool foundBuildingUnload = false;
		bool foundWatercraftCargo = false;
		bool detectTowing = false;
		bool detectRequestTow = false;
		bool towingActive = false;
		bool detectRescueTowing = false;
		bool detectRequestRescueTow = false;
		bool rescueTowingActive = false;
		bool foundIndependentUnit = false;
		bool foundFortification = false;
		int tankSmokeGrenadeCount = 0;
		int soldierSmokeGrenadeCount = 0;
		bool isRam = false;
		bool foundBanzaiCharge = false;
		float banzaiChargeState = float.MaxValue;
		bool foundDeployedHeavyGun = false;
		bool selectedDeployHeavyGun = false;
		// The subtype picked in the info panel filters which units contribute ability buttons, and
		// Subtype.Not means no filter.
		Subtype selectedSubtype = GameParams.UIParams.groupSelectionOrder[MonoBehaviourSingleton<InfoPanelUI>.instance.selectedSubTypeIndex];
		// These hold the "most ready" flak and torpedo weapons across all modules of the selected
		// warships.
		ClientWeapon maxFlakReadyWeapon = null;
		ClientWeapon maxTorpedoReadyWeapon = null;

		foreach (Unit state in GameLogic.instance.controllableClientUnits)
		{
			// Only units owned by the local player count, and enemy-aligned ones are also dropped.
			if (state.state.player != GameLogic.instance.localPlayer) continue;

			Unit.UnitAlignment alignment = state.GetUnitAlignment(GameLogic.instance.localPlayer);
			if (alignment == Unit.UnitAlignment.Enemy) continue;
			
			// A crew unit inside a building counts as selected when its building is selected.
			// Mortars are excluded unless the owner is a trench.
			bool crewInBuilding = state.IsInBuilding() && state.ownerUnit.isSelected && ((state.prototype.subtype != Subtype.Mortar) || (state.ownerUnit.prototype.type == UnitType.Trench));
			bool crewInDiggedHole = state.IsInDiggedHole() && state.ownerUnit.isSelected;
			// Warship modules are checked before the selection filter because they are reached
			// through their selected owner ship, not through their own selection.
			if (state.IsWarshipModule() && state.ownerUnit.isSelected && state.GetWeapon(WeaponType.ManualFlak) != null)
			{
				showFlakButton = true;
				ClientWeapon flakWeapon = state.GetWeapon(WeaponType.ManualFlak);
				// A new flak weapon replaces the current best only if both its shot progress and
				// its reload progress are larger. For example, a best at 0.3/0.5 is kept over a
				// candidate at 0.4/0.4.
				if (flakWeapon != null && (maxFlakReadyWeapon == null || (maxFlakReadyWeapon.state.shotProgress < flakWeapon.state.shotProgress && maxFlakReadyWeapon.state.reloadProgress < flakWeapon.state.reloadProgress)))
				{
					maxFlakReadyWeapon = flakWeapon;
					// While reloading, the button shows reload progress; otherwise it shows the
					// owner ship's busy progress.
					maxFlakLoad = (maxFlakReadyWeapon.state.isReloading ? maxFlakReadyWeapon.state.reloadProgress : maxFlakReadyWeapon.unit.ownerUnit.state.busyProgress);
					fillFlak = maxFlakReadyWeapon.state.isFiring;
				}
			}
			if (state.IsWarshipModule() && state.ownerUnit.isSelected)
			{
				ClientWeapon torpedoWeapon = state.GetPrimaryWeapon();
				// A primary weapon counts as a torpedo launcher when its first projectile type is
				// Torpedo, and the same "both progresses larger" rule picks the best one.
				if (torpedoWeapon != null && torpedoWeapon.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo && (maxTorpedoReadyWeapon == null || (maxTorpedoReadyWeapon.state.shotProgress < torpedoWeapon.state.shotProgress && maxTorpedoReadyWeapon.state.reloadProgress < torpedoWeapon.state.reloadProgress)))
				{
					maxTorpedoReadyWeapon = torpedoWeapon;
					maxTorpedoLoad = (maxTorpedoReadyWeapon.state.isReloading ? maxTorpedoReadyWeapon.state.reloadProgress : maxTorpedoReadyWeapon.state.shotProgress);
					fillTorpedo = maxTorpedoReadyWeapon.state.isFiring;
				}
			}
			// With several selected units that have a naval deployer, each overwrites these
			// values, so the last one in iteration order wins.
			if (state.isSelected && state.GetWeapon(GunnerType.NavalDeployer) != null)
			{
				UnitState.GunnerState gunner = state.state.gunners[state.state.primaryGunnerIndex];
				navalDeployLoad = (gunner.isReloading ? gunner.reloadProgress : gunner.shotProgress);
				fillNavalDeploy = gunner.isFiring;
			}
			// From here on, the unit must be selected itself or be crew of a selected building or
			// dug-in hole.
			if (!state.isSelected && !crewInBuilding && !crewInDiggedHole) continue;
			if (state.isDead) continue;
			// Units that have an owner are skipped unless they are that kind of crew, so their
			// owner stands for them.
			if (state.HasOwner() && !crewInBuilding && !crewInDiggedHole) continue;
			
			// Counting happens before the aircraft, mine and subtype filters, so those units still
			// appear in the selection counts.
			selectedUnitCount++;
			if (state.prototype.type == UnitType.Infantry)
			{
				selectedInfantryUnitCount++;
				// Crew inside a building never counts as non-suffering infantry, which keeps them
				// out of the scatter check further down.
				if (!state.state.isSuffering && !crewInBuilding)
					selectedNotSufferingInfantryCount++;
			}
			else if (state.prototype.type == UnitType.Vehicle)
				selectedVehicleCount++;
			else if (state.prototype.type == UnitType.Armor && !Utils.HasFlag(state.prototype.auxType, AuxiliaryType.DeployedHeavyGun))
				selectedArmorCount++;
			// The watercraft and amphibious flags are tested on their own, so one unit can raise
			// several counters.
			if (Utils.HasFlag(state.prototype.auxType, AuxiliaryType.Watercraft))
				selectedWatercraftCount++;
			if (Utils.HasFlag(state.prototype.auxType, AuxiliaryType.Amphibious))
				selectedAmphibianCount++;
			// Aircraft add to the counts but offer no commands here.
			if (state.prototype.type == UnitType.Aircraft) continue;
			// A selected TNT charge shows the detonate button at once, while mines are counted and
			// then skipped.
			if (state.prototype.type == UnitType.TNT)
			{
				foundDetonateTNT = true;
				ShowButton(CommandButtonType.DetonateTNTButton, 0f);
			} else if (state.prototype.type == UnitType.Mine) continue;
			else
			{
				foundCommandableUnit = true;
				if (state.prototype.watercraftType == WatercraftType.Not) foundNonWatercraft = true;
				// Towing is checked only for units that match the subtype filter. Rescue towing
				// goes first because its rescueTowingActive result feeds CheckTowingOptions.
				if (selectedSubtype == Subtype.Not || selectedSubtype == state.prototype.subtype)
				{
					CheckRescueTowingOptions(state, ref detectRescueTowing, ref detectRequestRescueTow, ref rescueTowingActive);
					CheckTowingOptions(state, rescueTowingActive, ref detectTowing, ref detectRequestTow, ref towingActive);
				}
				// Units under a master unit stop here, after the tow checks but before any other
				// command button.
				if (state.HasMasterUnit()) continue;
				foundIndependentUnit = true;
				// Crew inside a building and dug-in holes do not set the offensive-behaviour flag.
				if (state.state.behaviour == UnitState.Behaviour.Offensive && !crewInBuilding && state.prototype.auxType != AuxiliaryType.DiggedHole) foundOffensiveBehaviour = true;
				if (state.state.resources.emergencySupplies)
				{
					foundEmergencySupplies = true;
				}
				if (state.state.resources.medkit && !crewInBuilding)
				{
					foundMedkit = true;
					if (state.state.isSuffering) foundSufferingWithMedkit = true;
				}
				// Suffering units can still enable emergency supplies and medkit, which is why
				// those checks come before this skip.
				if (state.state.isSuffering) continue;
				// Warships other than aircraft carriers get Focus Target instead of Attack.
				if (state.IsWarship() && !Utils.HasFlag(state.prototype.watercraftType, WatercraftType.AircraftCarrier)) ShowButton(CommandButtonType.FocusTargetButton, 0f);
				else if (state.GetPrimaryWeapon() != null)
				{
					if (state.HasAttackingGunner()) ShowButton(CommandButtonType.AttackButton, 0f);
					if (state.HasGroundAttackGunner(true)) foundAttackGround = true;
				}
				// Units that can move but sit in a building or hole get no move buttons. The stuck
				// button follows the current command, with back-move and turn checked before
				// general movement.
				if (state.CanMove() && !crewInBuilding && !crewInDiggedHole)
				{
					ShowButton(CommandButtonType.MoveButton, 0f);
					ShowButton(CommandButtonType.RotateButton, 0f);
					if (state.IsGroundVehicle()) foundBackMove = true;
					if (state.state.currentCommandType == UnitCommandType.BackMoveToPoint) StuckButton(CommandButtonType.BackMoveButton);
					else if (state.state.currentCommandType == UnitCommandType.TurnToDir) StuckButton(CommandButtonType.RotateButton);
					else if (UnitCommand.IsMovementType(state.state.currentCommandType) && !UnitCommand.IsAttacking(state.state.currentCommandType)) StuckButton(CommandButtonType.MoveButton);
				}
				// Stop is shown for an attack, for any of the listed long-running orders, or while
				// fighting. Showing it more than once just sets the same button again.
				if (UnitCommand.IsAttacking(state.state.currentCommandType)) ShowButton(CommandButtonType.StopButton, 0f);
				if (state.state.currentCommandType == UnitCommandType.FollowUnit ||
					state.state.currentCommandType == UnitCommandType.LoadUnit ||
					state.state.currentCommandType == UnitCommandType.Repair ||
					state.state.currentCommandType == UnitCommandType.DeployBridge ||
					state.state.currentCommandType == UnitCommandType.AmmoResupply ||
					state.state.currentCommandType == UnitCommandType.FuelResupply ||
					state.state.currentCommandType == UnitCommandType.TransferSupply ||
					state.state.currentCommandType == UnitCommandType.TurnToDir ||
					state.state.currentCommandType == UnitCommandType.TurnToDirInPlace ||
					state.state.currentCommandType == UnitCommandType.MoveToPoint ||
					state.state.currentCommandType == UnitCommandType.MoveToPointWithDir ||
					state.state.currentCommandType == UnitCommandType.MoveOnPath ||
					state.state.currentCommandType == UnitCommandType.BackMoveToPoint ||
					state.state.currentCommandType == UnitCommandType.DigIn ||
					state.state.currentCommandType == UnitCommandType.DeployHeavyGun ||
					state.state.currentCommandType == UnitCommandType.UndeployHeavyGun ||
					state.state.currentCommandType == UnitCommandType.LayTNT ||
					state.state.currentCommandType == UnitCommandType.LayMine ||
					state.state.currentCommandType == UnitCommandType.DisarmMine ||
					state.state.currentCommandType == UnitCommandType.RequestTow ||
					state.state.currentCommandType == UnitCommandType.RequestRescueTow ||
					state.state.currentCommandType == UnitCommandType.ReinforceUnit) ShowButton(CommandButtonType.StopButton, 0f);
				if (state.IsFighting()) ShowButton(CommandButtonType.StopButton, 0f);
				// Units outside the chosen subtype keep the move, attack and stop buttons set
				// above, but add nothing to the ability flags below.
				if (selectedSubtype != Subtype.Not && selectedSubtype != state.prototype.subtype) continue;
				// Lay or stand and load are offered only for infantry outside buildings and holes,
				// and not for mortars. One lying, non-suffering unit switches the posture button
				// to Stand.
				if (state.prototype.type == UnitType.Infantry && !crewInBuilding && state.prototype.subtype != Subtype.Mortar && !crewInDiggedHole)
				{
					foundLoad = true;
					if (state.state.baseStance == UnitState.Stance.Lying && !state.state.isSuffering) foundLay = true;
				}
				
				// A unit that can build a fortification, or one already fortified, enables the
				// button, and an existing fortification also marks it stuck.
				if (state.CanHaveFortification())
				{
					foundFortification = true;
				}
				if (state.state.isFortified || state.state.isFortifiedBunker)
				{
					foundFortification = true;
					StuckButton(CommandButtonType.FortifiedButton);
				}
				// Sea mines use the smallest per-warship ratio of next shot time to reload time.
				// For example, 2/10 and 6/10 give 0.2.
				if (state.IsWarship())
				{
					seaMineCount += state.state.resources.mine;
					ClientWeapon mineKit = state.GetWeapon(GunnerType.MineKit);
					if (mineKit != null && mineKit.weaponInfo.reloadTime > 0f)
					{
						float deployState = mineKit.state.nextShotTime / mineKit.weaponInfo.reloadTime;
						if (deployState < seaMineState) seaMineState = deployState;
					}
				}
				// Stuck states and most ability flags need a primary weapon.
				if (state.GetPrimaryWeapon() != null)
				{
					if (state.IsAmmoLoading()) StuckButton(CommandButtonType.AmmoResupplyButton);
					if (state.IsFuelLoading()) StuckButton(CommandButtonType.FuelResupplyButton);
					if (state.state.currentCommandType == UnitCommandType.DeployBridge) StuckButton(CommandButtonType.BridgeDeployButton);
					else if (state.IsRepairing()) StuckButton(CommandButtonType.RepairButton);
					else if (state.IsReinforcing()) StuckButton(CommandButtonType.ReinforceButton);
					// APCR and improved HE are independent checks. Improved firepower 2 heads the
					// else-if chain, so when it holds, none of the later buttons are marked stuck.
					if (UnitCommand.IsAttacking(state.state.currentCommandType))
					{
						if (state.state.isCurrentCommandAPCRAttack) StuckButton(CommandButtonType.AttackWithAPCRButton);
						if (state.state.isCurrentCommandImprovedHEAttack) StuckButton(CommandButtonType.AttackWithImprovedHEButton);
						if (state.state.isCurrentCommandImprovedFirePower2Attack) StuckButton(CommandButtonType.AttackWithFirepower2Button);
						else if (state.state.currentCommandType == UnitCommandType.AttackGround) StuckButton(CommandButtonType.AttackGroundButton);
						else if (state.state.currentCommandType == UnitCommandType.DeployFighter) StuckButton(CommandButtonType.DeployFighterButton);
						else if (state.state.currentCommandType == UnitCommandType.DeployBomber) StuckButton(CommandButtonType.DeployBomberButton);
						else if (state.state.currentCommandType == UnitCommandType.DeployTorpedoBomber) StuckButton(CommandButtonType.DeployTorpedoBomberButton);
						else if (state.state.currentCommandType == UnitCommandType.AttackUnitWithGrenade || state.state.currentCommandType == UnitCommandType.AttackGroundWithGrenade) StuckButton(CommandButtonType.GrenadeButton);
						else if (state.state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge || state.state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge) StuckButton(CommandButtonType.SatchelChargeButton);
						else if (state.state.currentCommandType == UnitCommandType.DigIn) StuckButton(CommandButtonType.DigInButton);
						else if (state.state.currentCommandType == UnitCommandType.Scatter) StuckButton(CommandButtonType.ScatterButton);
						else if (state.state.currentCommandType == UnitCommandType.AttackUnitWithPanzersfaust || state.state.currentCommandType == UnitCommandType.AttackGroundWithPanzerfaust) StuckButton(CommandButtonType.PanzerfaustButton);
						else if (state.state.currentCommandType == UnitCommandType.AttackUnitWithGrenadeAT || state.state.currentCommandType == UnitCommandType.AttackGroundWithGrenadeAT) StuckButton(CommandButtonType.GrenadeATButton);
						else if (state.state.currentCommandType == UnitCommandType.LayTNT) StuckButton(CommandButtonType.LayTNTButton);
						else if (state.state.currentCommandType == UnitCommandType.LayMine) StuckButton(CommandButtonType.LayMineButton);
						else if (state.state.currentCommandType == UnitCommandType.ReinforceUnit) StuckButton(CommandButtonType.ReinforceButton);
						else if (state.IsWarship() && !Utils.HasFlag(state.prototype.watercraftType, WatercraftType.AircraftCarrier)) StuckButton(CommandButtonType.FocusTargetButton);
						else StuckButton(CommandButtonType.AttackButton);
					}
					else if (state.state.currentCommandType == UnitCommandType.DeployHeavyGun) StuckButton(CommandButtonType.DeployHeavyGunButton);
					else if (state.state.currentCommandType == UnitCommandType.UndeployHeavyGun) StuckButton(CommandButtonType.UndeployHeavyGunButton);
					else if (state.state.currentCommandType == UnitCommandType.DigIn) StuckButton(CommandButtonType.DigInButton);
					else if (state.state.currentCommandType == UnitCommandType.Scatter) StuckButton(CommandButtonType.ScatterButton);
					else if (state.state.currentCommandType == UnitCommandType.Heal) StuckButton(CommandButtonType.HealingButton);
					else if (state.state.currentCommandType == UnitCommandType.MedicineHeal) StuckButton(CommandButtonType.MedicineHealButton);
					else if (state.state.currentCommandType == UnitCommandType.Demolish) StuckButton(CommandButtonType.DemolishButton);
					else if (state.state.currentCommandType == UnitCommandType.TransferSupply) StuckButton(CommandButtonType.TransferSupplyButton);
					else if (state.state.currentCommandType == UnitCommandType.DisarmMine) StuckButton(CommandButtonType.DisarmMineButton);
					// Medkit, TNT, land mines, shovels and repair kits are all blocked for crew
					// inside buildings or dug-in holes.
					if (state.HasGunner(GunnerType.Medkit) && !crewInBuilding && !crewInDiggedHole) foundHealing = true;
					if (state.HasGunner(GunnerType.MedicineHealManager)) foundMedicineHeal = true;
					if (state.HasGunner(GunnerType.AmmoSupplyManager)) foundAmmoSupply = true;
					if (state.HasGunner(GunnerType.FuelSupplyManager)) foundFuelSupply = true;
					if (state.HasGunner(GunnerType.SupplyTransfer)) foundSupplyTransfer = true;
					if (state.state.resources.repairkit && !crewInBuilding && !crewInDiggedHole) foundRepairkit = true;
					if (state.HasGunner(GunnerType.RepairManager)) foundRepair = true;
					if (state.HasGunner(GunnerType.Demolisher)) foundDemolisher = true;
					if (state.prototype.subtype == Subtype.Rifle && !crewInBuilding && !crewInDiggedHole) foundDisarmMine = true;
					if (state.HasGunner(GunnerType.TNTKit) && !crewInBuilding && !crewInDiggedHole) TNTCount += state.state.resources.tnt;
					if (state.HasGunner(GunnerType.MineKit) && !state.IsWarship() && !crewInBuilding && !crewInDiggedHole) mineCount += state.state.resources.mine;
					if (state.HasGunner(GunnerType.SmokeGrenadeLauncher)) tankSmokeGrenadeCount += state.state.resources.smokeGrenade;
				}
				if (state.prototype.auxType == AuxiliaryType.DeployedHeavyGun) foundDeployedHeavyGun = true;
				// selectedDeployHeavyGun mirrors the globally selected input command and does not
				// depend on the unit.
				if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun) selectedDeployHeavyGun = true;
				// The unload options apply when a unit holds stored crew, or is a carrier with
				// cargo.
				if (state.state.storedCrewMember > 0 || (state.IsCarrier() && state.serverUnit.cargoManager.units.Count > 0))
				{
					if (state.IsBuilding()) foundBuildingUnload = true;
					else
					{
						// An amphibious unit whose load position is in deep water counts as
						// landing, which blocks the unload buttons.
						bool isLanding = state.IsAmphibious() && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(state.serverUnit.GetLoadPosition(), true);
						if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled() &&
							!isLanding && !state.IsWatercraft()) foundUnloadAll = true;
						if (state.IsGroundVehicle() && !state.IsWarship())
						{
							// Passengers exist when stored crew is above the vehicle's own crew
							// number, or when the cargo manager holds units.
							if ((state.state.storedCrewMember > state.GetCrewNumber()) || state.serverUnit.cargoManager.units.Count > 0)
							{
								if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled())
								{
									if (!isLanding && !state.IsWatercraft()) foundUnloadPassengers = true;

									if (state.IsWatercraft()) foundWatercraftCargo = true;
								}
							}

							// The feedback is cast directly to VehicleFeedback for ground
							// vehicles.
							var apc = (VehicleFeedback)state.feedback;
							if (apc.hatch)
							{
								// Hatch control needs the UseHatch skill for this subtype, or the
								// hardcore tip tutorial. Opening also needs the full crew aboard.
								if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.UseHatch, state.prototype.subtype) || MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial == TutorialType.TipSkillHardcore)
								{
									if (state.state.hatchOpened) foundCloseHatch = true;
									else if (state.state.storedCrewMember >= state.GetCrewNumber()) foundOpenHatch = true;
								}
							}
						}
						// The RAM skill is checked only inside this loaded, non-building branch.
						if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.RAM, state.prototype.subtype)) isRam = true;
					}
				}
				// Banzai charge keeps the smallest next-shot-to-reload ratio across the qualifying
				// units.
				if (!crewInBuilding && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.BanzaiCharge, state.prototype.subtype))
				{
					ClientWeapon banzaiWeapon = state.GetWeapon(GunnerType.BanzaiCharge);
					if (banzaiWeapon != null)
					{
						foundBanzaiCharge = true;
						if (banzaiWeapon.weaponInfo.reloadTime > 0f)
						{
							float banzaiState = banzaiWeapon.state.nextShotTime / banzaiWeapon.weaponInfo.reloadTime;
							if (banzaiState < banzaiChargeState) banzaiChargeState = banzaiState;
						}
					}
				}

				// Resource counts are summed across all qualifying units for the count badges.
				grenadeCount += state.state.resources.grenade;
				navalFighterCount += state.state.resources.navalFighter;
				navalBomberCount += state.state.resources.navalBomber;
				navalTorpedoBomberCount += state.state.resources.navalTorpedoBomber;
				if (state.HasWorkingTorpedoLauncher()) torpedoCount += state.state.resources.ammoTorpedo;
				satchelChargeCount += state.state.resources.satchelCharge;
				// Units in a dug-in hole add no shovels, so they cannot dig again from there.
				shovelCount += (crewInDiggedHole ? 0 : state.state.resources.shovel);
				panzerfaustCount += state.state.resources.panzerfaust;
				grenadeATCount += state.state.resources.grenadeAT;
				apcrAmmoCount += state.state.resources.apcrAmmo;
				improvedHEAmmoCount += state.state.resources.improvedHEAmmo;
				improvedFirePower2AmmoCount += state.state.resources.improvedFirePower2Ammo;
				// Reinforcements count only from units with a reinforce manager gunner.
				reinforceCount += (!state.HasGunner(GunnerType.ReinforceManager) ? 0 : state.state.resources.reinforce);
				// The first unit with a heavy gun type decides it for the whole selection.
				if (heavyGun == HeavyGunType.None) heavyGun = state.state.resources.heavyGun;
				if (state.state.resources.smokeGrenade > 0 && state.prototype.type == UnitType.Infantry) soldierSmokeGrenadeCount += state.state.resources.smokeGrenade;
			}
		}

		// Request Tow is shown only when no rescue tow is active, and it is marked stuck while a
		// tow is active.
		if (foundCommandableUnit)
		{
			if (detectRequestTow && !rescueTowingActive)
			{
				ShowButton(CommandButtonType.RequestTowButton, 0f);
				if (towingActive) StuckButton(CommandButtonType.RequestTowButton);
			}
		}
		// Rescue tow requests are also shown here without the independent-unit check.
		if (foundCommandableUnit)
		{
			if (detectRequestRescueTow)
			{
				ShowButton(CommandButtonType.RequestRescueTowButton, 0f);
				if (rescueTowingActive) StuckButton(CommandButtonType.RequestRescueTowButton);
			}
		}

		bool alternativeProjectiles = GameLogic.IsAlternativeProjectileSystemEnabled();
		bool alternativeGrenades = GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled();
		// Each if/else-if chain below fills one button group, so its first true condition wins and
		// the rest of that group stay hidden.
		if (foundCommandableUnit)
		{
			if (foundIndependentUnit)
			{
				if (foundAttackGround) ShowButton(CommandButtonType.AttackGroundButton, 0f);
				// The offensive button is offered only when some selected unit is not a
				// watercraft.
				if (foundNonWatercraft)
				{
					if (foundCommandableUnit) ShowButton(CommandButtonType.OffensiveButton, 0f);
					if (foundOffensiveBehaviour) StuckButton(CommandButtonType.OffensiveButton);
				}
				// Infantry get Lay or Stand; otherwise ground vehicles get Back Move.
				if (foundLoad)
				{
					if (foundLay) ShowButton(CommandButtonType.StandButton, 0f);
					else ShowButton(CommandButtonType.LayButton, 0f);
				}
				else if (foundBackMove) ShowButton(CommandButtonType.BackMoveButton, 0f);

				// Unload priority: passengers, then all, then load, then unload to a point for
				// buildings or watercraft cargo.
				if (foundUnloadPassengers) ShowButton(CommandButtonType.UnloadPassengersButton, 0f);
				else if (foundUnloadAll) ShowButton(CommandButtonType.UnloadAllButton, 0f);
				else if (foundLoad) ShowButton(CommandButtonType.LoadButton, 0f);
				else if (foundBuildingUnload || foundWatercraftCargo) ShowButton(CommandButtonType.UnloadToPointButton, 0f);

				if (foundOpenHatch) ShowButton(CommandButtonType.OpenHatchButton, 0f);
				else if (foundCloseHatch) ShowButton(CommandButtonType.CloseHatchButton, 0f);
				else if (foundDetonateTNT) ShowButton(CommandButtonType.DetonateTNTButton, 0f);
				else if (satchelChargeCount > 0) ShowButton(CommandButtonType.SatchelChargeButton, satchelChargeCount, 0f);
				else if (foundDisarmMine) ShowButton(CommandButtonType.DisarmMineButton, 0f);
				else if (showFlakButton)
				{
					// While flak is firing, the button shows 0 and carries the load through
					// StuckButton. Otherwise the load is passed as the button's own progress.
					if (fillFlak)
					{
						ShowButton(CommandButtonType.FlakBarrageButton, 0f);
						StuckButton(CommandButtonType.FlakBarrageButton, maxFlakLoad);
					}
					else ShowButton(CommandButtonType.FlakBarrageButton, maxFlakLoad);
				}

				// Heavy-gun priority: a deployed gun offers undeploy. Deploy needs a heavy gun
				// type and no building unload, and shows as stuck while that command is selected
				// in the input.
				if (detectRequestRescueTow)
				{
					ShowButton(CommandButtonType.RequestRescueTowButton, 0f);
					if (rescueTowingActive) StuckButton(CommandButtonType.RequestRescueTowButton);
				}
				else if (foundDeployedHeavyGun)
					ShowButton(CommandButtonType.UndeployHeavyGunButton, 0f);
				else if (heavyGun != HeavyGunType.None && !foundBuildingUnload)
				{
					if (selectedDeployHeavyGun) StuckButton(CommandButtonType.DeployHeavyGunButton);
					else ShowButton(CommandButtonType.DeployHeavyGunButton, 0f);
				}
				else if (isRam)
					ShowButton(CommandButtonType.RAMButton, 0f);
				else if (seaMineCount > 0)
					ShowButton(CommandButtonType.SeaMineButton, seaMineCount, seaMineState);

				// Scatter needs at least two non-suffering infantry, for example two riflemen
				// rather than one.
				if (foundFortification) ShowButton(CommandButtonType.FortifiedButton, 0f);
				else if (shovelCount > 0) ShowButton(CommandButtonType.DigInButton, shovelCount, 0f);
				else if (selectedNotSufferingInfantryCount > 1) ShowButton(CommandButtonType.ScatterButton, 0f);
				else if (torpedoCount > 0)
				{
					// Torpedo buttons follow the same fill/stuck pattern as flak, using the best
					// torpedo weapon's load.
					if (fillTorpedo)
					{
						ShowButton(CommandButtonType.LaunchTorpedoButton, torpedoCount, 0f);
						StuckButton(CommandButtonType.LaunchTorpedoButton, maxTorpedoLoad);
					}
					else ShowButton(CommandButtonType.LaunchTorpedoButton, torpedoCount, maxTorpedoLoad);
				}

				// Smoke from vehicle launchers wins over soldier smoke, then come the supply,
				// healing, repair and naval fighter buttons.
				if (tankSmokeGrenadeCount > 0) ShowButton(CommandButtonType.SmokeGrenadeTank, tankSmokeGrenadeCount, 0f);
				else if (soldierSmokeGrenadeCount > 0) ShowButton(CommandButtonType.SmokeGrenadeSoldier, soldierSmokeGrenadeCount, 0f);
				else if (foundAmmoSupply) ShowButton(CommandButtonType.AmmoResupplyButton, 0f);
				else if (foundHealing) ShowButton(CommandButtonType.HealingButton, 0f);
				else if (foundMedicineHeal) ShowButton(CommandButtonType.MedicineHealButton, 0f);
				else if (foundRepair)
				{
					// Repair and bridge deployment are shown together for units with a repair
					// manager.
					ShowButton(CommandButtonType.RepairButton, 0f);
					ShowButton(CommandButtonType.BridgeDeployButton, 0f);
				}
				else if (navalFighterCount > 0)
				{
					if (fillNavalDeploy)
					{
						ShowButton(CommandButtonType.DeployFighterButton, navalFighterCount, 0f);
						StuckButton(CommandButtonType.DeployFighterButton, navalDeployLoad);
					}
					else ShowButton(CommandButtonType.DeployFighterButton, navalFighterCount, navalDeployLoad);
				}

				// Banzai passes its minimum cooldown ratio, while the other buttons in this group
				// pass 0 with a count.
				if (foundBanzaiCharge)
				{
					ShowButton(CommandButtonType.BanzaiChargeButton, banzaiChargeState);
				}
				else if (panzerfaustCount > 0)
				{
					ShowButton(CommandButtonType.PanzerfaustButton, panzerfaustCount, 0f);
				}
				else if (grenadeATCount > 0)
				{
					ShowButton(CommandButtonType.GrenadeATButton, grenadeATCount, 0f);
				}
				else if (TNTCount > 0)
				{
					ShowButton(CommandButtonType.LayTNTButton, TNTCount, 0f);
				}
				else if (mineCount > 0)
				{
					// The mine button type depends on whether the alternative projectile system is
					// enabled.
					ShowButton(alternativeProjectiles ? CommandButtonType.LayMine2Button : CommandButtonType.LayMineButton, mineCount, 0f);
				}
				else if (foundDemolisher)
				{
					ShowButton(CommandButtonType.DemolishButton, 0f);
				}
				else if (detectRescueTowing)
				{
					ShowButton(CommandButtonType.RescueTowButton, 0f);
					if (rescueTowingActive) StuckButton(CommandButtonType.RescueTowButton);
				}
				else if (detectTowing)
				{
					ShowButton(CommandButtonType.TowButton, 0f);
					if (towingActive) StuckButton(CommandButtonType.TowButton);
				}
				else if (detectRequestTow)
				{
					ShowButton(CommandButtonType.RequestTowButton, 0f);
					if (towingActive) StuckButton(CommandButtonType.RequestTowButton);
				}
				else if (foundFuelSupply)
				{
					ShowButton(CommandButtonType.FuelResupplyButton, 0f);
				}
				else if (navalBomberCount > 0)
				{
					if (fillNavalDeploy)
					{
						ShowButton(CommandButtonType.DeployBomberButton, navalBomberCount, 0f);
						StuckButton(CommandButtonType.DeployBomberButton, navalDeployLoad);
					}
					else ShowButton(CommandButtonType.DeployBomberButton, navalBomberCount, navalDeployLoad);
				}

				// Special ammo priority is firepower 2, then improved HE, then grenades, then
				// torpedo bombers, reinforcements and APCR.
				if (improvedFirePower2AmmoCount > 0) ShowButton(CommandButtonType.AttackWithFirepower2Button, improvedFirePower2AmmoCount, 0f);
				else if (improvedHEAmmoCount > 0) ShowButton(CommandButtonType.AttackWithImprovedHEButton, improvedHEAmmoCount, 0f);
				else if (grenadeCount > 0) ShowButton(alternativeGrenades ? CommandButtonType.FragGrenadesButton : CommandButtonType.GrenadeButton, grenadeCount, 0f);
				else if (navalTorpedoBomberCount > 0)
				{
					if (fillNavalDeploy)
					{
						ShowButton(CommandButtonType.DeployTorpedoBomberButton, navalTorpedoBomberCount, 0f);
						StuckButton(CommandButtonType.DeployTorpedoBomberButton, navalDeployLoad);
					}
					else ShowButton(CommandButtonType.DeployTorpedoBomberButton, navalTorpedoBomberCount, navalDeployLoad);
				}
				else if (reinforceCount > 0)
					ShowButton(CommandButtonType.ReinforceButton, reinforceCount, 0f);
				else if (apcrAmmoCount > 0) ShowButton(CommandButtonType.AttackWithAPCRButton, apcrAmmoCount, 0f);

				// Emergency supplies win over the medkit. A medkit with a suffering unit wins over
				// the repair kit, and the plain medkit comes after the repair kit.
				if (foundEmergencySupplies) ShowButton(CommandButtonType.EmergencySuppliesButton, 0f);
				else if (foundSufferingWithMedkit) ShowButton(CommandButtonType.MedkitButton, 0f);
				else if (foundRepairkit) ShowButton(CommandButtonType.RepairkitButton, 0f);
				else if (foundMedkit) ShowButton(CommandButtonType.MedkitButton, 0f);
				else if (foundSupplyTransfer) ShowButton(CommandButtonType.TransferSupplyButton, 0f);
			}
		}
		// Commits every staged show and stuck change. The factory path makes the same call before
		// it returns.
		ApplyNewStates();
	}
}
