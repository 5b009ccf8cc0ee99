/*
 * This deployer turns a carried heavy gun into a placed gun unit, then tracks deploy and undeploy
 * progress in CurrentState. The prototype is chosen from HeavyGunType: the deployed unit's type
 * once one exists, otherwise the type carried by the infantry unit. After the base class creates
 * the unit, it is moved to its final position. The infantry's heavy gun is cleared, this unit
 * joins the new unit's crew, and the state becomes Deployed. SetupUndeploy marks the gun unit busy
 * and sets the state to Undeploying.
 */
using UnityEngine;

public class ServerHeavyGunDeployer : ServerDeployableUnitDeployer
{
    public enum State { None, Deploying, Deployed, Undeploying, Undeployed }

    /// <summary>
    /// Starts as Undeployed; this class sets only Deployed and Undeploying, and other values come
    /// through the public setter.
    /// </summary>
    private State currentState = State.Undeployed;

    public ServerHeavyGunDeployer() : base() { }
    public ServerHeavyGunDeployer(ServerUnit deployerInfantryUnit) : base(deployerInfantryUnit) { }

    public State CurrentState
    {
        get
        {
            return currentState;
        }

        set
        {
            currentState = value;
        }
    }

    internal HeavyGunType HeavyGunType
    {
        get
        {
            // Before anything is deployed, deployerInfantryUnit must be set, because the type is
            // then read from it.
            return deployedUnit != null ? deployedUnit.prototype.heavyGunType : deployerInfantryUnit.state.resources.heavyGun;
        }
    }

    internal override void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
    {
        // The gun goes to the command's target point only under a DeployHeavyGun command; any
        // other command, or none, places it at the infantry unit's position.
        Vector3 deployedHMGPosition = gunner.CurrentCommand == null || gunner.CurrentCommand.CommandType != UnitCommandType.DeployHeavyGun ? 
                deployerInfantryUnit.ServerPosition : gunner.CurrentCommand.TargetPoint;
        base.ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
        deployedUnit.ServerPosition = deployedHMGPosition;
        // The infantry stops carrying the gun, so later HeavyGunType reads come from the deployed
        // unit.
        deployerInfantryUnit.state.resources.heavyGun = global::HeavyGunType.None;
        deployedUnit.crewManager.LoadUnit(unit);
        CurrentState = State.Deployed;
    }

    public override UnitPrototype GetDeployableUnitPrototype()
    {
        UnitPrototype deployableUnitPrototype = null;

        // Types other than JpHmg and UsHmg produce no prototype, and the method returns null.
        switch (HeavyGunType)
        {
            case global::HeavyGunType.JpHmg:
                deployableUnitPrototype = DamageSystemPrototype.instance.JPDeployableHMGPrototype;
                break;
            case global::HeavyGunType.UsHmg:
                deployableUnitPrototype = DamageSystemPrototype.instance.USDeployableHMGPrototype;
                break;
        }

        return deployableUnitPrototype;
    }

    public GameObject GetPackedWeaponModel()
    {
        // The packed model comes from the deployed unit's first gunner when there is one,
        // otherwise from the first gunner of the selected prototype, and is null when neither
        // exists.
        if(deployedUnit != null && deployedUnit.gunners.Length > 0)
        {
            return deployedUnit.gunners[0].weaponInfo.packedWeaponModel;
        }
        else if(GetDeployableUnitPrototype() != null && GetDeployableUnitPrototype().gunners.Length > 0)
        {
            return GetDeployableUnitPrototype().gunners[0].weapon.packedWeaponModel;
        }
        return null;
    }

    internal override void SetupUndeploy()
    {
        base.SetupUndeploy();
        CurrentState = State.Undeploying;
    }
}
