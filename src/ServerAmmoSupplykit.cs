/*
 * This is a loader's side of ammo supply: a timed cycle that refills a target unit's ammo,
 * repeated while the target still needs it. A cycle begins only when both loader and target are
 * motionless and the target needs ammo. It sets the gunner's actionCounter to resupplyTime and
 * marks the target's ammoLoaderUnit as this unit. The counter then drops by the server frame time
 * each tick. When it goes below zero, ammo either moves from the parent supply unit as a transfer
 * or is restocked per gunner, with the parent's stock charged. Stop releases the target's loader
 * link, may complete the command, and clears the counter.
 */
using UnityEngine;
using Kite;

public class ServerAmmoSupplykit : ServerWeapon {
    private bool isEffectStarted = false;

    private void PlayEffect() {
        if (!isEffectStarted) {
            isEffectStarted = true;
            unit.AddEvent(new OnAmmoSupplyEvent(weaponId, gunner.CurrentCommand.TargetUnit));
        }
    }

    private void StopEffect() {
        if (isEffectStarted) {
            isEffectStarted = false;
            unit.AddEvent(new OnAmmoSupplyStopEvent(weaponId));
        }
    }

    /// <summary>
    /// Any check failing in ServerUpdate ends up here, so the target's loader link is released only
    /// while it still points at this unit.
    /// </summary>
    private void Stop()
    {
        ServerUnit tUnit = gunner.CurrentCommand.TargetUnit;
        if(tUnit != null && tUnit.ammoLoaderUnit == unit)
        {
            tUnit.ammoLoaderUnit = null;
        }

        if(unit.currentCommand != null &&
            unit.currentCommand.commandType == UnitCommandType.ExecuteAmmoResupply &&
            unit.currentCommand.targetUnit != null)
        {
            // The command is completed only when the target needs nothing more or another loader
            // has claimed it; otherwise it stays open for a later attempt.
            if((GetRequiredAmmoSupply(unit.currentCommand) <= 0 || 
			   (unit.currentCommand.targetUnit.ammoLoaderUnit != null && unit.currentCommand.targetUnit.ammoLoaderUnit != unit)))
            {
                gunner.CompleteCommand();
            }
        }
        
        // Clearing the counter means the next ServerUpdate that passes its checks starts a fresh
        // cycle instead of continuing the old countdown.
        gunner.state.actionCounter = 0;
        gunner.state.requiresAdditionalAction = false;
        unit.AddEvent(new OnAmmoSupplyStopEvent(weaponId));
    }
    
    private bool HasStartedWorkingRecently() {
        // A cycle that has just started keeps running even if IsReadyToShoot drops. For example,
        // with repairTime 3, counter values above 2 count as recent. Note that the counter is
        // compared with repairTime, not with the resupplyTime it starts from.
        return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1.0f;
    }

    private bool IsNonMovingUnit(ServerUnit serverUnit) {
        return serverUnit.state.currentDriverState.velocity.magnitude == 0 && serverUnit.state.currentDriverState.turningSpeed == 0;
    }

    internal override void ServerUpdate() {
        if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid()) {
            Stop();
            return;
        }

