using Kite;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A supply vehicle's transfer of its stock to another supply vehicle: like the ammo and fuel
/// managers it keeps no stock in the weapon, but sends out loader crews, here with the Transfer
/// flag, so the loaders hand over the supply unit's own stock. It also holds the loader handling
/// that the ammo and fuel managers share, and the order handling of the repair managers.
/// </summary>
public class ServerSupplyManager : ServerWeapon
{
	protected ServerUnit target;

	/// <summary>
	/// The crews this unit sent out for this work, which Reset calls back.
	/// </summary>
	internal virtual IEnumerable<ServerUnit> sentCrews { get { return unit.ownedAmmoLoaderUnits.Concat(unit.ownedFuelLoaderUnits); } }

	internal override void Reset()
	{
		foreach (ServerUnit crew in sentCrews)
		{
			ResetEngineer(unit, crew);
		}
		gunner.CurrentCommand.supplyProcessed = false;
		target = null;
	}

	protected void Stop()
	{
		Reset();
		gunner.CompleteCommand();
	}

	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Reset();
			return;
		}
		UpdateWork();
	}

	/// <summary>
	/// The work while the unit and its order are valid.
	/// </summary>
	protected virtual void UpdateWork()
	{
		if (!IsReadyToShoot())
		{
			Reset();
			return;
		}
		if (!TakeTarget())
		{
			return;
		}
		ServerUnit.SupplyNeed need = target.GetSupplyTransferNeed();
		if (need == ServerUnit.SupplyNeed.None)
		{
			Stop();
			return;
		}
		if (Utils.HasFlag(need, ServerUnit.SupplyNeed.Ammo))
		{
			IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteAmmoResupply, unit.prototype.ammoLoaderCrewType, " ammo loader", unit.ownedAmmoLoaderUnits, CommandFlags.Transfer);
		}
		else
		{
			IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteFuelResupply, unit.prototype.fuelLoaderCrewType, " fuel loader", unit.ownedFuelLoaderUnits, CommandFlags.Transfer);
		}
	}

	/// <summary>
	/// Crews leave only while the unit stands still: takes the order's target, or resets (while
	/// moving) or ends the order (without a target) and answers false.
	/// </summary>
	protected bool TakeTarget()
	{
		if (unit.state.currentDriverState.velocity.magnitude != 0 || unit.state.currentDriverState.turningSpeed != 0)
		{
			Reset();
			return false;
		}
		target = gunner.CurrentCommand.TargetUnit;
		if (target == null)
		{
			Stop();
			return false;
		}
		return true;
	}

	/// <summary>
	/// Sends a loader of the supply unit to the target with the execute order, once per gunner
	/// order: an idle (or returning) loader of its own, or a new one of crewType that steps out at
	/// the supply unit's deploy point.
	/// </summary>
	internal static void IssueEngineer(ServerUnit supplyUnit, Gunner gunner, ServerUnit target, UnitCommandType commandType, UnitPrototype crewType, string nameSuffix, List<ServerUnit> ownedUnits, CommandFlags flags)
	{
		if (gunner.CurrentCommand.supplyProcessed)
		{
			return;
		}
		ServerUnit engineer = ownedUnits.Find(u => u != null && !u.IsDeadOrDestroyed && (u.currentCommand == null || u.currentCommand.commandType == UnitCommandType.ReturnToParentRepairUnit));
		if (engineer == null)
		{
			if (crewType == null)
			{
				return;
			}
			ServerTransform deployPoint = supplyUnit.serverModel.deployPoint;
			Vector3 position = deployPoint != null ? deployPoint.position : supplyUnit.ServerPosition;
			engineer = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(crewType, position, supplyUnit.ServerRotation, supplyUnit.state.player);
			engineer.name = supplyUnit.name + nameSuffix;
			engineer.parentSupplyUnit = supplyUnit;
			ownedUnits.Add(engineer);
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitCreatedEvent(engineer));
		}
		UnitCommand command = new UnitCommand(commandType, target);
		command.flags = flags | CommandFlags.Internal;
		engineer.ExecuteCommand(command, true);
		gunner.CurrentCommand.supplyProcessed = true;
	}

	/// <summary>
	/// A loader still at work goes back to its supply unit.
	/// </summary>
	internal static void ResetEngineer(ServerUnit supplyUnit, ServerUnit engineer)
	{
		if (engineer == null || engineer.IsDeadOrDestroyed || engineer.currentCommand == null || engineer.currentCommand.commandType == UnitCommandType.ReturnToParentRepairUnit)
		{
			return;
		}
		UnitCommand command = new UnitCommand(UnitCommandType.ReturnToParentRepairUnit, supplyUnit);
		command.flags = CommandFlags.Internal;
		engineer.ExecuteCommand(command, true);
	}
}
