using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The client side of a unit: the scene object that shows a ServerUnit, reads the state the server
/// wrote for the client, and takes the player's selection and orders. Questions about the unit are
/// answered by its server unit; the client keeps what only the interface needs: selection,
/// highlight, its weapons as ClientWeapons, and the times of the last damage and of its arrival.
/// </summary>
public class Unit : MonoBehaviour
{
	/// <summary>
	/// How a unit stands towards a player. Hostile is another name for Enemy and Inky for Allied.
	/// </summary>
	internal enum UnitAlignment
	{
		None,
		Own,
		Allied,
		Neutral,
		Enemy,
		Hostile = Enemy,
		Inky = Allied
	}

	internal UnitPrototype prototype;
	internal ServerUnit serverUnit;
	internal UnitState state;
	internal UnitFeedbackBase feedback;
	internal AudioSource audioSource;
	internal RuntimeAnimatorController crewAnimatorController;
	internal UnitState.CrewState crewState;
	internal GettingTowedPotential gettingTowedPotential;
	internal bool isHighlighted;
	internal bool isControllable;
	/// <summary>
	/// The unscaled time the unit came into play, for the arrival blink of its health bar.
	/// </summary>
	internal float recievedTime;
	/// <summary>
	/// The unscaled time its hit points last went down.
	/// </summary>
	internal float lastDamagedTime = float.MinValue;
	/// <summary>
	/// The unit that tows this one and the one this one tows, as the server last reported.
	/// </summary>
	internal Unit tractor;
	internal Unit trailer;
	/// <summary>
	/// Whether the aircraft is over its patrol area.
	/// </summary>
	internal bool isInPatrolArea;

	bool selected;
	ClientWeapon[] weapons = new ClientWeapon[0];
	float lastHp;

	/// <summary>
	/// Selecting a unit puts it into GameLogic's selected units, deselecting takes it out.
	/// </summary>
	internal bool isSelected
	{
		get { return selected; }
		set
		{
			selected = value;
			if (value)
			{
				MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Add(this);
			}
			else
			{
				MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Remove(this);
			}
		}
	}

	internal bool isDead { get { return state.isDead; } }
	internal bool isWalkingDead { get { return state.isWalkingDead; } }
	internal UnitGroup unitGroup { get { return state.unitGroup; } }
	internal TeamId team { get { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(state.player); } }
	internal Unit ownerUnit { get { return serverUnit.ownerUnit != null ? serverUnit.ownerUnit.clientUnit : null; } }
	internal Vector3 ServerPosition { get { return serverUnit.ServerPosition; } }
	internal Quaternion ServerRotation { get { return serverUnit.ServerRotation; } }
	internal Kite.Angle ServerYaw { get { return serverUnit.ServerYaw; } }

	/// <summary>
	/// The bullets the unit carries when full.
	/// </summary>
	internal int AmmoBullet { get { return prototype.ammoBullet; } }

	internal bool IsOutlineHighlighted { get { return state.outlineHighlightState != UnitState.OutlineHighlightState.None; } }

	/// <summary>
	/// The outline of a unit that is highlighted: orange for a cooperation request, magenta for a
	/// debug highlight.
	/// </summary>
	internal Color OutlineHighlightColor
	{
		get
		{
			return Utils.HasFlag(state.outlineHighlightState, UnitState.OutlineHighlightState.Coop) ? GameParams.UnitParams.coopHighlightColor : GameParams.UnitParams.debugHighlightColor;
		}
	}

	internal void ClientStart()
	{
		feedback = GetComponent<UnitFeedbackBase>();
		audioSource = GetComponent<AudioSource>();
		weapons = new ClientWeapon[serverUnit.GetGunnerCount()];
		for (int i = 0; i < weapons.Length; i++)
		{
			weapons[i] = new ClientWeapon(this, serverUnit.GetGunner(i), i);
		}
		lastHp = state.hp;
		recievedTime = Time.unscaledTime;
		feedback.unit = this;
		feedback.InitModel();
		feedback.ClientStart();
	}

	internal void ClientUpdate()
	{
		if (state.hp < lastHp)
		{
			lastDamagedTime = Time.unscaledTime;
		}
		lastHp = state.hp;
		feedback.ClientUpdate();
	}

	/// <summary>
	/// Takes the unit out of the client, as its destroy event does: out of the selection and the
	/// active units, then destroys its object.
	/// </summary>
	internal void OnDestroyUnit(OnDestroyUnitEvent ev)
	{
		isSelected = false;
		MonoBehaviourSingleton<GameLogic>.instance.OnClientUnitDeactivated(this);
		feedback.BeforeDestroy();
		Destroy(gameObject);
	}

