/*
 * Uses the weapon handler's target selection only to pick a unit to chase, then drives the host
 * toward it through an AttackNavigation instead of firing. ServerStart must run first so the base
 * handler and the navigation share the host. Shoot hands each chosen target to the navigation, and
 * both update paths run the navigation after any targeting.
 */
using Kite;
using UnityEngine;

public class Attacker : WeaponHandler
{
    #region Constants

    #endregion

    #region Fields

    private AttackerProperties properties;

    private ServerUnit target;

    private AttackNavigation navigation = new AttackNavigation();

    #endregion

    #region Properties

    #endregion

    #region Methods

    internal void ServerStart(ServerUnit host, ServerUnit reference, AttackerProperties properties)
    {
        ServerStart(host, properties);

        this.properties = properties;

        navigation.Initialize(host, reference, properties.avoidanceRange, properties.targetChangeThreshold,
            properties.approachRange, properties.returnRange,
            properties.keyTarget);
    }

    protected override void ServerUpdate()
    {
        // A dead target is dropped here so the shot state is reset and base targeting can choose
        // again.
        if (target != null && target.IsDeadOrDestroyed)
        {
            target = null;
        }

        if (target == null)
        {
            ResetShot();
        }

        base.ServerUpdate();

        navigation.ServerUpdate();
    }

    protected override void OutOfSequenceServerUpdate()
    {
        navigation.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        this.target = target;
        navigation.SetTarget(target);
    }

    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        // A constant modifier leaves every candidate weighted alike.
        return 1.0f;
    }

    internal override Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos)
    {
        return target.ServerPosition;
    }

    #endregion
}
