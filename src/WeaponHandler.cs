/*
 * Runs the base targeting loop for server-side AI weapons. Properties are initialized once per
 * object: they compute the prediction speed and fill each target category with matching units.
 * ServerStart then sizes targetModifiers to those lists and registers the handler on the host.
 * Each in-sequence update outside cooldown scores every living target within range and multiplies
 * in a random modifier and the subclass's GetPriorityModifier. It then keeps the best target and
 * calls Shoot, and only an attack starts the cooldown.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[System.Serializable]
public class WeaponHandlerTargetCategory
{
    public float minRange;
    public float maxRange;
    public float attackRange;

    public WatercraftType targetType;
    public AircraftType airTargetType;

    public float basePriority;

    public float randomRange;

    public bool targetAI;

    /// <summary>
    /// Filled once at start; its order defines the per-target indices of targetModifiers.
    /// </summary>
    internal List<ServerUnit> targets = new List<ServerUnit>();

    internal void ServerStart()
    {
        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            // True when the owner's human status differs from targetAI: targetAI true collects
            // non-human units, and false collects human ones.
            var isAiUnit = !(MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) == targetAI);
            if (unit.prototype.watercraftType == targetType)
            {
                if (isAiUnit)
                    targets.Add(unit);
            }
        }
    }
}

[System.Serializable]
public class WeaponHandlerProperties
{
    public float shotCooldown;

    public float reRandomInterval;

    public bool inversePriority = false;

    public WeaponPrototype referenceWeapon;

    public float predictionFactor = 1f;

    public WeaponHandlerTargetCategory[] targetCategories;

    internal bool initilized;

    internal float inversePredictionSpeed;

    internal virtual void ServerStart()
    {
        if (initilized)
            return;

        initilized = true;

        // Seconds per metre of projectile travel, or 0 for a non-positive speed; read by Gunner
        // prediction.
        if (referenceWeapon && referenceWeapon.projectiles.Length > 0)
            inversePredictionSpeed = referenceWeapon.projectiles[0].speed > 0f ? 1f/referenceWeapon.projectiles[0].speed : 0f;

        foreach (var c in targetCategories)
            c.ServerStart();
    }
}

public class WeaponHandler
{
    protected class FilterContext
    {
    }
    
    protected WeaponHandlerProperties properties;
    protected ServerUnit host;

    internal float nextShotTime = 0;
    float nextRandomTime;

    /// <summary>
    /// A random bonus per category and target, indexed like targetCategories[c].targets[i]; every
    /// entry is 0 until the first ReRandomize.
    /// </summary>
    internal float[][] targetModifiers;

    protected void ServerStart(ServerUnit host, WeaponHandlerProperties properties)
    {
        this.host = host;
        this.properties = properties;

        // Must run before the arrays below are sized, because it fills the category target lists;
        // it is virtual, so subclass properties compute their own values here too.
        properties.ServerStart();

        this.host.weaponHandlers.Add(this);

        targetModifiers = new float[properties.targetCategories.Length][];
        for (int i = 0, il = targetModifiers.Length; i < il; i ++)
            targetModifiers[i] = new float[properties.targetCategories[i].targets.Count];
    }

    /// <summary>
    /// Every reRandomInterval seconds, refills each modifier from ServerRandom.Range(0,
    /// randomRange); an interval of 0 keeps them all at 0.
    /// </summary>
    void ReRandomize()
    {
        if (properties.reRandomInterval == 0 || targetModifiers == null)
            return;

        if (nextRandomTime > GameLogic.serverTime)
            return;

        nextRandomTime = GameLogic.serverTime + properties.reRandomInterval;

        for (int i = 0, il = targetModifiers.Length; i < il; i ++)
        for (int q = 0, ql = targetModifiers[i].Length; q < ql; q ++)
            targetModifiers[i][q] = ServerRandom.Range(0f, properties.targetCategories[i].randomRange);
    }
    
    /// <summary>
    /// Full updates run only on the handler's own sequence slot; other frames go to
    /// OutOfSequenceServerUpdate.
    /// </summary>
    internal void ServerUpdate(int frameSequence, int sequenceId)
    {
        if (host.IsDeadOrDestroyed)
            return;
        
        if (frameSequence != sequenceId)
        {
            OutOfSequenceServerUpdate();
            return;
        }
        
        ServerUpdate();
    }

    protected bool IsWaiting()
    {
        return nextShotTime > GameLogic.serverTime;
    }
    
    protected virtual void ServerUpdate()
    {
        if (IsWaiting())
            return;

        ReRandomize();
        
        ServerUnit target = null;
        Vec2 attackPos = Vec2.zero;
        
        // With inversePriority the lowest priority wins, so the search starts from float.MaxValue;
        // otherwise it starts from 0.
        var selected = properties.inversePriority ? float.MaxValue : 0f;
        
        var attack = false;

        var host_pos = host.ServerPosition;

        var fc = CreateFilterContext();
        for (int c = 0, cCount = properties.targetCategories.Length; c < cCount; c ++)
        {
            var cat = properties.targetCategories[c];
            var range = cat.maxRange - cat.minRange;

            for (int i = 0, l = cat.targets.Count; i < l; i ++)
            {
                var t = cat.targets[i];
                if (t == null || t.IsDeadOrDestroyed)
                    continue;

                float range_to_target;

                var toTarget = t.ServerPosition - host.ServerPosition;
                range_to_target = toTarget.magnitude;
                
                if (range_to_target > cat.maxRange)
                    continue;
                
                var pos = (Vec2)GetPredictedTargetPosition(t, host_pos);
                
                // Falls linearly from basePriority at minRange to 0 at maxRange, clamped at both
                // ends. For example, minRange 100, maxRange 1100 and distance 600 give
                // 0.5·basePriority, and a modifier of 0.2 raises that by 20%.
                float priority = cat.basePriority * Mathf.Clamp(1f - (range_to_target - cat.minRange)/range, 0f, 1f);
                if (targetModifiers != null)
                    priority *= 1f + targetModifiers[c][i];

                // Zero or negative priorities are skipped before the subclass check runs.
                if (priority <= 0)
                    continue;

                // This call may also replace pos, which then becomes the point passed to Shoot.
                priority *= GetPriorityModifier(fc, t, ref pos);
                // Parses as (priority < selected) == inversePriority. Normally a priority greater
                // than or equal to the current best wins, so later ties replace earlier ones and
                // negatives never beat the starting 0. When inverted, only strictly lower values
                // win.
                if (priority < selected == properties.inversePriority)
                {
                    target = t;
                    attackPos = pos;
                    selected = priority;
                    // Whether to attack is decided by the selected target's own category.
                    attack = range_to_target < cat.attackRange;
                }
            }
        }

        if (target != null)
        {
            // Only attacks start the cooldown, so aim-only shots repeat on every update.
            if (attack)
                nextShotTime = GameLogic.serverTime + properties.shotCooldown;
            
            Shoot(target, attackPos, attack);
        }
    }

    protected virtual void OutOfSequenceServerUpdate()
    {
    }

    /// <summary>
    /// Clears the cooldown so the next update may fire at once.
    /// </summary>
    protected void ResetShot()
    {
        nextShotTime = 0;
    }

    protected virtual FilterContext CreateFilterContext()
    {
        return new FilterContext();
    }

    protected virtual float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        return 1f;
    }

    protected virtual void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
    }

    /// <summary>
    /// Default lead: Gunner prediction from the projectile speed and predictionFactor.
    /// </summary>
    internal virtual Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos)
    {
        return Gunner.GetPredictedTargetPosition(target, shootPos, properties.inversePredictionSpeed, properties.predictionFactor);
    }
}
