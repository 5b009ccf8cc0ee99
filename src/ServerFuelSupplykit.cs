/*
 * This is a loader's side of fuel supply: a timed cycle, repeated while the target still needs
 * fuel. A cycle starts when loader and target are both still and GetRequiredFuelSupply is
 * positive. It sets actionCounter to resupplyTime and claims the target's fuelLoaderUnit. The
 * counter then falls by the frame time each tick. When it drops below zero, fuel is either moved
 * from the parent supply unit or refilled through ResupplyFuelUnit with a charge on the parent.
 * Stop releases the claim, may complete the command, and zeroes the counter.
 */
using UnityEngine;
using Kite;

public class ServerFuelSupplykit : ServerWeapon {
    private bool isEffectStarted = false;

    private void PlayEffect() {
        if(!isEffectStarted) {
            isEffectStarted = true;
            unit.AddEvent(new OnFuelSupplyEvent(weaponId, gunner.CurrentCommand.TargetUnit));
        }
    }

    private void StopEffect() {
        if(isEffectStarted) {
            isEffectStarted = false;
            unit.AddEvent(new OnFuelSupplyStopEvent(weaponId));
        }
    }

    /// <summary>
    /// The claim on the target is dropped only if it still names this unit.
    /// </summary>
    private void Stop() {
        ServerUnit tUnit = gunner.CurrentCommand.TargetUnit;
        if(tUnit != null && tUnit.fuelLoaderUnit == unit) {
            tUnit.fuelLoaderUnit = null;
        }

        if(unit.currentCommand != null &&
            unit.currentCommand.commandType == UnitCommandType.ExecuteFuelResupply &&
            unit.currentCommand.targetUnit != null) {
            // The command completes when no fuel is needed or another loader holds the target;
            // otherwise it remains for a later cycle.
            if((GetRequiredFuelSupply(unit.currentCommand) <= 0 ||
               (unit.currentCommand.targetUnit.fuelLoaderUnit != null && unit.currentCommand.targetUnit.fuelLoaderUnit != unit))) {
                gunner.CompleteCommand();
            }
        }

        // A zero counter makes the next qualifying tick start a new cycle.
        gunner.state.actionCounter = 0;
        gunner.state.requiresAdditionalAction = false;
        unit.AddEvent(new OnFuelSupplyStopEvent(weaponId));
    }

    /// <summary>
    /// For example, with repairTime 3, a counter above 2 keeps the cycle going even if readiness
    /// drops.
    /// </summary>
    private bool HasStartedWorkingRecently() {
        return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1.0f;
    }

    private bool IsNonMovingUnit(ServerUnit serverUnit) {
        return serverUnit.state.currentDriverState.velocity.magnitude == 0 && serverUnit.state.currentDriverState.turningSpeed == 0;
    }

    internal override void ServerUpdate() {
        if(!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid()) {
            Stop();
            return;
        }

        // The loader must be ready and still, unless a cycle has just begun; the target must
        // always be still.
        if((IsReadyToShoot() && IsNonMovingUnit(unit)) || HasStartedWorkingRecently()) {
            ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
            if(targetUnit != null && IsNonMovingUnit(targetUnit)) {
                // In transfer mode the need comes from GetSupplyTransferNeed, otherwise from the
                // target's own fuel requirement.
                float needsSupply = GetRequiredFuelSupply(gunner.CurrentCommand.Command);
                bool transfer = gunner.CurrentCommand.Command.flags.HasFlag(CommandFlags.Transfer);
                // A cycle starts only while some fuel is still needed.
                if(needsSupply > 0) {
                    if(gunner.state.actionCounter == 0) {
                        gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
                        targetUnit.fuelLoaderUnit = unit;
                    } else {
                        gunner.state.actionCounter -= GameLogic.serverFrameTime;
                        if(gunner.state.actionCounter < 0) {
                            if (transfer)
                            {
                                if(unit.parentSupplyUnit != null)
                                {
                                    ServerUnit su = unit.parentSupplyUnit;
                                    float sum = GetAmountToTransfer(su);
                                    // Fuel is stored as a fraction of capacity. Example: a parent
                                    // with 0.5 of 400 fuel and a transfer amount of 100 drops to
                                    // 0.5 - 100/400 = 0.25. A target at 0.8 of 200 fuel rises to
                                    // 0.8 + 0.5, which is capped at 1.
                                    su.state.resources.supply.fuel = Mathf.Max(su.state.resources.supply.fuel - sum / su.prototype.supply.fuel, 0);
                                    targetUnit.state.resources.supply.fuel = Mathf.Min(targetUnit.state.resources.supply.fuel + sum / targetUnit.prototype.supply.fuel, 1);
                                }
                            }
                            else
                            {
                                bool isFast = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FastLoading, unit.prototype.subtype);
                                // The FastLoading skill affects both the refill and the amount
                                // charged to the parent.
                                targetUnit.ResupplyFuelUnit(isFast);
                                int activeIdx = GetBestProjectileIdx(targetUnit.GetUnitType());
                                ProjectilePrototype projectilePrototype = weaponInfo.projectiles[activeIdx];
                                float supply = DamageSystemPrototype.instance.fuelResupplyAmount;
                                if (isFast)
                                {
                                    // Example: with fuelResupplyAmount 10 and fastLoading 25, the
                                    // charge becomes 12.5.
                                    supply *= 1 + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
                                }
                                if(unit.parentSupplyUnit != null)
                                {
                                    // The charge is booked through the parent's Shoot, using the
                                    // ammo type of the best projectile for the target's unit type;
                                    // without a parent, nothing is charged.
                                    unit.parentSupplyUnit.state.resources.Shoot(projectilePrototype.ammo, supply, false, false, false);
                                }
                            }

                            gunner.state.actionCounter = 0;
                            // Another cycle is requested only while some fuel is still needed.
                            gunner.state.requiresAdditionalAction = GetRequiredFuelSupply(gunner.CurrentCommand.Command) > 0;
                        }
                    }
                } else {
                    Stop();
                }
            } else {
                Stop();
            }
        } else {
            Stop();
        }
    }

    private float GetAmountToTransfer(ServerUnit supplyUnit)
    {
        float suF = supplyUnit.state.resources.supply.fuel * supplyUnit.prototype.supply.fuel;
        // A positive effectOverride on the weapon replaces the default transfer amount, and the
        // result never exceeds the parent's stock. Example: an override of 50 with 30 fuel left
        // gives 30.
        float sum = Mathf.Min(weaponInfo.effectOverride > 0 ? weaponInfo.effectOverride : DamageSystemPrototype.instance.fuelTransferAmount, suF);
        return sum;
    }

    private float GetRequiredFuelSupply(UnitCommand ucmd) 
    {
        // Returning 0 for a missing command or target makes Stop complete the command.
        if(ucmd == null || ucmd.targetUnit == null)
        {
            return 0;
        }

        float req = 0;
        float tra = 0;
        if(ucmd.flags.HasFlag(CommandFlags.Transfer))
        {
            // Here the first out value of GetSupplyTransferNeed is taken as the fuel need.
            ucmd.targetUnit.GetSupplyTransferNeed(out req, out tra);
        }
        else
        {
            req = ucmd.targetUnit.GetRequiredFuelSupply();
        }

        return req;
    }
}
