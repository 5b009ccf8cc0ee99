/*
 * Models one burning area at a fixed position, ticked and queried by ServerFireManager. Remaining
 * time counts from the last Refresh, while the radius grows from creation. On expiry ServerUpdate
 * queues an event and removes the area from the manager.
 */
using UnityEngine;

public class ServerFireArea
{
  internal ServerFireArea(ServerUnit unit, Vector3 position)
  {
    this.unit = unit;
    this.position = position;
    timeCreated = GameLogic.serverTime;
    timeRefreshed = timeCreated;
    currentRadius = fireProperties.fireAreaStartRadius;
  }

  internal Vector3 position
  { get; private set; }
  internal float currentRadius
  { get; private set; }
  internal bool isAlive
  {
    get
    {
      return timeLeft > 0;
    }
  }
  /// <summary>
  /// Example: lifetime 10 s, refreshed at server time 4, now 7 gives 7 s left.
  /// </summary>
  internal float timeLeft
  {
    get
    {
      return GetAreaLifeTime() - (GameLogic.serverTime - timeRefreshed);
    }
  }

  private DamageSystemPrototype.FireProperties fireProperties
  {
    get
    {
      return DamageSystemPrototype.instance.fireProperties;
    }
  }

  /// <summary>
  /// Infantry whose player has AdvancedCombustion get a percentage bonus: a bonus of 50 turns 10 s
  /// into 15 s.
  /// </summary>
  private float GetAreaLifeTime()
  {
    float lifeTime = fireProperties.fireAreaLifeTime;

    bool modifyTime = unit.prototype.type == UnitType.Infantry &&
      MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.AdvancedCombustion);

    if (modifyTime)
    {
      lifeTime *= 1f + 0.01f * SkillSystemPrototype.instance.skillParams.advancedCombustionBonusTime;
    }

    return lifeTime;
  }

  private float timeCreated;
  private float timeRefreshed;
  private ServerUnit unit;

  internal void Refresh()
  {
    timeRefreshed = GameLogic.serverTime;
  }
  
  internal void ServerUpdate()
  {
    if (!isAlive)
    {
      // Self-removal during the update is why the manager iterates its list backwards.
      MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnFireAreaExpiredEvent(this));
      ServerFireManager.instance.RemoveFireArea(this);
      return;
    }

    // Mathf.Lerp clamps, so after the base lifetime the radius holds at the end radius.
    float lifeProgress = (GameLogic.serverTime - timeCreated) / fireProperties.fireAreaLifeTime;
    currentRadius = Mathf.Lerp(fireProperties.fireAreaStartRadius, fireProperties.fireAreaEndRadius, lifeProgress);
  }

  internal void DamageUnit(ServerUnit unit)
  { 
    unit.damageSystem.TakeDamage(unit, position, DamageSystem.DamageType.Hit, 
      fireProperties.fireAreaDamage, ProjectileType.Flame, DamageSystem.AttackerDirection.Bottom,
      currentRadius, SpecialDamageType.Fire, AmmoType.Bullet, ExplosionForceType.NoExplosion);

    unit.lastTimeDamagedByFire = GameLogic.serverTime;
  }
}
