using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The soldiers inside a vehicle, gun or building. The first GetCrewNumber() of them are the
/// crew, in the order driver, then the gunners' operators (weapon by weapon), then the rest; the
/// others are passengers. The seats are published in the unit's state (crewState) for the client.
/// </summary>
public class CrewManager
{
	internal List<ServerUnit> units = new List<ServerUnit>();

	/// <summary>
	/// The crew member who commands the unit (an officer), or null.
	/// </summary>
	internal ServerUnit officer;

	internal bool unloadPassangersInNextServerUpdate;

	private ServerUnit unit;

	// A crew member steps out this far from the unit's side.
	private const float unloadDistance = 2f;

	internal void ServerStart(ServerUnit unit)
	{
		this.unit = unit;
	}

	internal void ServerUpdate()
	{
		units.RemoveAll(member => member == null || member.isDestroyed);
		if (unloadPassangersInNextServerUpdate)
		{
			unloadPassangersInNextServerUpdate = false;
			UnloadPassengers(null);
		}
		officer = units.Find(member => !member.isDead && member.prototype.subtype == Subtype.Officer);
		for (int i = 0, count = units.Count; i < count; i++)
		{
			units[i].ServerPosition = unit.GetLoadPosition();
			units[i].ServerUpdate();
		}
		UpdateSeats();
	}

	/// <summary>
	/// Puts the soldier into the next seat, on the unit's side.
	/// </summary>
	internal void AddUnit(ServerUnit crewMember)
	{
		AddUnit(crewMember, -1);
	}

	internal void AddUnitAndSendNotification(ServerUnit crewMember)
	{
		AddUnit(crewMember);
		unit.AddEvent(new OnLoadUnit(crewMember));
	}

	/// <summary>
	/// The soldier boards: into the seat asked for (-1 for the next free one), when there is room
	/// for it or force is set. notify tells the client.
	/// </summary>
	internal void LoadUnit(ServerUnit crewMember, int seatIndex = -1, bool notify = true, bool force = false)
	{
		if (units.Contains(crewMember) || (!force && !CanStoreThisUnit(crewMember)))
		{
			return;
		}
		if (crewMember.HasOwner())
		{
			crewMember.ownerUnit.crewManager.units.Remove(crewMember);
		}
		crewMember.ExecuteCommand(new UnitCommand(UnitCommandType.Stop) { flags = CommandFlags.Internal }, true);
		AddUnit(crewMember, seatIndex);
		if (notify)
		{
			unit.AddEvent(new OnLoadUnit(crewMember));
		}
	}

	private void AddUnit(ServerUnit crewMember, int seatIndex)
	{
		if (seatIndex >= 0 && seatIndex < units.Count)
		{
			units.Insert(seatIndex, crewMember);
		}
		else
		{
			units.Add(crewMember);
		}
		crewMember.SetOwnerUnit(unit);
		crewMember.state.player = unit.state.player;
		// Soldiers inside a building fight with its building group.
		crewMember.state.buildingGroup = unit.ownBuildingGroup;
		UpdateSeats();
	}

	internal int GetActiveCrewNumber()
	{
		return Mathf.Min(GetAliveCount(), unit.GetCrewNumber());
	}

	internal bool HasPassengers()
	{
		return GetAliveCount() > unit.GetCrewNumber();
	}

	/// <summary>
	/// Without crew seats the unit drives itself.
	/// </summary>
	internal bool HasDriver()
	{
		return unit.GetCrewNumber() == 0 || GetActiveCrewNumber() > 0;
	}

	/// <summary>
	/// Whether the weapon has its operators: the crew fill the driver's seat first, then the
	/// weapons' operators in weapon order.
	/// </summary>
	internal bool HasGunner(int weaponId)
	{
		if (unit.GetCrewNumber() == 0)
		{
			return true;
		}
		int needed = HasDriverSeat() ? 1 : 0;
		for (int i = 0; i <= weaponId && i < unit.prototype.gunners.Length; i++)
		{
			needed += OperatorCount(i);
		}
		return weaponId >= unit.prototype.gunners.Length || OperatorCount(weaponId) == 0 || GetActiveCrewNumber() >= needed;
	}

