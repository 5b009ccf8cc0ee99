/*
 * Aims a torpedo bomber sortie: rather than firing at the target, it sends DeployTorpedoBomber to
 * a point effectiveRange short of the target, approaching square to the target's heading from the
 * host's side. Targeting runs through the TorpedoHandler cycle, with the priority check replaced
 * by a line-of-fire test along the sortie's approach against teammate obstructions. Prediction
 * iterates, each pass re-estimating bomber flight time plus torpedo run time for the latest
 * predicted position.
 */
using UnityEngine;
using Kite;

[System.Serializable]
public class TorpedoBomberProperties : TorpedoHandlerProperties
{
    public float optimalRangeFactor = 0.75f;
    public float launchBackProjection = 25f;

    public int predictionIterations = 5;

    public float minFlightTurnFactor = 0.75f;

    [KiteSerializer.Transient] public DriverPrototype referenceDriver;

    internal float effectiveRange;
    internal float inverseFlightSpeed;
    internal float minFlightDistance;

    internal override void ServerStart()
    {
        // Checked before base.ServerStart because the base sets initilized, so these values are
        // computed only once per properties object.
        if (initilized)
            return;
        
        base.ServerStart();

        if (referenceWeapon && referenceWeapon.projectiles.Length > 0)
            effectiveRange = referenceWeapon.projectiles[0].maxEffectivenessDistance*optimalRangeFactor;

        if (referenceDriver)
        {
            // Seconds per metre of bomber flight; this is 0 when moveSpeed is not positive, which
            // turns off prediction in GetPredictedTargetPosition.
            inverseFlightSpeed = referenceDriver.properties.moveSpeed > 0 ? 1f/(referenceDriver.properties.moveSpeed*DriverProperties.KPH_TO_MPS) : 0f;
            // A fraction of one full turning circle, added to every flight estimate; for example,
            // turnRadius 100 gives 2π·100·0.75 ≈ 471.
            minFlightDistance = referenceDriver.properties.turnRadius*Mathf.PI*2f*minFlightTurnFactor;
        }
    }
}

public class TorpedoBomberHandler : TorpedoHandler
{
    TorpedoBomberProperties properties;

    Color[] colors = { Color.blue, Color.cyan, Color.green, Color.yellow, Color.red };

    internal void ServerStart(ServerUnit host, TorpedoBomberProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;
    }

    protected override void ServerUpdate()
    {
        // With no ammo or a busy primary weapon, the whole targeting pass is skipped, including
        // the cooldown check.
        if (!host.HasProperNavalAmmo(UnitCommandType.DeployTorpedoBomber) || host.IsPrimaryWeaponBusy())
            return;

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        // Aim-only passes send nothing for the bomber.
        if (attack)
        {
            Vec2 attackPoint;
            Vec2 heading;
            CalculateSortieParams(targetPoint, target.ServerYaw, out attackPoint, out heading);

            var command = new UnitCommand(UnitCommandType.DeployTorpedoBomber);
            command.targetPoint = attackPoint;
            command.direction = Angle.FromDir(heading).degrees;
            host.ExecuteCommand(command, true);
        }
    }

    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        var tc = (TorpedoFilterContext)fc;

        var toTarget = predictedPos - (Vec2)host.ServerPosition;
        if (toTarget.sqrMagnitude <= Mathf.Epsilon)
            return -1f;

        Vec2 attackPoint;
        Vec2 heading;
        CalculateSortieParams(predictedPos, target.ServerYaw, out attackPoint, out heading);

        // The checked line starts launchBackProjection behind the release point, so obstructions
        // just before release also block the sortie.
        var path = new Segment(attackPoint - heading * properties.launchBackProjection, predictedPos);

        var temp = Vec2.zero;
        foreach (var o in tc.teammateObstructions)
        {
            if (path.SegmentIntersection(o, out temp))
                return -1f;
        }

        return 1f;
    }

    /// <summary>
    /// attackDir is the perpendicular of the target's heading, flipped when needed so it has a
    /// non-negative component along host→target, and attackPoint sits effectiveRange before the
    /// target along it. For example, a target heading east with the host to its south gives a
    /// northward attackDir and an attack point south of the target.
    /// </summary>
    void CalculateSortieParams(Vec2 targetPoint, Angle targetHeading, out Vec2 attackPoint, out Vec2 attackDir)
    {
        var toTarget = targetPoint - (Vec2)host.ServerPosition;
        attackDir = Vec2.Perpendicular(targetHeading.ToDir(), 1f);
        if (Vec2.Dot(toTarget, attackDir) < 0)
            attackDir *= -1;

        attackPoint = targetPoint - attackDir*properties.effectiveRange;
    }

    internal override Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos)
    {
        Vec2 result = target.ServerPosition;
        
        // Without a flight speed, the target's current position is used as is.
        if (properties.inverseFlightSpeed <= 0f)
            return result;

        var motor = target.currentDriver;
        if (motor != null && motor.IsInMotion())
        {
            // Fixed-point refinement: each pass feeds the last predicted position back in, so the
            // sortie geometry and flight time follow the target; only targets in motion are
            // predicted.
            for (int i = 0; i < properties.predictionIterations; i ++)
                result = GetPredictedTargetPosition(target, result, shootPos, motor, i);
        }

        return result;
    }

    internal Vector3 GetPredictedTargetPosition(ServerUnit target, Vec2 targetPos, Vec2 shootPos, DriverBase motor, int idx)
    {
        Vec2 attackPoint;
        Vec2 heading;
        CalculateSortieParams(targetPos, target.ServerYaw, out attackPoint, out heading);
        
        var headingDistance = (targetPos - attackPoint).magnitude;
        var flightDistance = (attackPoint - shootPos).magnitude + properties.minFlightDistance;
        // Torpedo run time plus bomber flight time; for example, 600 m at 1/20 s/m is 30 s, plus
        // (1000 + 471) m at 1/100 s/m ≈ 14.7 s, about 44.7 s in all.
        var time = headingDistance * properties.inversePredictionSpeed + flightDistance * properties.inverseFlightSpeed;

        var result = Gunner.GetPredictedTargetPosition(target, motor, time, properties.predictionFactor);
        return result;
    }
}
