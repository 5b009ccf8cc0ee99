/*
 * This deployer places a foxhole from the shared prototype and then orders the deploying unit to
 * load into it.
 */
using UnityEngine;

public class ServerDiggedHoleDeployer : ServerDeployableUnitDeployer
{
    public ServerDiggedHoleDeployer() : base() { }

    public ServerDiggedHoleDeployer(ServerUnit deployerInfantryUnit) : base(deployerInfantryUnit) { }

    internal override void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
    {
        base.ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
        // The LoadUnit command aims at the unit the base class has just created.
        unit.ExecuteCommand(new UnitCommand(UnitCommandType.LoadUnit, deployedUnit), true);
    }

    public override UnitPrototype GetDeployableUnitPrototype()
    {
        return DamageSystemPrototype.instance.deployableFoxholePrototype;
    }
}