	/// <summary>
	/// A unit commands itself when all its crew seats are taken, or it has an officer aboard.
	/// </summary>
	internal bool HasCommander()
	{
		return unit.GetCrewNumber() == 0 || officer != null || GetActiveCrewNumber() >= unit.GetCrewNumber();
	}

	/// <summary>
	/// Whether the crew has a seat beyond the driver and the gunners' operators.
	/// </summary>
	internal bool HasCommanderSeat()
	{
		int seats = HasDriverSeat() ? 1 : 0;
		for (int i = 0; i < unit.prototype.gunners.Length; i++)
		{
			seats += OperatorCount(i);
		}
		return unit.GetCrewNumber() > seats;
	}

	/// <summary>
	/// Passengers riding on the hull keep the turret in a narrow arc.
	/// </summary>
	internal bool LimitsTurretRotation()
	{
		return unit.prototype.standingPassengers && HasPassengers();
	}

	internal float GetSight()
	{
		float sight = 0f;
		int crewNumber = unit.GetCrewNumber();
		for (int i = 0; i < units.Count && i < crewNumber; i++)
		{
			if (!units[i].isDead)
			{
				sight = Mathf.Max(sight, units[i].prototype.sight);
			}
		}
		return sight;
	}

	internal int GetAvailableCrewAndPassangerSlots()
	{
		return GetCapacity() - units.Count;
	}

	/// <summary>
	/// Whether a seat is free: any seat, or with crewOnly a crew seat.
	/// </summary>
	internal bool CanStoreUnit(bool includePassengers)
	{
		return units.Count < (includePassengers ? GetCapacity() : unit.GetCrewNumber());
	}

	/// <summary>
	/// Whether the soldier may board: a living soldier of the same player, when a seat is free.
	/// With toProcessWholeUnitHealth the unit itself must be alive as well.
	/// </summary>
	internal bool CanStoreThisUnit(ServerUnit crewMember, bool toProcessWholeUnitHealth = false)
	{
		if (crewMember == null || crewMember == unit || !crewMember.IsInfantry() || crewMember.isDead || crewMember.state.hp <= 0f)
		{
			return false;
		}
		if (toProcessWholeUnitHealth && (unit.isDead || unit.state.hp <= 0f))
		{
			return false;
		}
		return crewMember.state.player == unit.state.player && CanStoreUnit(true);
	}

	internal void UnloadAllUnit()
	{
		UnloadAll(null, null, UnitState.Stance.Standing);
	}

	internal void UnloadAllUnit(Vector3 targetPoint)
	{
		UnloadAll(targetPoint, null, UnitState.Stance.Standing);
	}

	internal void UnloadAllUnit(List<ServerUnit> unloadedUnits, UnitState.Stance stance)
	{
		UnloadAll(null, unloadedUnits, stance);
	}

	internal void UnloadAllUnit(Vector3 targetPoint, List<ServerUnit> unloadedUnits, UnitState.Stance stance)
	{
		UnloadAll(targetPoint, unloadedUnits, stance);
	}

	internal void UnloadPassengers(Vector3 targetPoint)
	{
		for (int i = units.Count - 1; i >= unit.GetCrewNumber(); i--)
		{
			UnloadMember(units[i], targetPoint, UnitState.Stance.Standing);
		}
	}

	/// <summary>
	/// Unloads the passengers beside the unit, adding them to unloadedUnits when given.
	/// </summary>
	internal void UnloadPassengers(List<ServerUnit> unloadedUnits)
	{
		for (int i = units.Count - 1; i >= unit.GetCrewNumber(); i--)
		{
			ServerUnit member = units[i];
			UnloadMember(member, null, UnitState.Stance.Standing);
			if (unloadedUnits != null)
			{
				unloadedUnits.Add(member);
			}
		}
	}

	internal void UnloadUnit(ServerUnit crewMember)
	{
		if (units.Contains(crewMember))
		{
			UnloadMember(crewMember, null, UnitState.Stance.Standing);
		}
	}

	/// <summary>
	/// The soldier leaves on the side away from the threat.
	/// </summary>
	internal void UnloadUnit(ServerUnit crewMember, Vector3 threatPosition)
	{
		if (!units.Contains(crewMember))
		{
			return;
		}
		Vec2 away = (Vec2)(unit.ServerPosition - threatPosition);
		Vec2 direction = away.sqrMagnitude > 0f ? away.normalized : unit.ServerYaw.ToDir() * -1f;
		RemoveMember(crewMember, (Vector3)((Vec2)unit.ServerPosition + direction * (unit.prototype.unitSize * 0.5f + unloadDistance)), UnitState.Stance.Standing);
	}

