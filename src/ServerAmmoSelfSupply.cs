using UnityEngine;

/// <summary>
/// A soldier's own ammo pouch refill. An AmmoResupply order on infantry becomes this soldier's
/// AmmoSelfSupply order aimed back at the supplier (ServerUnit): the soldier walks up to it, and
/// while both stand still, each resupply interval tops up his gunners' ammo as an ammo loader
/// would, paid from the supplier's supply ammo. The order ends when nothing more is needed or the
/// supplier is empty.
/// </summary>
public class ServerAmmoSelfSupply : ServerWeapon
{
	private void Stop()
	{
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = false;
	}

	private bool IsNonMovingUnit(ServerUnit serverUnit)
	{
		return serverUnit.state.currentDriverState.velocity.magnitude == 0 && serverUnit.state.currentDriverState.turningSpeed == 0;
	}

	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Stop();
			return;
		}
		ServerUnit supplier = gunner.CurrentCommand.TargetUnit;
		if (supplier == null || supplier.IsDeadOrDestroyed || supplier.state.resources.supply.ammo <= 0f || unit.GetRequiredAmmoSupply() <= 0)
		{
			Stop();
			gunner.CompleteCommand();
			return;
		}
		// Work needs both to stand still; a started countdown goes on.
		if ((!IsReadyToShoot() || !IsNonMovingUnit(unit) || !IsNonMovingUnit(supplier)) && gunner.state.actionCounter == 0)
		{
			return;
		}
		if (gunner.state.actionCounter == 0)
		{
			gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
			return;
		}
		gunner.state.actionCounter -= GameLogic.serverFrameTime;
		if (gunner.state.actionCounter >= 0)
		{
			return;
		}
		bool isFast = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FastLoading, unit.prototype.subtype);
		int resupplyCount = 0;
		for (int i = 0, m = unit.GetGunnerCount(); i < m; i++)
		{
			if (unit.GetRequiredAmmoSupply(i) > 0)
			{
				resupplyCount += unit.ResupplyAmmoUnit(i, isFast);
			}
		}
		// The supplier pays as for an ammo loader's cycle: resupplyAmount per topped-up entry.
		float supply = resupplyCount * DamageSystemPrototype.instance.resupplyAmount;
		if (isFast)
		{
			supply *= 1 + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
		}
		supplier.state.resources.Shoot(AmmoType.SupplyAmmo, supply);
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = unit.GetRequiredAmmoSupply() > 0;
	}
}
