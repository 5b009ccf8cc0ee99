/*
 * Manages one repair or supply unit sent out to service a single field unit during a skirmish.
 * SendToSupport takes the unit out of its support group, marks the target and the target's group
 * with this wrapper, stops the target and gives the unit a restricted support command. Finishing
 * that command only sets SupportFinalized. ReturnToSupportGroup uses the groups and callback
 * stored by SendToSupport to undo those links, then runs the callback.
 */
using UnityEngine;

public class SkirmishSupportUnit {
	// A support unit is originally part of a support unit group. While on a skirmish support, it is moved to the support unit group of the field unit
	UnitGroup originalSupportUnitGroup; 
	// A support target is part of a unit group. We need to add an incoming skirmish support unit command to that units state, so that it can't be paralyzed or destroyed and  effectively disregarded
	UnitGroup originalTargetUnitGroup; 

	System.Action<SkirmishSupportUnit> finishCallback;

	public SkirmishSupportUnit (ServerUnit unit) {
		Unit = unit;
	}

	public ServerUnit Unit { get; private set; }
	/// <summary>
	/// Comes only from the prototype subtype; a missing unit or any other subtype gives None, so
	/// IsOperational is false.
	/// </summary>
	public SupportUnitTypes Type {
		get {
			if (Unit == null) {
				return SupportUnitTypes.None;
			}
			if (Unit.prototype.subtype == Subtype.Repair) {
				return SupportUnitTypes.Repair;
			}
			if (Unit.prototype.subtype == Subtype.Supply) {
				return SupportUnitTypes.Supply;
			}
			return SupportUnitTypes.None;
		}
	}
	public ServerUnit Target { get; set; }

	public bool IsValid {
		get { return Unit != null && !Unit.isDead && !Unit.isDestroyed && !Unit.IsAbandoned() && Unit.CanMove() && !Unit.IsOutOfFuel(0); }
	}

	public bool IsOperational {
		get {
			if (!IsValid) {
				return false;
			}
			switch (Type) {
			case SupportUnitTypes.Supply:
				// A supply unit counts as operational with fuel or ammo in stock; its parts are
				// not checked.
				return CanProvideSupportOfType(SupportRequestTypes.Fuel) || CanProvideSupportOfType(SupportRequestTypes.Ammo);
			case SupportUnitTypes.Repair:
				return CanProvideSupportOfType(SupportRequestTypes.Repair);
			}
			return false;
		}
	}

	public bool IsSupportInProgress { get; private set; }
	public bool SupportFinalized { get; private set; }

	void Reset () {
		Target = null;
	}

	/// <summary>
	/// The request may combine flags, and any one of them with stock above zero is enough. For
	/// example, Ammo|Fuel with ammo 0 and fuel 3 returns true. A request with no flags set returns
	/// false.
	/// </summary>
	public bool CanProvideSupportOfType (SupportRequestTypes supportType) {
		if (!IsValid) {
			return false;
		}

		bool repair = false;
		bool ammo = false;
		bool fuel = false;
		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Repair)) {
			repair = Unit.state.resources.supply.parts > 0;
		}
		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Ammo)) {
			ammo = Unit.state.resources.supply.ammo > 0;
		}
		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Fuel)) {
			fuel = Unit.state.resources.supply.fuel > 0;
		}

		return repair || ammo || fuel;
	}

	public void SendToSupport (ServerUnit target, System.Action<SkirmishSupportUnit> finishCallback) {
		Target = target;
		this.finishCallback = finishCallback;

		if (Unit.unitGroup != null) {
			originalSupportUnitGroup = Unit.unitGroup;

			Unit.unitGroup.RemoveUnit(Unit);
		}
		if (Target.unitGroup != null) {
			originalTargetUnitGroup = Target.unitGroup;

			Target.unitGroup.AddIncomingSkirmishSupportUnit(this);
		}

		Target.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
		// The target's state points at this wrapper until ReturnToSupportGroup clears it.
		Target.state.incomingSkirmishSupportUnit = this;

		UnitCommandType supportCommandType = UnitCommandType.Default;
		switch (Type) {
		case SupportUnitTypes.Supply:
			// A target asking for fuel gets Resupply; any other request gets Rearm, even one
			// without the ammo flag.
			supportCommandType = Utils.HasFlag<SupportRequestTypes>(Target.GetSupportRequestTypes(), SupportRequestTypes.Fuel) ? UnitCommandType.Resupply : UnitCommandType.Rearm;
			break;
		case SupportUnitTypes.Repair:
			supportCommandType = UnitCommandType.Repair;
			break;
		}
		UnitCommand supportCommand = new UnitCommand(supportCommandType) {
			targetUnit = target,
			isRestrictedResupplyCommand = true
		};
		// This only sets the flag; ReturnToSupportGroup still has to be called separately.
		supportCommand.FinalizeDelegate += OnSupportFinalized;
		Unit.ExecuteCommand(supportCommand, true);

		IsSupportInProgress = true;
	}

	public void ReturnToSupportGroup () {
		SupportFinalized = false;
		IsSupportInProgress = false;

		// The unit is added back only if it survived and is not already in the group; it then
		// takes on the group's current command.
		if (originalSupportUnitGroup != null && !Unit.IsDeadOrDestroyed && !originalSupportUnitGroup.HasUnit(Unit)) {
			originalSupportUnitGroup.AddUnit(Unit, false);
			originalSupportUnitGroup.ExecuteCurrentCommandOnNewUnit(Unit);
		}

		if (Target != null && !Target.IsDeadOrDestroyed) {
			Target.state.incomingSkirmishSupportUnit = null;
		}
		// The target group is unlinked even when the target is dead, because that group is kept
		// separately from the target.
		if (originalTargetUnitGroup != null) {
			originalTargetUnitGroup.RemoveIncomingSkirmishSupportUnit(this);
		}

		if (finishCallback != null) {
			finishCallback(this);
		}

		// Only Target is cleared; the stored groups and the callback remain.
		Reset();
	}

	void OnSupportFinalized (ServerUnit executor, UnitCommand command) {
		SupportFinalized = true;
	}
}