	internal void SetTractor(Unit tractor)
	{
		this.tractor = tractor;
	}

	internal void SetTrailer(Unit trailer)
	{
		this.trailer = trailer;
	}

	internal void SetAircraftPatrolArea(bool inPatrolArea)
	{
		isInPatrolArea = inPatrolArea;
	}

	/// <summary>
	/// Gives a unit placed in the editor, which has no server state yet, a state with the default
	/// ammo of its prototype.
	/// </summary>
	internal void SetDefaultAmmo()
	{
		state = new UnitState();
		state.resources.prototype = prototype;
		state.resources.SetDefaultAmmo();
	}

	/// <summary>
	/// Adds or removes the debug rings of the unit's ranges.
	/// </summary>
	internal void SetRangeGUI(bool enabled)
	{
		SetDebugComponent<RangeGUI>(enabled);
	}

	/// <summary>
	/// Adds or removes the debug highlight of the unit's combat.
	/// </summary>
	internal void SetCombatDebugGUI(bool enabled)
	{
		SetDebugComponent<UnitDebugHighlight>(enabled);
	}

	void SetDebugComponent<T>(bool enabled) where T : Component
	{
		T component = GetComponent<T>();
		if (enabled && !component)
		{
			gameObject.AddComponent<T>();
		}
		else if (!enabled && component)
		{
			Destroy(component);
		}
	}

	#region Weapons
	internal int GetWeaponCount()
	{
		return weapons.Length;
	}

	internal ClientWeapon GetWeapon(int index)
	{
		return index >= 0 && index < weapons.Length ? weapons[index] : null;
	}

	/// <summary>
	/// The first weapon of the gunner type that has ammo left, as the server picks it.
	/// </summary>
	internal ClientWeapon GetWeapon(GunnerType type)
	{
		Gunner gunner = serverUnit.GetGunner(type);
		return gunner != null ? Find(w => w.gunner == gunner) : null;
	}

	internal ClientWeapon GetWeapon(WeaponType type)
	{
		return Find(w => w.weaponInfo.weaponType == type);
	}

	internal ClientWeapon GetPrimaryWeapon()
	{
		Gunner gunner = serverUnit.primaryGunner;
		return gunner != null ? Find(w => w.gunner == gunner) : null;
	}

	internal ClientWeapon GetFirstAttackingWeapon()
	{
		return Find(w => w.serverWeapon.GetAmmoCount() > 0 && w.weaponInfo.IsAttackingType());
	}

	internal ClientWeapon GetFirstGroundAttackingWeapon()
	{
		return Find(w => w.serverWeapon.GetAmmoCount() > 0 && w.gunner.CanAttackGround());
	}

	ClientWeapon Find(System.Predicate<ClientWeapon> match)
	{
		return System.Array.Find(weapons, match);
	}

	internal float GetGroundAttackMaxRange()
	{
		ClientWeapon weapon = GetFirstGroundAttackingWeapon();
		return weapon != null ? weapon.gunner.GetMaxRange() : 0f;
	}

	/// <summary>
	/// The longest range of the torpedoes that the unit or its modules fire.
	/// </summary>
	internal float GetTorpedoLaunchMaxRange()
	{
		float range = 0f;
		foreach (Gunner gunner in serverUnit.gunners)
		{
			range = Mathf.Max(range, TorpedoRange(gunner));
		}
		foreach (ServerUnit module in serverUnit.moduleManager.modules)
		{
			if (module.primaryGunner != null)
			{
				range = Mathf.Max(range, TorpedoRange(module.primaryGunner));
			}
		}
		return range;
	}

	static float TorpedoRange(Gunner gunner)
	{
		ProjectilePrototype[] projectiles = gunner.weaponInfo.projectiles;
		return projectiles.Length > 0 && projectiles[0].ammo == AmmoType.Torpedo ? gunner.GetMaxRange() : 0f;
	}

	/// <summary>
	/// Whether one of the warship's torpedo launcher modules still works.
	/// </summary>
	internal bool HasWorkingTorpedoLauncher()
	{
		for (int i = 0; i < state.moduleState.Length; i++)
		{
			if (state.moduleState[i].isTorpedoLauncher && state.moduleState[i].currentNumber > 0)
			{
				return true;
			}
		}
		return false;
	}
	#endregion

	#region Crew
	/// <summary>
	/// The client units seated in this unit.
	/// </summary>
	internal List<Unit> GetCrewUnits()
	{
		List<Unit> crew = new List<Unit>();
		foreach (UnitState.CrewManagerState seat in state.crewState)
		{
			Unit crewUnit;
			if (seat.unit >= 0 && MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(seat.unit, out crewUnit) && crewUnit)
			{
				crew.Add(crewUnit);
			}
		}
		return crew;
	}

