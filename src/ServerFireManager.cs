/*
 * Holds the active fire areas and ticks them, then at a fixed interval damages everything within
 * them and tramples the terrain beneath. New fire close to an area that still has time left
 * refreshes it instead of adding another. Nothing runs while ClientFireManager reports fire
 * disabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class ServerFireManager
{
  public static ServerFireManager instance
  {
    get
    {
      return MonoBehaviourSingleton<GameLogic>.instance.serverFireManager;
    }
  }

  private DamageSystemPrototype.FireProperties fireProperties 
  {
    get { return DamageSystemPrototype.instance.fireProperties; }
  }

  private float lastDamageTime = 0;
  private List<ServerFireArea> fireAreas = new List<ServerFireArea>();
  private List<ServerUnit> damagedUnitsThisFrame = new List<ServerUnit>();

  /// <summary>
  /// Squared distance, so areas merge when closer than 2 units.
  /// </summary>
  private const float RefreshDistanceTresholdSqr = 4f;
  private const float RefreshTimeLeftTreshold = 1.5f;

  internal void AddFireArea(ServerUnit attackerUnit, Vector3 position)
  {
    attackerUnit.lastTimeFireAreaCreated = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    foreach (var fireArea in fireAreas)
    {
      // Example: an area at (0,0,0) with 3 s left and new fire at (1,0,1) give squared distance 2,
      // so that area is refreshed; only the first match in list order is refreshed.
      if ((fireArea.position - position).sqrMagnitude < RefreshDistanceTresholdSqr &&
        fireArea.timeLeft > RefreshTimeLeftTreshold)
      {
        fireArea.Refresh();
        return;
      }
    }

    var newArea = new ServerFireArea(attackerUnit, position);
    fireAreas.Add(newArea);
    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnFireAreaCreatedEvent(newArea));
  }

  internal void RemoveFireArea(ServerFireArea fireArea)
  {
    fireAreas.Remove(fireArea);
	}

  internal void ServerStart()
  {

  }
  
  internal void ServerUpdate()
  {
    if (!MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled)
    {
      return;
    }

    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    // Backwards, because an expiring area removes itself from this list during its update.
    for (int i = fireAreas.Count - 1; i >= 0; i--)
    {
      fireAreas[i].ServerUpdate();
    }

    // lastDamageTime starts at 0, so the first damage tick waits until elapsed time exceeds one
    // interval.
    if (timeNow > lastDamageTime + fireProperties.fireAreaDamageInterval)
    {
      DamageUnits();
      TrampleSurface();
      lastDamageTime = timeNow;
    }
  }

  private void DamageUnits()
  {
    // Each unit takes at most one hit per damage tick, from the first area in list order that
    // reaches it.
    damagedUnitsThisFrame.Clear();

    foreach (var fireArea in fireAreas)
    {
      var unitsAround = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround(fireArea.position, fireArea.currentRadius);

      foreach (var unit in unitsAround)
      {
        // The unit is listed with its crew so crew members are damaged along with the unit they
        // belong to.
        List <ServerUnit> unitWithAttachedUnits = new List<ServerUnit>();
        unitWithAttachedUnits.Add(unit);
        unitWithAttachedUnits.AddRange(unit.crewManager.units);

        foreach (var unitOrCrew in unitWithAttachedUnits)
        {
          if (!damagedUnitsThisFrame.Contains(unitOrCrew))
          {
            fireArea.DamageUnit(unitOrCrew);
            damagedUnitsThisFrame.Add(unitOrCrew);
          }
        }
      }

      var props = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.GetPropsAround(fireArea.position, fireArea.currentRadius, true);
      foreach (var prop in props)
      {
        var unit = prop.unit;
        // Props count only when their unit's prototype is marked vulnerable to fire.
        if (!damagedUnitsThisFrame.Contains(unit) && unit.prototype.isVulnerableToFire)
        {
          fireArea.DamageUnit(unit);
          damagedUnitsThisFrame.Add(unit);
        }
      }
    }
  }

  private void TrampleSurface()
  {
    foreach (var fireArea in fireAreas)
    {
      MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrampleSurface(
        fireArea.position, fireArea.currentRadius, false);
    }
  }
}
