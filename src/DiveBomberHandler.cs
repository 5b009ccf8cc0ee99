/*
 * Launches bombers at targets picked by the weapon handler's selection, but scores a target down
 * when it sits within range of a human-owned countering unit. ServerStart collects those
 * countering units once, along with their squared counter ranges. ServerUpdate skips selection
 * without naval ammo or while the primary weapon is busy. GetPriorityModifier checks each living
 * counter unit, and Shoot issues the deploy command only on an attack.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[System.Serializable]
public class DiveBomberProperties : WeaponHandlerProperties
{
    public AirStrikeCounterMeasure[] counterMeasures = new AirStrikeCounterMeasure[0];
}

public class DiveBomberHandler : WeaponHandler
{
    private class AirStrikeCounter
    {
        internal ServerUnit counterUnit;
        internal float counterRangeSqr;
    }

    private DiveBomberProperties properties;

    private List<AirStrikeCounter> counters = new List<AirStrikeCounter>();

    internal void ServerStart(ServerUnit host, DiveBomberProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;

        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            // Only human-owned huge units other than the host are recorded, and each one only
            // under the first countermeasure whose type matches it.
            if (unit != host && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                foreach (var counter in this.properties.counterMeasures)
                {
                    if (counter.counterType == unit.prototype.watercraftType)
                    {
                        // Range is stored squared to match the sqrMagnitude test in
                        // GetPriorityModifier.
                        counters.Add(new AirStrikeCounter() { counterUnit = unit, counterRangeSqr = Utils.Sqr(counter.counterRange) });
                        break;
                    }
                }
            }
        }
    }

    protected override void ServerUpdate()
    {
        if (!host.HasProperNavalAmmo(UnitCommandType.DeployBomber) || host.IsPrimaryWeaponBusy())
        {
            return;
        }

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        var aiming = Angle.FromDir((Vec2)(targetPoint - host.ServerPosition));

        // Without attack nothing is commanded.
        if (attack)
        {
            var ucmd = new UnitCommand(UnitCommandType.DeployBomber);
            ucmd.targetUnit = target;
            host.ExecuteCommand(ucmd, true);
        }
    }

    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        var targetPos = (Vec2)target.ServerPosition;

        foreach (var item in counters)
        {
            if (item.counterUnit.IsDeadOrDestroyed)
            {
                continue;
            }

            var counterPos = (Vec2)item.counterUnit.ServerPosition;
            var targetDir = counterPos - targetPos;

            // With counterRange 300 the stored value is 90000; a target 250 away gives 62500,
            // below it, so -1 is returned.
            if (targetDir.sqrMagnitude < item.counterRangeSqr)
            {
                // Do not attack because there is a proper anti-aircraft battery in range
                return -1.0f;
            }
        }

        return 1.0f;
    }
}