        // The loader must be ready and still, unless a cycle has only just begun; the target must
        // be still in every case.
        if ((IsReadyToShoot() && IsNonMovingUnit(unit)) || HasStartedWorkingRecently()) {
            ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
            if(targetUnit != null && IsNonMovingUnit(targetUnit))
            {
                bool transfer = gunner.CurrentCommand.Command.flags.HasFlag(CommandFlags.Transfer);
                // This stays -1 when nothing is needed. In transfer mode it becomes 0 when the
                // target reports an ammo need. Otherwise it holds the index of the first gunner
                // that needs ammo. Only its sign is used afterwards.
                int needsSupply = -1;
                if(transfer)
                {
                    if(targetUnit.GetSupplyTransferNeed().HasFlag(ServerUnit.SupplyNeed.Ammo))
                    {
                        needsSupply = 0;
                    }
                }
                else
                {
                    for(int i = 0; i < targetUnit.GetGunnerCount(); i++) {
                        if(targetUnit.GetRequiredAmmoSupply(i) > 0) {
                            needsSupply = i;
                            break;
                        }
                    }
                }

                if(needsSupply >= 0) {
                    // A counter of zero means no cycle is running, so this tick starts one and
                    // claims the target.
                    if(gunner.state.actionCounter == 0) {
                        gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
                        targetUnit.ammoLoaderUnit = unit;
                    } else {
                        // For example, with resupplyTime 2 and a 0.1 frame time, the payout
                        // happens on about the twenty-first tick, when the counter first drops
                        // below zero.
                        gunner.state.actionCounter -= GameLogic.serverFrameTime;
                        if(gunner.state.actionCounter < 0) {
                            if (transfer)
                            {
                                if(unit.parentSupplyUnit != null)
                                {
                                    ServerUnit su = unit.parentSupplyUnit;
                                    // Supply is stored as a fraction of the prototype's capacity.
                                    // Example: the parent has 0.5 of 200 ammo, so 100 is
                                    // available. A transfer amount of 40 gives sum 40, and the
                                    // parent drops to 0.5 - 40/200 = 0.3. A target at 0.9 of 100
                                    // ammo would reach 1.3, so it is capped at 1.
                                    float suA = su.state.resources.supply.ammo * su.prototype.supply.ammo;
                                    float sum = Mathf.Min(DamageSystemPrototype.instance.ammoTransferAmount, suA);
                                    su.state.resources.supply.ammo = Mathf.Max(su.state.resources.supply.ammo - (sum / su.prototype.supply.ammo), 0);
                                    targetUnit.state.resources.supply.ammo = Mathf.Min(targetUnit.state.resources.supply.ammo + (sum / targetUnit.prototype.supply.ammo), 1);
                                }
                            }
                            else
                            {
                                // The FastLoading skill changes both the refill done by
                                // ResupplyAmmoUnit and the amount charged to the parent.
                                bool isFast = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FastLoading, unit.prototype.subtype);
                                int resupplyCount = 0;
                                for (int i = 0, m = targetUnit.GetGunnerCount(); i < m; i++)
                                {
                                    if (targetUnit.GetRequiredAmmoSupply(i) > 0)
                                    {
                                        // Only gunners that still need ammo are restocked, and
                                        // their counts are added up to set the charge.
                                        resupplyCount += targetUnit.ResupplyAmmoUnit(i, isFast);
                                    }
                                }
                                int activeIdx = GetBestProjectileIdx(targetUnit.GetUnitType());
                                ProjectilePrototype projectilePrototype = weaponInfo.projectiles[activeIdx];
                                // Example: 3 restocked gunners with resupplyAmount 10 give 30.
                                // With a fastLoading parameter of 20 this becomes 30 × 1.2 = 36.
                                float supply = resupplyCount * DamageSystemPrototype.instance.resupplyAmount;
                                if (isFast)
                                {
                                    supply *= 1 + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
                                }
                                if(unit.parentSupplyUnit != null)
                                {
                                    // The charge is taken from the parent's resources through
                                    // Shoot, using the ammo type of the best projectile for the
                                    // target's unit type; a loader without a parent refills
                                    // without any charge.
                                    unit.parentSupplyUnit.state.resources.Shoot(projectilePrototype.ammo, supply, false, false, false);
                                }
                            }
                            gunner.state.actionCounter = 0;
                            // Another cycle is requested only while the target, checked again
                            // after this payout, still needs ammo.
                            gunner.state.requiresAdditionalAction = GetRequiredAmmoSupply(gunner.CurrentCommand.Command) > 0;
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

    /// <summary>
    /// Returns 0 when there is no command or target, which leads Stop to complete the command.
    /// </summary>
    private float GetRequiredAmmoSupply(UnitCommand ucmd) 
    {
        if(ucmd == null || ucmd.targetUnit == null)
        {
            return 0;
        }

        float req = 0;
        float tra = 0;
        if(ucmd.flags.HasFlag(CommandFlags.Transfer))
        {
            // In transfer mode the second out value of GetSupplyTransferNeed is taken as the need;
            // otherwise the target's own ammo requirement is used.
            ucmd.targetUnit.GetSupplyTransferNeed(out tra, out req);
        }
        else
        {
            req = ucmd.targetUnit.GetRequiredAmmoSupply();
        }

        return req;
    }
}
