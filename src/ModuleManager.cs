/*
 * Keeps the child units attached to a parent ServerUnit and passes lifecycle, ownership, skill and
 * command calls on to each of them. A child's index in the list is also its mount point on the
 * parent model. ServerStart must set the parent before any add call, because adding reads the
 * parent's player, prototype and model. Each ServerUpdate turns destroyed children into null
 * slots, moves the rest back onto their mount points, then updates them. Satchel charges share the
 * list but are placed at the model's satchel mount rather than at their index.
 */
using UnityEngine;
using System.Collections.Generic;

public class ModuleManager
{
    /// <summary>
    /// Limits the moduleState scan in AddModuleAt, so moduleMap entries past this count are never
    /// tallied.
    /// </summary>
    internal const int maxModuleState = 6;
    ServerUnit unit;
    /// <summary>
    /// Slots can be null, either from padding in AddModuleAt or from destroyed children cleared in
    /// ServerUpdate, so every loop skips nulls.
    /// </summary>
    internal List<ServerUnit> modules = new List<ServerUnit>();
    HashSet<ServerUnit> satchelCharges = new HashSet<ServerUnit>();

    public ModuleManager()
    {

    }
    internal void ServerStart(ServerUnit unit)
    {
        this.unit = unit;
    }
    internal void AddModule(ServerUnit module)
    {
        // The new module takes the next index, which also picks its mount point; with three
        // entries it goes to slot 3 and mount point 3.
        int attachPoint = modules.Count;

        modules.Add(module);
        module.SetOwnerUnit(unit);
        module.state.player = unit.state.player;

        AttachModule(module, attachPoint);

    }
    internal void AttachSatchelCharge(ServerUnit module)
    {
        if (!unit.prototype.feedback.canSatchelChargeAttached)
            return;

        // The charge gets a list slot but is placed at the model's satchel mount point, where
        // ServerUpdate keeps re-placing it. Its player is not copied from
        // the unit.
        modules.Add(module);
        satchelCharges.Add(module);
        module.SetOwnerUnit(unit);
        AttachModule(module, unit.serverModel.satchelChargeModuleID);
    }
    internal void AddModuleAt(ServerUnit module, int index)
    {
        // Pads the list with nulls until the index exists; with Count 2 and index 4, slots 2, 3
        // and 4 are added. An index below Count overwrites whatever was in that slot.
        for (int i = modules.Count; i <= index; i++)
        {
            modules.Add(null);
        }
        modules[index] = module;
        module.SetOwnerUnit(unit);
        module.state.player = unit.state.player;
        AttachModule(module, index);

        foreach (Gunner emGunner in module.gunners)
        {
            emGunner.InitModuleGunner();
        }

        if (unit.IsWarship())
        {
            // Counts the module against the first moduleMap node whose prototype matches it,
            // raising both the max and current numbers. The node is marked as a torpedo launcher
            // when the first projectile of the module's first gunner uses torpedo ammo.
            for (int i = 0; i < maxModuleState; i++)
            {
                if (i >= unit.prototype.moduleMap.Length)
                    break;

                if (unit.prototype.moduleMap[i].module == module.prototype)
                {
                    unit.state.moduleState[i].maxNumber++;
                    unit.state.moduleState[i].currentNumber++;

                    if (module.prototype.gunners.Length > 0)
                    {
                        if (module.prototype.gunners[0].weapon.projectiles.Length > 0)
                        {
                            if (module.prototype.gunners[0].weapon.projectiles[0].ammo == AmmoType.Torpedo)
                                unit.state.moduleState[i].isTorpedoLauncher = true;
                        }
                    }
                    break;
                }
            }
        }
    }
    internal void CreateDefaultModules()
    {
        // Returns without doing anything when the parent, its prototype or its map is missing.
        // Otherwise it creates one new unit for each listed index of every node that has a module,
        // at the parent's position and for its player.
        if (unit == null || unit.prototype == null || unit.prototype.moduleMap == null)
            return;

        foreach (UnitPrototype.ModuleNode node in unit.prototype.moduleMap)
        {
            if (node.module != null)
            {
                for (int i = 0, size = node.moduleIndices.Count; i < size; ++i)
                    AddModuleAt(MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(node.module, unit.ServerPosition, Quaternion.identity, unit.state.player), (int)node.moduleIndices[i]);
            }
        }
    }

    internal void ServerUpdate()
    {
        for (int i = 0, size = modules.Count; i < size; i++)
        {
            ServerUnit module = modules[i];
            if (module == null)
            {
                continue;
            }
            else if (module.isDestroyed)
            {
                // Setting the slot to null instead of removing it keeps the indices of the other
                // modules, and so their mount points, unchanged.
                modules[i] = null;
                continue;
            }
            AttachModule(module, satchelCharges.Contains(module) ? unit.serverModel.satchelChargeModuleID : i);
            module.ServerUpdate();
        }
    }
    /// <summary>
    /// Marks every child for an instant kill with zero hp, without calling its own death handling.
    /// </summary>
    internal void OnDieFromTakeDamage(ServerUnit attacker)
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null)
            {
                continue;
            }
            module.state.specialDeath = UnitState.SpecialDeathState.InstaKill;
            module.state.hp = 0;
        }
    }
    internal void OnDie()
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null || module.isDead)
            {
                continue;
            }
            module.state.specialDeath = UnitState.SpecialDeathState.InstaKill;
            // Inactive children are destroyed directly instead of going through OnDie.
            if (module.isActive)
            {
                module.OnDie();
            }
            else
            {
                module.DestroyUnit();
            }
        }
    }
    internal void OnDestroyUnits()
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null)
            {
                continue;
            }
            module.DestroyUnit();
        }
    }
    internal void SetActive(bool active)
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null)
            {
                continue;
            }
            module.SetActive(active);
        }
    }
    internal void SetPlayer(PlayerId player)
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null)
            {
                continue;
            }
            module.state.player = player;
        }
    }
    internal void InitSkills()
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null || module.isDead)
            {
                continue;
            }
            MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(module);
        }
    }

    void AttachModule(ServerUnit module, int idx)
    {
        // When the index has no matching mount point, the module takes the parent's position, yaw
        // and tilt, and no attach point is recorded.
        if (unit.serverModel.modulePoints.Count <= idx)
        {
            module.ServerPosition = unit.ServerPosition;
            module.ServerYaw = unit.ServerYaw;
            module.ServerTilt = unit.ServerTilt;
        }
        else
        {
            module.ServerPosition = unit.serverModel.modulePoints[idx].position;
            module.ServerYaw = Kite.Angle.FromDegrees(unit.serverModel.modulePoints[idx].rotation.eulerAngles.y);
            VehicleServerModel v = unit.serverModel as VehicleServerModel;

            if (v == null)
            {
                module.ServerTilt = unit.ServerTilt;
            }                
            else
            {
                // On vehicle models the tilt also includes the body's local rotation.
                module.ServerTilt = unit.ServerTilt * v.body.localRotation;
            }

            module.serverModel.moduleAttachPoint = unit.serverModel.modulePoints[idx];
        }
    }

    /// <summary>
    /// Sends the same command to every child that is not null, dead or alive.
    /// </summary>
    internal void ShootModules(UnitCommand ucmd)
    {
        foreach (ServerUnit module in modules)
        {
            if (module == null)
                continue;
            module.ExecuteCommand(ucmd);
        }
    }
}