	internal int GetCrewNumber()
	{
		return serverUnit.GetCrewNumber();
	}

	internal bool IsInDiggedHole()
	{
		Unit owner = ownerUnit;
		return owner && owner.prototype.auxType == AuxiliaryType.DiggedHole;
	}

	internal bool HasNonTargetableOwner()
	{
		Unit owner = ownerUnit;
		return owner && !owner.IsTargetable();
	}

	/// <summary>
	/// Units inside another unit, and the modules of a ship, are seen as their owner is seen.
	/// </summary>
	internal bool HasOwnVisibility()
	{
		return !serverUnit.HasOwner();
	}
	#endregion

	#region Questions answered by the server unit
	internal UnitType GetUnitType() { return serverUnit.GetUnitType(); }
	internal Unit.UnitAlignment GetUnitAlignment(PlayerId otherPlayer) { return serverUnit.GetUnitAlignment(otherPlayer); }
	internal Country GetUnitCountry() { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(state.player).country; }
	internal bool HasGunner(GunnerType type) { return serverUnit.HasGunner(type); }
	internal bool HasAttackingGunner() { return serverUnit.HasAttackingGunner(); }
	internal bool HasGroundAttackGunner(bool ignoreGrenades) { return serverUnit.HasGroundAttackGunner(ignoreGrenades); }
	internal bool HasOwner() { return serverUnit.HasOwner(); }
	internal bool HasMasterUnit() { return serverUnit.HasMasterUnit(); }
	internal bool HasSlaveUnit() { return serverUnit.HasSlaveUnit(); }
	internal bool HasOwnTransforms() { return serverUnit.HasOwnTransforms(); }
	internal bool IsAlive() { return serverUnit.IsAlive(); }
	internal bool IsFunctionallyDead() { return serverUnit.IsFunctionallyDead(); }
	internal bool IsInfiniteWreck() { return serverUnit.IsInfiniteWreck(); }
	internal bool IsAbandoned() { return serverUnit.IsAbandoned(); }
	internal bool IsNeutral() { return serverUnit.IsNeutral(); }
	internal bool IsTargetable() { return serverUnit.IsTargetable(); }
	internal bool IsBuilding() { return serverUnit.IsBuilding(); }
	internal bool IsStructure() { return serverUnit.IsStructure(); }
	internal bool IsBridge() { return serverUnit.IsBridge(); }
	internal bool IsBridgeOrObstacle() { return serverUnit.IsBridgeOrObstacle(); }
	internal bool IsRepairableBridge() { return serverUnit.IsRepairableBridge(); }
	internal bool IsDemolishableObstacle() { return serverUnit.IsDemolishableObstacle(); }
	internal bool IsDestroyableObject() { return serverUnit.IsDestroyableObject(); }
	internal bool IsExplosive() { return serverUnit.IsExplosive(); }
	internal bool IsStaticExplosive() { return serverUnit.IsStaticExplosive(); }
	internal bool IsCaptureable() { return serverUnit.IsCaptureable(); }
	internal bool IsCaptureableInCurrentGameMode() { return serverUnit.IsCaptureableInCurrentGameMode(); }
	internal bool IsOperationalInCurrentGameMode() { return serverUnit.IsOperationalInCurrentGameMode(); }
	internal bool IsGroundVehicle() { return serverUnit.IsGroundVehicle(); }
	internal bool IsWaterVehicle() { return serverUnit.IsWaterVehicle(); }
	internal bool IsWatercraft() { return serverUnit.IsWatercraft(); }
	internal bool IsWarship() { return serverUnit.IsWarship(); }
	internal bool IsWarshipModule() { return serverUnit.IsWarshipModule(); }
	internal bool IsModule() { return serverUnit.IsModule(); }
	internal bool IsCarrier() { return serverUnit.IsCarrier(); }
	internal bool IsZeppelin() { return serverUnit.IsZeppelin(); }
	internal bool IsHugeUnit() { return serverUnit.IsHugeUnit(); }
	internal bool IsAirborneAircraft() { return serverUnit.IsAirborneAircraft(); }
	internal bool IsInfantrySupplyDepot() { return serverUnit.IsInfantrySupplyDepot(); }
	internal bool IsInBuilding() { return serverUnit.IsInBuilding(); }
	internal bool IsInStealth(float detectionRange) { return serverUnit.IsInStealth(detectionRange); }
	/// <summary>
	/// Whether the unit is hidden in cover, as the server last found.
	/// </summary>
	internal bool IsInStealth() { return state.isInStealth; }
	internal bool IsFighting() { return serverUnit.IsFighting(); }
	internal bool IsBeingRescueTowed() { return serverUnit.IsBeingRescueTowed(); }
	internal bool IsBeingTowedOrRescueTowed() { return serverUnit.IsBeingTowedOrRescueTowed(); }
	internal bool CanMove() { return serverUnit.CanMove(); }
	internal bool CanTow() { return serverUnit.CanTow(); }
	internal bool CanRescueTow() { return serverUnit.CanRescueTow(); }
	internal bool CanBeRescueTowed() { return serverUnit.CanBeRescueTowed(); }
	internal bool NeedRepair(PlayerId questioner) { return serverUnit.NeedRepair(questioner); }
	internal bool NeedRepair() { return serverUnit.NeedRepair(MonoBehaviourSingleton<GameLogic>.instance.localPlayer); }
	internal int GetRequiredAmmoSupply(int gunnerIdx) { return serverUnit.GetRequiredAmmoSupply(gunnerIdx); }
	internal int GetRequiredAmmoSupply() { return serverUnit.GetRequiredAmmoSupply(); }
	internal float GetRequiredFuelSupply() { return serverUnit.GetRequiredFuelSupply(); }

