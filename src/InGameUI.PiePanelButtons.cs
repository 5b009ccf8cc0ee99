/*
 * Rebuilds the pie panel's command buttons from the current selection. Every button is first
 * hidden and unstuck. If nothing is selected, the local player's air and artillery support buttons
 * are shown instead. Otherwise one pass over the controllable units gathers flags, counts,
 * resource totals and cooldowns, and ordered if/else chains then choose which buttons to show and
 * which to mark stuck. The selection counters are fields rather than locals, so their values
 * remain readable after the call. ApplyNewStates runs once on either path, after every ShowButton
 * and StuckButton call.
 */
using UnityEngine;
using Assets.Scripts.UI._2D;
using Assets.Scripts.Utils.RENNELOR.Desktop;
using ClientServerCommon;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// Recomputes button visibility and stuck state from scratch on each call, so nothing shown or
	/// stuck on an earlier call carries over unless the current selection still justifies it.
	/// </summary>
	void UpdatePiePanelButtons()
	{
		// These counters are rebuilt from zero here and only increased inside the unit loop. The
		// air-support branch returns before that loop, so they stay at zero when nothing is
		// selected.
		selectedUnitCount = 0;
		selectedNotSufferingInfantryCount = 0;
		selectedInfantryUnitCount = 0;
		selectedNotSufferingInfantryCount=0;
		selectedVehicleCount = 0;
		selectedArmorCount = 0;
		selectedWatercraftCount = 0;
		selectedAmphibianCount = 0;

		// Clears every button before any ShowButton or StuckButton call, so later code only needs
		// to turn buttons on and never has to turn them off.
		foreach( CommandButton button in buttons )
		{
			button.visible = false;
			button.stuck = false;
		}

		// The buttonsStucked array is cleared separately from the per-button stuck flags, and both
		// must be reset before any StuckButton call in this pass.
		int i;
		for( i = 0; i < buttonsStucked.Length; i++ )
			buttonsStucked[i] = false;

        Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();	

		// aircraft control
		if( MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count == 0 && localPlayer )
		{
			// Fraction of the air-support cooldown that has elapsed, for example 15 of 60 seconds
			// gives 0.25.
			float readyProgress = localPlayer.airSupportCooldownCurrentTime / localPlayer.airSupportCooldownFullTime;
			// When the current weather disables air support, aircraft buttons get progress 1 in
			// place of the cooldown ratio. The artillery buttons below always use readyProgress,
			// regardless of weather.
			float buttonProgress = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled ? 1f : readyProgress;

			// Each aircraft type is checked and shown on its own, so any mix of available types
			// can appear together.
			if( localPlayer.IsAircraftAvaliable( AircraftType.Fighter ) )
				ShowButton( CommandButtonType.FighterButton, null, 0, 0, localPlayer.GetAirSupportPrice( AircraftType.Fighter ), buttonProgress,
							localPlayer.GetAvaliableAircraft( AircraftType.Fighter ) );

			if( localPlayer.IsAircraftAvaliable( AircraftType.TacBomber ) )
				ShowButton( CommandButtonType.TacBomberButton, null, 0, 0, localPlayer.GetAirSupportPrice( AircraftType.TacBomber ), buttonProgress,
							localPlayer.GetAvaliableAircraft( AircraftType.TacBomber ) );

			if( localPlayer.IsAircraftAvaliable( AircraftType.Recon ) )
				ShowButton( CommandButtonType.ReconButton, null, 0, 0, localPlayer.GetAirSupportPrice( AircraftType.Recon ), buttonProgress,
							localPlayer.GetAvaliableAircraft( AircraftType.Recon ) );

			if( localPlayer.IsAircraftAvaliable( AircraftType.HeavyBomber ) )
				ShowButton( CommandButtonType.HeavyBomberButton, null, 0, 0, localPlayer.GetAirSupportPrice( AircraftType.HeavyBomber ), buttonProgress,
							localPlayer.GetAvaliableAircraft( AircraftType.HeavyBomber ) );

			// The paratrooper button is the only one here that passes a nonzero value, the squad
			// size, in the fourth argument.
			if( localPlayer.IsAircraftAvaliable( AircraftType.ParatrooperPlane ) )
				ShowButton( CommandButtonType.ParatrooperPlaneButton, null, 0, localPlayer.GetParatrooperSquadSize(), localPlayer.GetAirSupportPrice( AircraftType.ParatrooperPlane ), buttonProgress,
							localPlayer.GetAvaliableAircraft( AircraftType.ParatrooperPlane ) );

			// Artillery passes -1 where the aircraft buttons pass a price.
			if( localPlayer.IsArtilleryStrikeAvaliable() )
				ShowButton( CommandButtonType.ArtilleryButton, null, 0, 0, -1, readyProgress, localPlayer.GetAvaliableArtilleryStrike() );

			if( localPlayer.IsArtilleryBarrageAvaliable() )
				ShowButton( CommandButtonType.ArtilleryBarrageButton, null, 0, 0, -1, readyProgress, localPlayer.GetAvaliableArtilleryBarrage() );

			// With nothing selected, the ground-control pass below is skipped entirely.
			ApplyNewStates();
			return;
		}

		// ground control
		bool hasMove = false;
		bool hasDefAndOffStances = false;
		bool containsOffensiveStanceFilter = false;
		bool containsDefensiveStanceFilter = false;
		bool hasInfantry = false;
		bool hasInfantryLyingFilter = false;
		bool hasInfantryStandingFilter = false;
		bool hasGroundAttack = false;

		bool hasFlakManual = false;
		bool flakBusy = false;
		float flakProgress = 0f;

		int totalGres = 0;
		int totalFights = 0;
		int totalBombers = 0;
		int totalTorpedobombers = 0;
		float navalDeployProgress = 0f;
		bool navalDeployFiring = false;
		int totalTorpedoes = 0;
		float torpedoProgress = 0f;
		bool torpedoFiring = false;
		int totalSatchels = 0;
		int totalShovels = 0;
		HeavyGunType carrierType = HeavyGunType.None;
		int totalPanzerfausts = 0;
		int totalATGres = 0;
		int totalAPCR = 0;
		int totalImprovedHE = 0;
		int totalFirepower2 = 0;
		int totalReinforce = 0;

		bool hasHealing = false;
		bool hasMedicineHeal = false;
		foundRepair = false;
		bool hasDemolish = false;
		int totalTNT = 0;
		bool hasTNT = false;
		int totalMine = 0;
		int totalSeaMine = 0;
		float minMineCoolDownOnSelectedShips = float.MaxValue;
		bool hasAmmoSupply = false;
		bool hasFuelSupply = false;
		bool hasTransfer = false;
		bool hasEmergencySupplies = false;
		bool hasMedkitToHeal = false;
		bool hasMedkit = false;
		bool hasRepairkit = false;
		bool canOpenHatch = false;
		bool canCloseHatch = false;
		bool hasUnloadAll = false;
		bool hasUnloadPassengers = false;
		bool hasBuildingUnload = false;
		bool hasWatercraftUnload = false;

		bool hasTow = false;
		bool hasTowToRequest = false;
		bool hasTowOngoing = false;
		bool hasRescueTow = false;
		bool hasRescueTowToRequest = false;
		bool hasRescueTowOngoing = false;

		bool hasNotSlavedUnits = false;
		bool hasFortification = false;
		int totalSmokeTank = 0;
		int totalSmokeInfantry = 0;
		bool hasRAM = false;
		bool hasBanzai = false;
		float minBanzaiCoolDownOnSelectedUnits = float.MaxValue;
		bool hasUndeployHeavyGun = false;
		bool deployHeavyGunSelected = false;

		// The selected subtype index picks an entry from the configured group order. Subtype.None
		// means no filtering, and any other value limits the capability checks further down to
		// units of that subtype.
		Subtype pieMenuSubtype = GameParams.UIParams.groupSelectionOrder[MonoBehaviourSingleton<InfoPanelUI>.instance.selectedSubTypeIndex];

		// These hold the single flak weapon and single torpedo weapon whose progress the matching
		// button displays.
		ClientWeapon flakWeapon = null;
		ClientWeapon torpedoWeapon = null;

		foreach( Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits )
		{
			// Only units owned by the local player and not neutral to them take part.
			if( unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer )
				continue;

			Unit.UnitAlignment alignment = unit.GetUnitAlignment( MonoBehaviourSingleton<GameLogic>.instance.localPlayer );
			if( alignment == Unit.UnitAlignment.Neutral )
				continue;

			// A unit inside a building counts only while its building is selected. A mortar counts
			// only when that owner is a trench.
			bool unitInBuilding = unit.IsInBuilding() && unit.ownerUnit.isSelected && ( unit.prototype.subtype != Subtype.Mortar || unit.ownerUnit.prototype.type == UnitType.Trench );
			bool unitInDigInHole = unit.IsInDiggedHole() && unit.ownerUnit.isSelected;

			// This block and the torpedo block run before the selection filter below, so warship
			// modules feed the flak and torpedo progress whenever their owning ship is selected,
			// even though the modules themselves are not selected.
			if( unit.IsWarshipModule() && unit.ownerUnit.isSelected && unit.GetWeapon(WeaponType.ManualFlak) != null )
			{
				hasFlakManual = true;

				ClientWeapon flak = unit.GetWeapon(WeaponType.ManualFlak);
				if( flak != null)
				{
					// A new weapon replaces the current pick only when both its shot progress and
					// its reload progress are higher. If only one is higher, the first weapon
					// found is kept.
					if( flakWeapon == null || ( flakWeapon.state.shotProgress < flak.state.shotProgress && flakWeapon.state.reloadProgress < flak.state.reloadProgress ) )
					{
						flakWeapon = flak;
						// While reloading, the reload progress is shown. Otherwise the owning
						// ship's busy progress is shown.
						flakProgress = flakWeapon.state.isReloading ? flakWeapon.state.reloadProgress : flakWeapon.unit.ownerUnit.state.busyProgress;
						flakBusy = flakWeapon.unit.ownerUnit.state.isBusy;
					}
				}
			}

			if( unit.IsWarshipModule() && unit.ownerUnit.isSelected )
			{
				ClientWeapon torpedo = unit.GetPrimaryWeapon();
				// A primary weapon is treated as a torpedo launcher when its first projectile uses
				// torpedo ammo.
				if( torpedo != null && torpedo.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo )
				{
					if( torpedoWeapon == null || ( torpedoWeapon.state.shotProgress < torpedo.state.shotProgress && torpedoWeapon.state.reloadProgress < torpedo.state.reloadProgress ) )
					{
						torpedoWeapon = torpedo;
						torpedoProgress = torpedoWeapon.state.isReloading ? torpedoWeapon.state.reloadProgress : torpedoWeapon.state.shotProgress;
						torpedoFiring = torpedoWeapon.state.isFiring;
					}
				}
			}

			// Each selected unit with a naval deployer overwrites these values, so the last such
			// unit in the loop decides the deploy progress and firing state for the fighter,
			// bomber and torpedo-bomber buttons.
			if( unit.isSelected && unit.GetWeapon(GunnerType.NavalDeployer) != null )
			{
				UnitState.GunnerState state = unit.state.gunners[unit.state.primaryGunnerIndex];
				navalDeployProgress = state.isReloading ? state.reloadProgress : state.shotProgress;
				navalDeployFiring = state.isFiring;
			}

			// A unit counts as selected if it is selected directly, or if it is in a building or
			// dug-in hole whose owner is selected.
			if( !unit.isSelected && !unitInBuilding && !unitInDigInHole)
				continue;

			if( unit.isDead )
				continue;

			// cant control garrisoned units
			if( unit.HasOwner() && !unitInBuilding && !unitInDigInHole )
				continue;

			// Aircraft, mines and TNT are counted here even though the checks below skip them for
			// ground control.
			selectedUnitCount++;

			if( unit.prototype.type == UnitType.Infantry )
			{
				selectedInfantryUnitCount++;
				if( !unit.state.isSuffering && !unitInBuilding )
					selectedNotSufferingInfantryCount++;
			}
			else if( unit.prototype.type == UnitType.Vehicle )
				selectedVehicleCount++;
			else if( unit.prototype.type == UnitType.Armor)
				selectedArmorCount++;


			if( Utils.HasAnyFlag( unit.prototype.auxType, AuxiliaryType.Watercraft ) )
				selectedWatercraftCount++;

			if( Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious) )
				selectedAmphibianCount++;

			// only ground control
			if( unit.prototype.type == UnitType.Aircraft )
				continue;

			if( unit.prototype.type == UnitType.Mine )
				continue;

			// Selected TNT only enables the detonate button. It contributes nothing else.
			if( unit.prototype.type == UnitType.TNT)
			{
				hasTNT = true;
				continue;
			}

			hasMove = true;

			// Stance buttons need at least one non-watercraft unit.
			if( unit.prototype.watercraftType == WatercraftType.None )
				hasDefAndOffStances = true;

			// Rescue towing is evaluated first because its ongoing flag is passed into the normal
			// towing check. Both run before the slaved-unit skip, so slaved units still contribute
			// towing options.
			CheckRescueTowingOptions( unit, ref hasRescueTow, ref hasRescueTowToRequest, ref hasRescueTowOngoing );
			CheckTowingOptions( unit, hasRescueTowOngoing, ref hasTow, ref hasTowToRequest, ref hasTowOngoing );

			// Units with a master unit stop here. They can offer movement and towing but no
			// stance, supply or weapon buttons.
			if( unit.HasMasterUnit() )
				continue;

			hasNotSlavedUnits = true;

			// The stance filters feed the stuck logic further down. The Defensive button sticks
			// when no unit is offensive, Offensive sticks when no unit is defensive, and a mixed
			// group sticks neither.
			if( unit.state.behaviour == UnitState.Behaviour.Offensive && !unitInBuilding && !unit.state.isSuffering && unit.prototype.auxType != AuxiliaryType.DiggedHole )
				containsOffensiveStanceFilter = true;
			else if( unit.state.behaviour == UnitState.Behaviour.Defensive && !unitInBuilding && !unit.state.isSuffering && unit.prototype.auxType != AuxiliaryType.DiggedHole )
				containsDefensiveStanceFilter = true;

			// Emergency supplies and medkits are checked before the suffering skip, so a suffering
			// unit can still enable them. A suffering medkit carrier also sets hasMedkitToHeal.
			if( unit.state.resources.emergencySupplies )
				hasEmergencySupplies = true;

			if( unit.state.resources.medkit && !unitInBuilding && !unitInDigInHole )
			{
				hasMedkit = true;
				if( unit.state.isSuffering )
					hasMedkitToHeal = true;
			}

			// Everything below is skipped for suffering units and for units outside the chosen
			// subtype.
			if( unit.state.isSuffering )
				continue;

			if( pieMenuSubtype != Subtype.None && pieMenuSubtype != unit.prototype.subtype )
				continue;

			if( unit.CanHaveFortification() )
				hasFortification = true;

			// A fortified unit marks the Fortified button stuck and ensures it is shown by the
			// final chain.
			if( unit.state.isFortified || unit.state.isFortifiedBunker )
			{
				hasFortification = true;
				StuckButton( CommandButtonType.FortifiedButton );
			}

			if( unit.IsWarship() )
			{
				// Sea mines are summed from all warships. Land mines are summed separately below
				// from units that are not warships.
				totalSeaMine += unit.state.resources.mine;

				ClientWeapon minekit = unit.GetWeapon( GunnerType.MineKit );
				if( minekit != null && minekit.weaponInfo.reloadTime > 0f )
				{
					// The cooldown ratio is next shot time over reload time, for example 3 over 12
					// gives 0.25. The smallest ratio across the selected ships is kept. Kits with
					// zero reload time are left out of this ratio.
					float cooldown_time = minekit.state.nextShotTime / minekit.weaponInfo.reloadTime;
					if( cooldown_time < minMineCoolDownOnSelectedShips )
						minMineCoolDownOnSelectedShips = cooldown_time;
				}

				// Every warship except aircraft carriers shows the focus-target button.
				if( !Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier) )
           		 ShowButton( CommandButtonType.FocusTargetButton, 0f );
			}

			// Units without a primary weapon contribute none of the stuck states or gunner-based
			// capabilities in this block.
			if( unit.GetPrimaryWeapon() != null )
			{
				if( unit.IsAmmoLoading() )
					StuckButton( CommandButtonType.AmmoResupplyButton );
				if( unit.IsFuelLoading() )
					StuckButton( CommandButtonType.FuelResupplyButton );
				if( unit.state.currentCommandType == UnitCommandType.DeployBridge )
					StuckButton( CommandButtonType.BridgeDeployButton );
				else if( unit.IsRepairing() )
					StuckButton( CommandButtonType.RepairButton );
				else if( unit.IsReinforcing() )
					StuckButton( CommandButtonType.ReinforceButton );

				// The APCR and improved-HE flags stick their own buttons alongside whatever the
				// following chain picks. Only the Firepower2 flag takes the place of that chain.
				if( UnitCommand.IsAttacking( unit.state.currentCommandType ) )
				{
					// select attack mode buttons
					
					if( unit.state.isCurrentCommandAPCRAttack )
						StuckButton( CommandButtonType.AttackWithAPCRButton );
					if( unit.state.isCurrentCommandImprovedHEAttack )
						StuckButton( CommandButtonType.AttackWithImprovedHEButton );
					if( unit.state.isCurrentCommandImprovedFirePower2Attack )
						StuckButton( CommandButtonType.AttackWithFirepower2Button );
					else 
					if( unit.state.currentCommandType == UnitCommandType.AttackGround )
						StuckButton( CommandButtonType.AttackGroundButton );
					else if( unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenade ||
							 unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenade )
					{
						StuckButton( CommandButtonType.GrenadeButton );
						StuckButton( CommandButtonType.FragGrenadesButton );
					}
					else if( unit.state.currentCommandType == UnitCommandType.DeployFighter )
						StuckButton( CommandButtonType.DeployFighterButton );
					else if( unit.state.currentCommandType == UnitCommandType.DeployBomber )
						StuckButton( CommandButtonType.DeployBomberButton );
					else if( unit.state.currentCommandType == UnitCommandType.DeployTorpedoBomber )
						StuckButton( CommandButtonType.DeployTorpedoBomberButton );
					else if( unit.state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge ||
							 unit.state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge )
						StuckButton( CommandButtonType.SatchelChargeButton );
					else if( unit.state.currentCommandType == UnitCommandType.AttackUnitWithPanzersfaust ||
							 unit.state.currentCommandType == UnitCommandType.AttackGroundWithPanzerfaust )
						StuckButton( CommandButtonType.PanzerfaustButton );
					else if( unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenadeAT ||
							 unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenadeAT )
						StuckButton( CommandButtonType.GrenadeATButton );
					else if( unit.state.currentCommandType == UnitCommandType.DigIn )
						StuckButton( CommandButtonType.DigInButton );
					else if( unit.state.currentCommandType == UnitCommandType.Scatter )
						StuckButton( CommandButtonType.ScatterButton );
					else if( unit.state.currentCommandType == UnitCommandType.DeployHeavyGun )
						StuckButton( CommandButtonType.DeployHeavyGunButton );
					else if( unit.state.currentCommandType == UnitCommandType.UndeployHeavyGun )
						StuckButton( CommandButtonType.UndeployHeavyGunButton );
					else if( unit.state.currentCommandType == UnitCommandType.LayTNT)
						StuckButton(CommandButtonType.LayTNTButton);
					else if( unit.state.currentCommandType == UnitCommandType.LayMine)
					{
						// Laying a mine sticks all three mine buttons, so whichever mine button is
						// shown appears active.
						StuckButton(CommandButtonType.LayMineButton);
						StuckButton(CommandButtonType.LayMine2Button);
						StuckButton(CommandButtonType.SeaMineButton);
					} 

					else if( unit.state.currentCommandType == UnitCommandType.ReinforceUnit )
						StuckButton( CommandButtonType.ReinforceButton );
					else
						StuckButton( CommandButtonType.AttackButton );
				}
				else if( unit.state.currentCommandType == UnitCommandType.Heal )
					StuckButton( CommandButtonType.HealingButton );
				else if( unit.state.currentCommandType == UnitCommandType.MedicineHeal )
					StuckButton( CommandButtonType.MedicineHealButton );
				else if( unit.state.currentCommandType == UnitCommandType.Demolish )
					StuckButton( CommandButtonType.DemolishButton );
				else if( unit.state.currentCommandType == UnitCommandType.TransferSupply )
					StuckButton( CommandButtonType.TransferSupplyButton );
	    		else if(unit.state.currentCommandType == UnitCommandType.DisarmMine)
	    			StuckButton(CommandButtonType.DisarmMineButton);
				

				// Warships are excluded from ground attack. Their ground-attack slot goes to sea
				// mines in the chain after the loop.
				if( unit.HasGroundAttackGunner( true ) && ( !unit.IsWarship() ) )
					hasGroundAttack = true;

				if( unit.HasGunner( GunnerType.Medkit ) && !unitInBuilding && !unitInDigInHole )
					hasHealing = true;
				
				if( unit.HasGunner( GunnerType.MedicineHealManager ) )
					hasMedicineHeal = true;
				if( unit.HasGunner( GunnerType.AmmoSupplyManager ) )
					hasAmmoSupply = true;
				if( unit.HasGunner( GunnerType.FuelSupplyManager ) )
					hasFuelSupply = true;
				if( unit.HasGunner( GunnerType.SupplyTransfer ) )
					hasTransfer = true;

				if( unit.state.resources.repairkit && !unitInBuilding && !unitInDigInHole )
					hasRepairkit = true;
				if( unit.HasGunner( GunnerType.RepairManager ) )
					foundRepair = true;
				if( unit.HasGunner( GunnerType.Demolisher ) )
					hasDemolish = true;
				if( unit.HasGunner( GunnerType.TNTKit ) )
					totalTNT += unit.state.resources.tnt;
				// Land mines from warships, and from units in buildings or holes, are not counted.
				if( unit.HasGunner( GunnerType.MineKit ) && !unit.IsWarship() && !unitInBuilding && !unitInDigInHole )
					totalMine += unit.state.resources.mine;

				// Smoke from smoke-grenade-launcher gunners is summed here, separately from the
				// infantry smoke total below.
				if( unit.HasGunner(GunnerType.SmokeGrenadeLauncher) )
					totalSmokeTank += unit.state.resources.smokeGrenade;
			}

			// Every movable warship gets the reverse-move button.
			if ( unit.CanMove() && unit.IsWarship() )
  			{
				ShowButton( CommandButtonType.BackMoveButton, 0f );
   			}

			// infantry stance
			if( unit.prototype.type == UnitType.Infantry && !unitInBuilding && unit.prototype.subtype != Subtype.Mortar && !unitInDigInHole )
			{
				hasInfantry = true;

				if( unit.state.baseStance == UnitState.Stance.Stand && !unit.state.isSuffering )
					hasInfantryStandingFilter = true;
				else if( unit.state.baseStance == UnitState.Stance.Lying && !unit.state.isSuffering )
					hasInfantryLyingFilter = true;
			}

			if( unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun )
				hasUndeployHeavyGun = true;

			// This reads the global input command, not anything about this unit. It is still only
			// set when at least one unit reaches this point.
			if( MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun)
				deployHeavyGunSelected = true;

			// show undeploy button
			if( unit.state.storedCrewMember > 0 || ( unit.IsCarrier() && unit.serverUnit.cargoManager.units.Count > 0 ) )
			{
				if( unit.IsBuilding() )
					hasBuildingUnload = true;
				else
				{
					// is_on_land is true for an amphibious unit whose load position the terrain
					// manager reports as deep water. When it is true, unload-all and
					// unload-passengers are withheld.
					bool is_on_land = unit.IsAmphibious() && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater( unit.serverUnit.GetLoadPosition(), true );

					if( !MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled() && !is_on_land && !unit.IsWatercraft() )
						hasUnloadAll = true;

					if( unit.IsGroundVehicle() && !unit.IsWarship() )
					{
						// Passengers exist when stored crew exceeds the unit's crew number or
						// cargo is present. For example, 5 stored with a crew of 3 gives 2
						// passengers.
						if( unit.state.storedCrewMember > unit.GetCrewNumber() || unit.serverUnit.cargoManager.units.Count > 0 )
						{
							if( !MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled() )
							{
								if( !is_on_land && !unit.IsWatercraft() )
									hasUnloadPassengers = true;

								if( unit.IsWatercraft() )
									hasWatercraftUnload = true;
							}
						}

						VehicleFeedback feedback = (VehicleFeedback)unit.feedback;
						if( feedback.hatch )
						{
							// Hatch buttons need the hatch skill for this subtype, or the hardcore
							// skill tutorial. Opening also requires the full crew to be aboard.
							if( MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable( MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.UseHatch, unit.prototype.subtype ) || 
								MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial == TutorialType.TipSkillHardcore )
							{
								if( unit.state.hatchOpened )
									canCloseHatch = true;
								else if( unit.state.storedCrewMember >= unit.GetCrewNumber() )
									canOpenHatch = true;
							}
						}
					}


					// RAM is offered for non-building units that carry crew or cargo, when the
					// skill is available for their subtype.
					if( MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable( MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.RAM, unit.prototype.subtype ) )
						hasRAM = true;
				}
			}

			// Banzai charge
            if (!unitInBuilding && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.BanzaiCharge, unit.prototype.subtype))
			{
				ClientWeapon banzaiCharge = unit.GetWeapon( GunnerType.BanzaiCharge );
				// Like the mine kit, Banzai keeps the smallest next-shot-over-reload ratio among
				// eligible units. Units whose weapon has zero reload time do not enable the
				// button.
				if( banzaiCharge != null && banzaiCharge.weaponInfo.reloadTime > 0f )
				{
					hasBanzai = true;

					float cooldown_time = banzaiCharge.state.nextShotTime / banzaiCharge.weaponInfo.reloadTime;
					if( cooldown_time < minBanzaiCoolDownOnSelectedUnits )
						minBanzaiCoolDownOnSelectedUnits = cooldown_time;
				}
			}

			totalGres += unit.state.resources.grenade;
    	    totalFights += unit.state.resources.navalFighter;
    		totalBombers += unit.state.resources.navalBomber;
    		totalTorpedobombers += unit.state.resources.navalTorpedoBomber;

			// Torpedo ammo counts only from units whose torpedo launcher is working.
			if( unit.HasWorkingTorpedoLauncher() )
				totalTorpedoes += unit.state.resources.ammoTorpedo;
			totalSatchels += unit.state.resources.satchelCharge;
			// Units already in a dug hole add no shovels.
			totalShovels += !unitInDigInHole ? unit.state.resources.shovel : 0;
			// The first unit carrying a heavy gun decides carrierType. Later units cannot change
			// it.
			if( carrierType == HeavyGunType.None )
				carrierType = unit.state.resources.heavyGun;
			totalPanzerfausts += unit.state.resources.panzerfaust;
			totalATGres += unit.state.resources.grenadeAT;
			totalAPCR += unit.state.resources.apcrAmmo;
			totalImprovedHE += unit.state.resources.improvedHEAmmo;
			totalFirepower2 += unit.state.resources.improvedFirePower2Ammo;
			// Reinforcement stock counts only from units with a reinforce manager.
			totalReinforce += !unit.HasGunner(GunnerType.ReinforceManager) ? 0 : unit.state.resources.reinforce;

			// Infantry smoke grenades go to a separate total, which only takes effect when no
			// launcher smoke was found.
			if( unit.state.resources.smokeGrenade > 0 && unit.prototype.type == UnitType.Infantry)
				totalSmokeInfantry += unit.state.resources.smokeGrenade;
		}

		// Buttons appear only when at least one unit can move and is not slaved, or when TNT or a
		// tow request or rescue tow applies. Otherwise every button stays hidden.
		if( ( hasMove && hasNotSlavedUnits ) || hasTNT || hasTowToRequest || hasRescueTowToRequest || hasRescueTow )
		{
			bool alternativeProjectiles = GameLogic.IsAlternativeProjectileSystemEnabled();
			bool alternativeGrenades = GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled();

			// Each following if/else chain shows at most one button, and the first true condition
			// wins. For example, a group holding both panzerfausts and TNT shows only the
			// panzerfaust button.
			if( hasGroundAttack )
				ShowButton( CommandButtonType.AttackGroundButton, 0f );
			else if( totalSeaMine > 0 )
				ShowButton( CommandButtonType.SeaMineButton, totalSeaMine, minMineCoolDownOnSelectedShips );

			if( hasBanzai )
				ShowButton( CommandButtonType.BanzaiChargeButton, minBanzaiCoolDownOnSelectedUnits );
			else if( totalPanzerfausts > 0 )
				ShowButton( CommandButtonType.PanzerfaustButton, totalPanzerfausts );
			else if( totalATGres > 0 )
				ShowButton( CommandButtonType.GrenadeATButton, totalATGres );
			else if( totalTNT > 0 )
				ShowButton( CommandButtonType.LayTNTButton, totalTNT );
			else if( totalMine > 0 )
				ShowButton( alternativeProjectiles ? CommandButtonType.LayMine2Button : CommandButtonType.LayMineButton, totalMine );
			else if( hasDemolish )
				ShowButton( CommandButtonType.DemolishButton, 0f );
			else if( hasRAM )
				ShowButton( CommandButtonType.RAMButton, 0f );
			else if( hasRescueTow )
			{
				ShowButton( CommandButtonType.RescueTowButton, 0f );
				if( hasRescueTowOngoing )
					StuckButton( CommandButtonType.RescueTowButton );
			}
			else if( hasTow )
			{
				ShowButton( CommandButtonType.TowButton, 0f );
				if( hasTowOngoing )
					StuckButton( CommandButtonType.TowButton );
			}
			else if( hasTowToRequest )
			{
				ShowButton( CommandButtonType.RequestTowButton, 0f );
				if( hasTowOngoing )
					StuckButton( CommandButtonType.RequestTowButton );
			}
			else if( hasFuelSupply )
				ShowButton( CommandButtonType.FuelResupplyButton, 0f );
			else if( totalTorpedoes > 0 )
			{
				// While torpedoes are firing, the button is shown with its count and stuck with
				// the progress. Otherwise the progress goes to ShowButton instead. The naval
				// deploy and flak buttons below follow the same pattern.
				if( torpedoFiring )
				{
					ShowButton( CommandButtonType.LaunchTorpedoButton, totalTorpedoes );
					StuckButton( CommandButtonType.LaunchTorpedoButton, torpedoProgress );
				}
				else
					ShowButton( CommandButtonType.LaunchTorpedoButton, totalTorpedoes, torpedoProgress );
			}

			if( totalSmokeTank > 0 )
				ShowButton( CommandButtonType.SmokeGrenadeTank, totalSmokeTank );
			else if(totalSmokeInfantry > 0 )
				ShowButton( CommandButtonType.SmokeGrenadeSoldier, totalSmokeInfantry );
			else if( hasAmmoSupply )
				ShowButton( CommandButtonType.AmmoResupplyButton, 0f );
			else if( hasHealing )
				ShowButton( CommandButtonType.HealingButton, 0f );
			else if( hasMedicineHeal )
				ShowButton( CommandButtonType.MedicineHealButton, 0f );
			else if( foundRepair )
				ShowButton( CommandButtonType.RepairButton, 0f );
			else if( totalFights > 0 )
			{
				if( navalDeployFiring )
				{
					ShowButton( CommandButtonType.DeployFighterButton, totalFights );
					StuckButton( CommandButtonType.DeployFighterButton, navalDeployProgress );
				}
				else
					ShowButton( CommandButtonType.DeployFighterButton, totalFights, navalDeployProgress );
			}

			if(totalFirepower2 > 0 )
				ShowButton( CommandButtonType.AttackWithFirepower2Button, totalFirepower2 );
			else if(totalImprovedHE > 0)
				ShowButton( CommandButtonType.AttackWithImprovedHEButton, totalImprovedHE );
			else if( totalGres > 0 )
				ShowButton( alternativeGrenades ? CommandButtonType.FragGrenadesButton : CommandButtonType.GrenadeButton, totalGres );
			else if( totalTorpedobombers > 0 )
			{
				if( navalDeployFiring )
				{
					ShowButton( CommandButtonType.DeployTorpedoBomberButton, totalTorpedobombers );
					StuckButton( CommandButtonType.DeployTorpedoBomberButton, navalDeployProgress );
				}
				else
					ShowButton( CommandButtonType.DeployTorpedoBomberButton, totalTorpedobombers, navalDeployProgress );
			}
			else if( totalReinforce > 0 )
				ShowButton( CommandButtonType.ReinforceButton, totalReinforce );
			else if( totalAPCR > 0 )
				ShowButton( CommandButtonType.AttackWithAPCRButton, totalAPCR );

			if( canOpenHatch )
				ShowButton( CommandButtonType.OpenHatchButton, 0f );
			else if( canCloseHatch )
				ShowButton( CommandButtonType.CloseHatchButton, 0f );
			else if( hasUndeployHeavyGun )
				ShowButton( CommandButtonType.UndeployHeavyGunButton, 0f );
			else if( carrierType != HeavyGunType.None && !hasBuildingUnload )
			{
				// If the heavy-gun deploy command is already selected in input, a Stop command is
				// issued in place of showing the deploy button.
				if(deployHeavyGunSelected)
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand( UnitCommandType.Stop );
				else
					ShowButton( CommandButtonType.DeployHeavyGunButton, 0f );
			}
			else if( hasBuildingUnload || hasWatercraftUnload )
				ShowButton( CommandButtonType.UnloadToPointButton, 0f );
			else if( foundRepair )
				ShowButton( CommandButtonType.BridgeDeployButton, 0f );
			else if( totalBombers > 0 )
			{
				if( navalDeployFiring )
				{
					ShowButton( CommandButtonType.DeployBomberButton, totalBombers );
					StuckButton( CommandButtonType.DeployBomberButton, navalDeployProgress );
				}
				else
					ShowButton( CommandButtonType.DeployBomberButton, totalBombers, navalDeployProgress );
			}

			if( hasUnloadPassengers )
				ShowButton( CommandButtonType.UnloadPassengersButton, 0f );
			else if( hasUnloadAll )
				ShowButton( CommandButtonType.UnloadAllButton, 0f );
			else if( totalSatchels > 0 )
				ShowButton( CommandButtonType.SatchelChargeButton, totalSatchels );
			else if( hasInfantry )
				ShowButton( CommandButtonType.LoadButton, 0f );

			// Scatter appears only with more than one selected infantry unit that is not suffering
			// and not in a building.
			if( hasFortification )
				ShowButton( CommandButtonType.FortifiedButton, 0f );
			else if( totalShovels > 0 )
				ShowButton( CommandButtonType.DigInButton, totalShovels );
			else if( selectedNotSufferingInfantryCount > 1 )
				ShowButton( CommandButtonType.ScatterButton, 0f );

			// Medkit appears in two places in this chain. The copy that requires a suffering unit
			// ranks above the repair kit, and the unconditional copy ranks below it.
			if( hasEmergencySupplies )
				ShowButton( CommandButtonType.EmergencySuppliesButton, 0f );
			else if( hasMedkitToHeal )
				ShowButton( CommandButtonType.MedkitButton, 0f );
			else if( hasRepairkit )
				ShowButton( CommandButtonType.RepairkitButton, 0f );
			else if( hasMedkit )
				ShowButton( CommandButtonType.MedkitButton, 0f );
			else if( hasTNT )
				ShowButton( CommandButtonType.DetonateTNTButton, 0f );
			else if( hasTransfer )
				ShowButton( CommandButtonType.TransferSupplyButton, 0f );
			else if( hasRescueTowToRequest )
			{
				ShowButton( CommandButtonType.RequestRescueTowButton, 0f );
				if( hasRescueTowOngoing )
					StuckButton( CommandButtonType.RequestRescueTowButton );
			}

			// The flak barrage button is shown whenever manual flak exists, independent of the
			// other chains.
			if( hasFlakManual )
			{
				if( flakBusy )
				{
					ShowButton( CommandButtonType.FlakBarrageButton, 0f );
					StuckButton( CommandButtonType.FlakBarrageButton, flakProgress );
				}
				else
					ShowButton( CommandButtonType.FlakBarrageButton, flakProgress );
			}

			// Both stance buttons are shown together, and at most one is stuck, based on the
			// stance filters gathered in the loop.
			if( hasMove && hasDefAndOffStances )
			{
				ShowButton( CommandButtonType.OffensiveButton, 0f );
				ShowButton( CommandButtonType.DefensiveButton, 0f );

				if( !containsOffensiveStanceFilter )
					StuckButton( CommandButtonType.DefensiveButton );
				else if( !containsDefensiveStanceFilter )
					StuckButton( CommandButtonType.OffensiveButton );
			}

			if( hasInfantry )
			{
				ShowButton( CommandButtonType.StandButton, 0f );
				ShowButton( CommandButtonType.LayButton, 0f );

				// A group with no lying infantry sticks Stand, and a group with no standing
				// infantry sticks Lay. A mixed group sticks neither.
				if( !hasInfantryLyingFilter )
					StuckButton( CommandButtonType.StandButton );

				if( !hasInfantryStandingFilter )
					StuckButton( CommandButtonType.LayButton );
			}
		}
		
		// Called on every ground-control path, including when the guard above shows no buttons, so
		// the cleared state is still applied.
		ApplyNewStates();
	}
}