	/// <summary>
	/// The soldier leaves at exactly this point and is given a driver of this type (a parachute
	/// for a drop from an aircraft).
	/// </summary>
	internal void UnloadUnitPrecisely(ServerUnit crewMember, Vector3 position, DriverType driverType)
	{
		if (!units.Contains(crewMember))
		{
			return;
		}
		units.Remove(crewMember);
		crewMember.SetOwnerUnit(null);
		crewMember.state.buildingGroup = null;
		crewMember.Teleport(position, true);
		crewMember.ChangePrimaryDriver(driverType);
		unit.AddEvent(new OnUnLoadUnitEvent(crewMember, position, false));
		UpdateSeats();
	}

	internal void InitSkills()
	{
		foreach (ServerUnit member in units)
		{
			if (member != null && !member.isDead)
			{
				MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(member);
			}
		}
	}

	internal void KillAllCrew(ServerUnit attacker)
	{
		foreach (ServerUnit member in units)
		{
			member.state.hp = 0f;
		}
	}

	internal void KillRandomCrew(ServerUnit attacker)
	{
		List<ServerUnit> alive = units.FindAll(member => !member.isDead && member.state.hp > 0f);
		if (alive.Count > 0)
		{
			alive[ServerRandom.Range(0, alive.Count) % alive.Count].state.hp = 0f;
		}
	}

	internal void OnCrewMemberDied(ServerUnit crewMember)
	{
		if (units.Remove(crewMember))
		{
			crewMember.SetOwnerUnit(null);
			crewMember.state.buildingGroup = null;
			if (officer == crewMember)
			{
				officer = null;
			}
			UpdateSeats();
		}
	}

	/// <summary>
	/// The unit was destroyed by damage: its crew die with it.
	/// </summary>
	internal void OnDieFromTakeDamage(ServerUnit attacker)
	{
		KillAllCrew(attacker);
	}

	/// <summary>
	/// The unit died: the living soldiers bail out; the others die.
	/// </summary>
	internal void OnDie()
	{
		for (int i = units.Count - 1; i >= 0; i--)
		{
			ServerUnit member = units[i];
			if (member.isDead || member.state.hp <= 0f)
			{
				units.RemoveAt(i);
				member.SetOwnerUnit(null);
				if (!member.isDead)
				{
					if (member.isActive)
					{
						member.OnDie();
					}
					else
					{
						member.DestroyUnit(false);
					}
				}
			}
			else
			{
				UnloadMember(member, null, UnitState.Stance.Lying);
			}
		}
		UpdateSeats();
	}

	/// <summary>
	/// The unit surrendered: its soldiers leave it with their hands up.
	/// </summary>
	internal void OnSurrender()
	{
		for (int i = units.Count - 1; i >= 0; i--)
		{
			ServerUnit member = units[i];
			UnloadMember(member, null, UnitState.Stance.Standing);
			member.state.isSurrendered = true;
		}
	}

	internal void OnDestroyUnits()
	{
		foreach (ServerUnit member in units)
		{
			member.DestroyUnit(false);
		}
		units.Clear();
	}

	internal void SetActive(bool active)
	{
		foreach (ServerUnit member in units)
		{
			if (!member.isDead)
			{
				member.SetActive(active);
			}
		}
	}

	internal void SetPlayer(PlayerId player)
	{
		foreach (ServerUnit member in units)
		{
			if (member != null)
			{
				member.state.player = player;
			}
		}
	}

	/// <summary>
	/// Publishes the seats again (after a saved game was loaded, for units that are not active).
	/// </summary>
	internal void SetUpdateVisibility()
	{
		UpdateSeats();
	}

	private int GetAliveCount()
	{
		int count = 0;
		foreach (ServerUnit member in units)
		{
			if (!member.isDead)
			{
				count++;
			}
		}
		return count;
	}

