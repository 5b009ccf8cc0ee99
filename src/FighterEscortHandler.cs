/*
 * Launches fighters toward targets chosen by the weapon handler's selection and scores each
 * candidate on three points: whether a human-owned countering unit is in range, how long ago it
 * was last escorted, and how close the nearest threat unit is. ServerStart records the threats and
 * counters once. Shoot stamps the escort time per target before issuing the deploy command.
 * GetPriorityModifier combines these and replaces predictedPos with an offset toward the strongest
 * threat.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

[System.Serializable]
public class FighterEscortProperties : WeaponHandlerProperties
{
    public WatercraftType threatType;
    public float threatMinRange;
    public float threatMaxRange;
    public float threatScale;
    public float threatEscortOffset;

    public float priorityFalloffScale;
    /// <summary>
    /// Seconds over which a target's priority boost grows back after it was escorted.
    /// </summary>
    public float priorityFalloffDuration = 40f;

    public AirStrikeCounterMeasure[] counterMeasures = new AirStrikeCounterMeasure[0];
}

public class FighterEscortHandler : WeaponHandler
{
    private class AirStrikeCounter
    {
        internal ServerUnit counterUnit;
        internal float counterRangeSqr;
    }

    private FighterEscortProperties properties;

    private List<ServerUnit> threats = new List<ServerUnit>();
    private List<AirStrikeCounter> counters = new List<AirStrikeCounter>();
    private Dictionary<int, float> escortTimers = new Dictionary<int, float>();

    internal void ServerStart(ServerUnit host, FighterEscortProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;

        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (unit != host && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                // A unit can be recorded both as a threat and as a counter.
                if (this.properties.threatType == unit.prototype.watercraftType)
                {
                    threats.Add(unit);
                }

                foreach (var counter in this.properties.counterMeasures)
                {
                    if (counter.counterType == unit.prototype.watercraftType)
                    {
                        counters.Add(new AirStrikeCounter() { counterUnit = unit, counterRangeSqr = Utils.Sqr(counter.counterRange) });
                        break;
                    }
                }
            }
        }
    }

    protected override void ServerUpdate()
    {
        if (!host.HasProperNavalAmmo(UnitCommandType.DeployFighter) || host.IsPrimaryWeaponBusy())
        {
            return;
        }

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        if (attack)
        {
            // Keyed by unitIdx so the boost for this target restarts from zero.
            escortTimers[target.unitIdx] = GameLogic.serverTime;

            var ucmd = new UnitCommand(UnitCommandType.DeployFighter);
            ucmd.targetUnit = target;
            ucmd.targetPoint = targetPoint;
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

            if (targetDir.sqrMagnitude < item.counterRangeSqr)
            {
                // Do not attack because there is a proper anti-aircraft battery in range
                return -1;
            }
        }

        var basePriority = 1.0f;

        var escortTime = 0f;
        if (escortTimers.TryGetValue(target.unitIdx, out escortTime))
        {
            // With duration 40 and scale 2, a target escorted 10 seconds ago gets 1 + 0.25 × 2 =
            // 1.5, and after 40 seconds the full 3.
            basePriority += Mathf.Clamp((GameLogic.serverTime - escortTime) / properties.priorityFalloffDuration, 0f, 1f) * properties.priorityFalloffScale;
        }
        else
        {
            // A target never escorted gets the full boost.
            basePriority += properties.priorityFalloffScale;
        }

        var hugeRange = properties.threatMaxRange - properties.threatMinRange;
        var predictedOffset = Vec2.zero;
        var threatPriority = 1.0f;
        foreach (var threat in threats)
        {
            if (threat.IsDeadOrDestroyed)
            {
                continue;
            }

            var threatPos = (Vec2)threat.ServerPosition;
            var threatDir = threatPos - targetPos;
            var range = threatDir.magnitude;
            // With min 100, max 600 and scale 0.5, a threat 350 away gives 1 − 0.5 × 0.5 = 0.75;
            // inside the minimum the factor is 1 − scale, and beyond the maximum it is 1.
            var priority = 1f - Mathf.Clamp(1f - (range - properties.threatMinRange) / hugeRange, 0f, 1f) * properties.threatScale;
            // Only a threat that lowers the factor below the best so far is kept, so the
            // lowest-scoring threat wins and threats past the maximum range never set the offset.
            if (priority < threatPriority)
            {
                threatPriority = priority;

                threatDir.Normalize();
                // The threat direction is turned into the target's local frame before scaling by
                // the escort offset.
                threatDir = Vec2.Rotate(threatDir, -target.ServerYaw.degrees);

                predictedOffset = threatDir * properties.threatEscortOffset;
            }
        }

        // predictedPos is overwritten with this offset, which stays zero when no threat lowered
        // the factor.
        predictedPos = predictedOffset;

        // The escort boost and the threat factor multiply: 1.5 × 0.75 gives 1.125.
        return basePriority * threatPriority;
    }
}
