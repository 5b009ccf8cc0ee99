/*
 * A banzai charge is a delayed melee hit on a command's target unit. When no shot time is pending
 * and the command is valid, the first qualifying tick sets the gunner's actionCounter to the
 * weapon's preShotTime. Later ticks count it down by the frame time. At zero or below,
 * DamageSystem.BanzaiCharge is applied, a shoot event is emitted and the command is completed.
 */
using UnityEngine;
using Kite;

public class ServerBanzaiCharge : ServerWeapon {
    internal override void ServerUpdate() {
        ServerPreUpdate();

        if(gunner.state.nextShotTime == 0 && IsOperational() && gunner.CurrentCommand.IsValid()) {
            unit.state.targetUnit = gunner.CurrentCommand.TargetUnit.unitIdx;

            // A counter above zero lets a charge already under way finish even after
            // IsReadyToShoot turns false.
            if(IsReadyToShoot() || gunner.state.actionCounter > 0) {
                ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
                if(targetUnit != null && !targetUnit.state.isSuffering) {
                    if(gunner.state.actionCounter == 0) {
                        gunner.state.actionCounter = gunner.weaponInfo.preShotTime;
                    } else {
                        gunner.state.actionCounter -= GameLogic.serverFrameTime;
                        if(gunner.state.actionCounter <= 0) {
                            unit.damageSystem.BanzaiCharge(unit, targetUnit);
                            ShootTime();
                            ClientWeapon.WeaponSoundMode soundMode = GetSoundMode();
                            unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, false, false,
                                soundMode, DamageSystem.DamageType.Hit, gunner.CurrentCommand.TargetPoint, null));
                            
                            gunner.state.actionCounter = 0;
                            gunner.CompleteCommand();
                        }
                    }
                } else {
                    // A missing or suffering target aborts the charge and completes the command
                    // with no hit.
                    gunner.state.actionCounter = 0;
                    gunner.CompleteCommand();
                }
            }
        } else {
            // A pending shot time, an inoperative weapon or an invalid command cancels any
            // countdown, so a later charge starts over from preShotTime.
            gunner.state.actionCounter = 0;
        }
    }
}