	private int GetCapacity()
	{
		int extra = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.TravelOnVehicles, unit.prototype.subtype) ? unit.prototype.extraPassengerNumber : 0;
		return unit.GetCrewNumber() + unit.prototype.passengerNumber + extra;
	}

	private bool HasDriverSeat()
	{
		return unit.prototype.drivers.Length > 0 && !unit.IsBuilding();
	}

	private int OperatorCount(int weaponId)
	{
		GunnerInfo info = unit.prototype.gunners[weaponId];
		GunnerProperties properties = info.prototype ? info.prototype.properties : info.properties;
		return properties == null ? 0 : properties.operatorCount;
	}

	private void UnloadAll(Vector3? targetPoint, List<ServerUnit> unloadedUnits, UnitState.Stance stance)
	{
		for (int i = units.Count - 1; i >= 0; i--)
		{
			ServerUnit member = units[i];
			UnloadMember(member, targetPoint, stance);
			if (unloadedUnits != null)
			{
				unloadedUnits.Add(member);
			}
		}
	}

	// The soldier steps out beside the unit, on the side of the target point when given, and
	// walks to that point.
	private void UnloadMember(ServerUnit member, Vector3? targetPoint, UnitState.Stance stance)
	{
		Vec2 center = (Vec2)unit.ServerPosition;
		Vec2 side = targetPoint.HasValue && ((Vec2)targetPoint.Value - center).sqrMagnitude > 0f ? ((Vec2)targetPoint.Value - center).normalized : Vec2.Rotate(unit.ServerYaw.ToDir(), 90f + 30f * units.IndexOf(member));
		Vec2 exit = center + side * (unit.prototype.unitSize * 0.5f + unloadDistance);
		Vec2 free = BlockMap.FindNearestValidPoint((Vector3)exit, member.prototype.unitSize, Path.GetMovementFlags(member, BlockMap.EBlockFlag.Null), null);
		RemoveMember(member, TerrainManager.AlignToGround(free), stance);
		if (targetPoint.HasValue && targetPoint.Value != Vector3.zero)
		{
			UnitCommand move = new UnitCommand(UnitCommandType.MoveToPoint, targetPoint.Value);
			move.arrivalTolerance = member.prototype.unitSize;
			member.ExecuteCommand(move, true);
		}
	}

	private void RemoveMember(ServerUnit member, Vector3 position, UnitState.Stance stance)
	{
		units.Remove(member);
		member.SetOwnerUnit(null);
		member.state.buildingGroup = null;
		member.Teleport(position, true);
		member.state.stance = stance;
		member.state.baseStance = stance;
		if (officer == member)
		{
			officer = null;
		}
		unit.AddEvent(new OnUnLoadUnitEvent(member, position, true));
		UpdateSeats();
	}

	// Publishes who sits where: the driver, the weapons' operators, the other crew and the
	// passengers, and whether the client shows them.
	private void UpdateSeats()
	{
		UnitState.CrewManagerState[] seats = unit.state.crewState;
		int crewNumber = unit.GetCrewNumber();
		bool driverSeat = HasDriverSeat();
		int gunnerSeats = 0;
		for (int i = 0; i < unit.prototype.gunners.Length; i++)
		{
			gunnerSeats += OperatorCount(i);
		}
		for (int i = 0; i < seats.Length; i++)
		{
			UnitState.CrewManagerState seat = seats[i];
			if (i >= units.Count)
			{
				seat.unit = -1;
				seat.visible = false;
				continue;
			}
			ServerUnit member = units[i];
			seat.unit = member.unitIdx;
			int crewIndex = driverSeat ? i - 1 : i;
			if (i >= crewNumber)
			{
				seat.seatType = SeatType.Passenger;
			}
			else if (driverSeat && i == 0)
			{
				seat.seatType = SeatType.Driver;
			}
			else if (crewIndex < gunnerSeats)
			{
				seat.seatType = crewIndex == 0 ? SeatType.PrimaryGunner : SeatType.Gunner;
			}
			else if (member == officer)
			{
				seat.seatType = SeatType.Commander;
			}
			else
			{
				seat.seatType = SeatType.Regular;
			}
			seat.visible = !member.isDead && (seat.seatType == SeatType.Passenger ? unit.prototype.standingPassengers : seat.seatType == SeatType.Driver ? unit.prototype.standingDriver : seat.seatType != SeatType.Regular);
		}
		unit.state.storedCrewMember = units.Count;
	}
}
