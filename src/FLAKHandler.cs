/*
 * Fires a flak barrage when the weapon handler's selection picks an airborne target. Each update,
 * unless the host is busy or the handler is waiting, the properties rebuild every target
 * category's list from the human-owned airborne units whose aircraft type matches it. Base
 * selection then runs over those lists.
 */
using System;
using UnityEngine;

[System.Serializable]
public class FLAKHandlerProperties : WeaponHandlerProperties
{
    internal void Update()
    {
        foreach (var targetCategory in targetCategories)
        {
            // Lists are cleared first so each update starts from current units only.
            targetCategory.targets.Clear();
        }

        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.airborneUnits)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                foreach (var targetCategory in targetCategories)
                {
                    // A unit is added to every category whose type matches, not just the first.
                    if (unit.aircraftType == targetCategory.airTargetType)
                    {
                        targetCategory.targets.Add(unit);
                    }
                }
            }
        }
    }
}

public class FLAKHandler : WeaponHandler
{
    private FLAKHandlerProperties properties;

    internal void ServerStart(ServerUnit host, FLAKHandlerProperties properties)
    {
        // Sets up the handler directly instead of calling the base ServerStart, registering itself
        // with the host and giving the base class the same properties.
        this.host = host;
        this.properties = properties;

        host.weaponHandlers.Add(this);

        base.properties = properties;
    }

    protected override void ServerUpdate()
    {
        if(host.state.isBusy || IsWaiting())
        {
            return;
        }

        properties.Update();

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        if(attack)
        {
            host.ExecuteCommand(new UnitCommand(UnitCommandType.StartFlakBarrage), true);
        }
    }

    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Kite.Vec2 predictedPos)
    {
        return 1.0f;
    }
}