	internal static bool CheckTowingOrRescueTowingPotential(Unit tractor, Unit trailer)
	{
		return ServerUnit.CheckTowingOrRescueTowingPotential(tractor.serverUnit, trailer.serverUnit);
	}

	internal static bool CheckTowingOrRescueTowing(Unit tractor, Unit trailer)
	{
		return ServerUnit.CheckTowingOrRescueTowing(tractor.serverUnit, trailer.serverUnit);
	}
	#endregion

	#region Questions of the interface
	internal bool IsVehicle() { return prototype.type == UnitType.Vehicle; }
	internal bool IsAmphibious() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Amphibious); }
	internal bool IsFortified() { return state.isFortified || state.isFortifiedBunker; }
	internal bool CanHaveFortification() { return prototype.feedback.fortifiedModel != null && !state.isFortified; }
	internal bool IsStationaryCargo() { return serverUnit.IsCargo() && serverUnit.IsStationary(); }
	internal bool HasDeployablePontoonSegment() { return serverUnit.IsDeployablePontoon(); }
	internal bool IsUnderRepairs() { return state.isUnderRepair; }
	internal bool IsAmmoLoading() { return state.isBusy && state.currentCommandType == UnitCommandType.AmmoResupply; }
	internal bool IsFuelLoading() { return state.isBusy && state.currentCommandType == UnitCommandType.FuelResupply; }
	internal bool IsRepairing() { return state.isBusy && state.currentCommandType == UnitCommandType.Repair; }
	internal bool IsReinforcing() { return state.isBusy && state.currentCommandType == UnitCommandType.ReinforceUnit; }
	internal bool IsNavalAircraft() { return serverUnit.IsAirborneNavalAircraft(); }

	/// <summary>
	/// A unit that moves on its own although it is seated, as a towed gun with its own engine.
	/// </summary>
	internal bool CanIndependentlyMove() { return serverUnit.HasOwner() && serverUnit.HasOwnTransforms() && serverUnit.CanMove(); }

	internal bool IsAttackable()
	{
		UnitAlignment alignment = GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		return IsTargetable() && !isDead && alignment != UnitAlignment.Own && alignment != UnitAlignment.Allied;
	}

	internal bool IsSelectable()
	{
		return isControllable && !isDead && !serverUnit.HasOwner() && GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == UnitAlignment.Own;
	}

	/// <summary>
	/// Units that can not be aimed at but still show their highlight under the cursor: bridges,
	/// obstacles and objects that can be destroyed.
	/// </summary>
	internal bool HighlightableUnTargetable()
	{
		return !IsTargetable() && (IsBridgeOrObstacle() || IsDestroyableObject());
	}

	internal bool IsVisibleByLocalPlayer()
	{
		return serverUnit.IsVisible(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
	}

	/// <summary>
	/// The first plane of a naval squadron keeps the indices of the other planes.
	/// </summary>
	internal bool IsNavalAircraftSquadLeader()
	{
		return System.Array.Exists(state.squadMembers, i => i >= 0);
	}

	/// <summary>
	/// The middle of the squadron that the plane leads, or its own position.
	/// </summary>
	internal Vector3 GetNavalAircraftSquadPosition()
	{
		Vector3 sum = ServerPosition;
		int count = 1;
		foreach (int member in state.squadMembers)
		{
			Unit memberUnit;
			if (member >= 0 && MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(member, out memberUnit) && memberUnit && !memberUnit.isDead)
			{
				sum += memberUnit.ServerPosition;
				count++;
			}
		}
		return sum / count;
	}
	#endregion
}
