using UnityEngine;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// The flags are only ever set to true, so the caller must reset them and can OR results across
	/// several selected units.
	/// </summary>
	private static void CheckRescueTowingOptions(Unit unit, ref bool foundRescueTowingOption, ref bool foundRescueTowRequestOption, ref bool foundRescueTowingActive)
	{
		if (unit.state.currentDriverState.IsValid())
		{
			// can rescue tow? (vehicle has tow)
			if (unit.CanRescueTow())
			{
				foundRescueTowingOption = true;
			}
			// can be rescue towed?
			else if (unit.CanBeRescueTowed())
			{
				foundRescueTowRequestOption = true;
			}

			// are we currently rescue towing?
			bool masteringRescueTowing = unit.HasSlaveUnit() && unit.state.slaveUnit.IsBeingRescueTowed();
			// are we currently towing?
			bool mastering = foundRescueTowingOption && unit.HasSlaveUnit() && unit.state.slaveUnit.IsBeingTowed();
			// are we currently rescue towed?
			bool towed = unit.IsBeingRescueTowed();
			// are we currently towed by a rescue tower?
			bool tugging = unit.HasMasterUnit() 
				? unit.state.masterUnit.CanRescueTow() && unit.serverUnit.IsBeingTowed() 
				: false;

			// rescue towing?
			if (tugging)
			{
				foundRescueTowingActive = true;
				foundRescueTowRequestOption = true;
			}
			// towing or rescue towing?
			else if (towed || masteringRescueTowing || mastering || unit.state.currentCommandType == UnitCommandType.RequestRescueTow)
			{
				foundRescueTowingActive = true;
			}
		}
	}

	// towing options and request option
	private static void CheckTowingOptions(Unit unit, bool rescueTowingActive, ref bool foundTowingOption, ref bool foundTowRequestOption, ref bool foundTowingActive)
	{
		if (unit.state.currentDriverState.IsValid())
		{
			// transporter?
			if (unit.gettingTowedPotential == GettingTowedPotential.Towing)
			{
				foundTowRequestOption = true;
			}
			// can tow?
			else if (unit.CanTow())
			{
				foundTowingOption = true;
			}

			// towing or rescue towing?
			if (!rescueTowingActive)
			{
				if (unit.HasMasterUnit() || unit.HasSlaveUnit() || unit.state.currentCommandType == UnitCommandType.RequestTow)
				{
					foundTowingActive = true;
				}
			}
		}
	}

	private Unit GetSelectedFactory()
	{
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (unit.team != player.team)
				continue;
			// Only a fully captured factory (captureState exactly 1.0) counts; the first such unit
			// of the local team in the selection wins, and null means none is selected.
			if (unit.prototype.factoryType != FactoryType.None && unit.state.captureState == 1.0f)
				return unit;
		}
		return null;
	}

	private void UpdateFactoryButtons(Unit unit)
	{
		foundRepair = false;

		// Every button is hidden and unstuck first so that only the ones shown below survive into
		// ApplyNewStates.
		foreach (CommandButton cb in this.buttons)
		{
			cb.visible = false;
			cb.stuck = false;
		}

		for (int k = 0, n = buttonsStucked.Length; k < n; k++)
		{
			buttonsStucked[k] = false;
		}

		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();

		// cached cooldown ratio for unit crees
		var factoryItemCache = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
		float ratio = 0f;
		// A zero full time would divide by zero, so the ratio stays 0 until a cooldown is set;
		// e.g. 3s left of 12s gives 0.25.
		if (unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident] > 0f)
		{
			ratio = unit.state.factoryCooldownCurrentTimeByPlayer[(int)player.ident] / unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident];
		}

		//list of prepared items
		//we are looking  for number of instances of each item (2 heavy tanks, 1 medium and so on...)
		int unitsOnFactory = GameLogic.GetPreparedItemsUnitCount(unit.state, player.ident);

		for (int i = 0, imax = factoryItemCache.Count; i < imax; i++)
		{
			ShowButton((CommandButtonType)((int)CommandButtonType.FirstItemButton + i), factoryItemCache[i].prototype, unitsOnFactory, factoryItemCache[i].crewPrototypes.Length, factoryItemCache[i].price, ratio);
		}

		ServerUnit.BuyingOrder preparedOrder = unit.state.preparedOrderByPlayer[(int)player.ident];

		//queue
		if (!preparedOrder.isProcessed && preparedOrder.items != null && preparedOrder.items.Count > 0)
		{
			ShowButton(CommandButtonType.FactoryCancelButton, null, 0, 0, -1, ratio);
			ShowButton(CommandButtonType.FactoryConfirmButton, null, 0, 0, -1, ratio);
		}

		ApplyNewStates();
	}
}
