/*
 * This is the shared base for weapons that place a new unit instead of firing. When the weapon is
 * ready and the unit is not busy, ServerUpdate marks the unit busy with code 0 for deployTime. The
 * "shot" then creates the unit from GetDeployableUnitPrototype at the command's target point,
 * facing the command's direction, and owned by the same player. It also registers a placement
 * block and emits the usual shoot events and callbacks. SetupUndeploy marks the deployed unit busy
 * with code 1 for the same time.
 */
using UnityEngine;
using Kite;

public abstract class ServerDeployableUnitDeployer : ServerWeapon {
    public float deployTime;
    internal ServerUnit deployerInfantryUnit;
    /// <summary>
    /// Set by ShootProjectile, or by SetupUndeploy from ownerUnit when nothing was deployed through
    /// this instance.
    /// </summary>
    internal ServerUnit deployedUnit;
    
    public ServerDeployableUnitDeployer() : base() { }

    public ServerDeployableUnitDeployer(ServerUnit deployerInfantryUnit) : this() {
        this.deployerInfantryUnit = deployerInfantryUnit;
    }

    public abstract UnitPrototype GetDeployableUnitPrototype();

    internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner) {
        base.ServerStart(unit, prototype, gunner);
        // The deploy duration comes from the weapon's pre-shot delay and is used for both deploy
        // and undeploy busy periods.
        deployTime = GetPreshotDelay();
    }

    internal override void ServerUpdate() {
        base.ServerUpdate();

        if(!unit.state.isBusy && IsReadyToShoot()) {
            unit.SetToBusy(0, deployTime);
        }
    }

    internal override void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment) {
        Quaternion rotation = new Quaternion();
        // Only the yaw is set, taken from the command's direction.
        rotation.eulerAngles = new Vector3(0, gunner.CurrentCommand.Command.direction, 0);
        UnitPrototype deployableFoxholePrototype = this.GetDeployableUnitPrototype();
        deployedUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(deployableFoxholePrototype, gunner.CurrentCommand.TargetPoint, rotation, unit.state.player);
        deployedUnit.ServerPosition = gunner.CurrentCommand.TargetPoint;
        // The block is registered at the targetPoint argument and always uses the foxhole
        // prototype's unitSize, whichever prototype was created.
        MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.AddDeployableUnitBlockInfo(deployedUnit, 
                    targetPoint, DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize);

        unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
        unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells,
                soundMode, damageType, targetPoint, null));

        unit.OnAfterShooting(gunner);
        // The busy period started in ServerUpdate ends once the unit has been placed.
        unit.ResetBusiness();        
    }

    internal virtual void SetupUndeploy() {
        if(deployedUnit == null) {
            // When no unit was created here, the owner unit is treated as the deployed one.
            deployedUnit = unit.ownerUnit;
        }
        deployedUnit.SetToBusy(1, deployTime);
    }
}
