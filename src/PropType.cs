using System;
using UnityEngine;

[Serializable]
public class PropData {
  // Debug
  internal string assetPath;

  // Environment behaviour
  public VisualObstructionMode obstructionMode;
  public PlatformMode platformMode;
  public SurfaceTypes.TerrainType platformSurface;
  public bool projectorRoof;

  // Interaction behaviour
  public PropInteractionData interactions;
  public PropDestructionData destruction = new PropDestructionData();

  // Init defaults.
  public PropData() {
    // Environment
    obstructionMode = VisualObstructionMode.None;
    platformMode = PlatformMode.None;
    platformSurface = SurfaceTypes.TerrainType.Field;
    projectorRoof = false;

    // Interactions
    interactions.impact = PropInteraction.Damage;
    interactions.infantry = PropInteraction.Evade;
    interactions.lightVehicle = PropInteraction.Destroy;
    interactions.heavyVehicle = PropInteraction.Destroy;
    interactions.land = PropInteraction.None;
    interactions.deepWater = PropInteraction.None;

    // Destruction
    destruction = new PropDestructionData();
    destruction.maxHP = 1f;
    destruction.ruinObstruction = RuinObstruction.Clear;
    destruction.ruinBlockNegation = BlockMap.EBlockFlag.RestrictAll;
    destruction.integrityLevels = new PropDestructionLevelData[2];
    destruction.integrityLevels[0].continuousEffect.orientation = EffectOrientation.Random;
    destruction.integrityLevels[0].transitionEffect.orientation = EffectOrientation.Directed;
    destruction.integrityLevels[0].decal.orientation = EffectOrientation.Random;
    destruction.integrityLevels[0].decal.scale = 1f;
    destruction.integrityLevels[0].decal.scaleFactor = 1f;
    destruction.integrityLevels[1].continuousEffect.orientation = EffectOrientation.Random;
    destruction.integrityLevels[1].transitionEffect.orientation = EffectOrientation.Directed;
    destruction.integrityLevels[1].decal.orientation = EffectOrientation.Random;
    destruction.integrityLevels[1].decal.scale = 1f;
    destruction.integrityLevels[1].decal.scaleFactor = 1f;
  }

  // Computes the flag set which the object should register.
  internal BlockMap.EBlockFlag GetBlockFlags() {
    var flags = BlockMap.EBlockFlag.None;
    // Evade marks the prop as a blocker for that movement class in the block map.
    if (interactions.lightVehicle == PropInteraction.Evade) {
       flags |= BlockMap.EBlockFlag.Car;
    }
    if (interactions.heavyVehicle == PropInteraction.Evade) {
      flags |= BlockMap.EBlockFlag.HeavyVehicle;
    }
    if (interactions.infantry == PropInteraction.Evade) {
      flags |= BlockMap.EBlockFlag.Infantry;
    }
    if (interactions.land == PropInteraction.Evade) {
      flags |= BlockMap.EBlockFlag.Land;
    }
    return flags;
  }

  // Computes the flag set which the object should register to override defaults
  internal BlockMap.EBlockFlag GetOverrideBlockFlags() {
    var flags = BlockMap.EBlockFlag.None;
    // Override registers the class as an override of the defaults. Here deepWater maps to Water,
    // while land is only used by GetBlockFlags.
    if (interactions.lightVehicle == PropInteraction.Override) {
      flags |= BlockMap.EBlockFlag.Car;
    }
    if (interactions.heavyVehicle == PropInteraction.Override) {
      flags |= BlockMap.EBlockFlag.HeavyVehicle;
    }
    if (interactions.infantry == PropInteraction.Override) {
      flags |= BlockMap.EBlockFlag.Infantry;
    }
    if (interactions.deepWater == PropInteraction.Override) {
      flags |= BlockMap.EBlockFlag.Water;
    }
    return flags;
  }

  // Prepares variable properties.
  internal void ResolveVariableProperties() {
    destruction.ResolveVariableProperties();
  }
}

// Set of possibly multiple bounds boxes, makes up for a collision box.
[Serializable]
public class PropHitBox {
  public Bounds[] bounds;
}

[Serializable]
public class PropDestructionData {
  // Destruction.
  public DamageSystemPrototype.ObjectIntegrityClass integrityClass;
  public float maxHP;
  public float armor;
  public bool indestructible;
  public bool manualCollision;

  // Destruction behavior.
  public RuinObstruction ruinObstruction;
  public BlockMap.EBlockFlag ruinBlockNegation;
  public RuinMode ruinMode;

  // Integrity level and changes.
  public PropDestructionLevelData[] integrityLevels;
  [HideInInspector]public bool includesDamage;
  public float riseHeight;

  public void SetIntegrityClass(DamageSystemPrototype.ObjectIntegrityClass integrityClass) {
    this.integrityClass = integrityClass;
    if (integrityClass != DamageSystemPrototype.ObjectIntegrityClass.Custom)
    {
      DamageSystemPrototype.ObjectIntegrityInfo integrityInfo = new DamageSystemPrototype.ObjectIntegrityInfo();
      if (Application.isPlaying)
        integrityInfo = DamageSystemPrototype.instance.objectIntegrities[(int)integrityClass-1];
      maxHP = integrityInfo.hp;
      armor = integrityInfo.armor;
    }
  }

  public static int DetectIntegrityCount(GameObject gameObject) {
    // Two levels is the minimum. A child renderer named DamageNN raises the count to at least NN +
    // 2, and Max makes the renderer order irrelevant. For example, Damage01 and Damage03 together
    // give 5.
    int newIntegrityCount = 2;
    var meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>(true);
    for (int i = 0; i < meshRenderers.Length; ++i) {
      if (meshRenderers[i].name.IndexOf("Damage01", StringComparison.OrdinalIgnoreCase) >= 0) {
        newIntegrityCount = Mathf.Max(newIntegrityCount, 3);
      } else if (meshRenderers[i].name.IndexOf("Damage02", StringComparison.OrdinalIgnoreCase) >= 0) {
        newIntegrityCount = Mathf.Max(newIntegrityCount, 4);
      } else if (meshRenderers[i].name.IndexOf("Damage03", StringComparison.OrdinalIgnoreCase) >= 0) {
        newIntegrityCount = Mathf.Max(newIntegrityCount, 5);
      }
    }
    return newIntegrityCount;
  }

  // Prepares variable properties.
  internal void ResolveVariableProperties() {
    // Reapplying the class refreshes maxHP and armor from the shared table. Custom keeps the
    // values already stored.
    SetIntegrityClass(integrityClass);
  }
}

// Used for execution only.
[Serializable]
public class PropObject {
  // Prototype and settings
  public int protoIndex;
  internal PropData prototype;
  internal GameObject modelObject;

  // Placement data
  public Vector3 position;
  public Vector3 localScale;
  public Quaternion rotation;
  public Quaternion inverseRotation;
  public int scanLayer;
  public bool disableBlockOverride;
  public bool portal;
  public BlockMap.EBlockFlag blockOverride;

  // Destruction data.
  public float integrity = 1f;
  public PropDynamics dynamics = new PropDynamics();
  internal PropDamageModel damageModel = new PropDamageModel();
  [KiteSerializer.Transient] internal ServerUnit unit;

  private int lastInteractionID = -1;
  internal PropHitBox currentCollision;

  // Server state.
  internal ServerPortal serverPortal;

  // Copy constructor provided for saving purposes.
  public PropObject(PropObject src) {
    position = src.position;
    localScale = src.localScale;
    rotation = src.rotation;
    inverseRotation = src.inverseRotation;
    scanLayer = src.scanLayer;
    disableBlockOverride = src.disableBlockOverride;
    integrity = src.integrity;
    portal = src.portal;
    blockOverride = src.blockOverride;
    dynamics = src.dynamics;
    protoIndex = src.protoIndex;
  }
  // Construction from model object
  public PropObject(GameObject modelObject) {
    position = modelObject.transform.position;
    localScale = modelObject.transform.localScale;
    rotation = modelObject.transform.rotation;
    inverseRotation = Quaternion.Inverse(rotation);
    this.modelObject = modelObject;
    scanLayer = 0;
    integrity = 1f;
    portal = false;
    blockOverride = BlockMap.EBlockFlag.None;
  }

  // Applies the runtime setup of a prop object by connecting a model
  // with a prototype.
  internal void Startup(PropData prototype, GameObject modelObject) {
    // Update the prototype data.
    prototype.ResolveVariableProperties();

    // Reset the damage model
    this.prototype = prototype;
    this.modelObject = modelObject;

    // Each startup replaces the damage model, so state from an earlier model object is discarded.
    damageModel = new PropDamageModel();
    if (modelObject) {
      // This will overwrite the static bounds and link the new bounds to the master bound setup.
      damageModel.Init(modelObject, prototype.destruction);
      UpdateDamageFeedback();
      UpdateCollision();
    }
  }

  // Defines server side destruction behaviour.
  internal void OnClientDamage(Kite.Vec2 source, int destructionLevel,
      PropDamageModel.DamageFlags flags = PropDamageModel.DamageFlags.None) {
    if (damageModel.OnClientDamage(source, destructionLevel, flags)) {
      // Signal the client terrain manager to refresh prop masking
      TerrainManager.Instance.RequestPropUpdate(this);
    }
  }

  // Refreshes the current damage feedback on the prop during initial state transition.
  public void UpdateDamageFeedback() {
    var maxDamageLevels = GetMaxDamageLevels();
    // The damage model receives a destruction level (0 = intact), so the current damage level is
    // inverted. SkipEffects keeps the initial state change from playing effects.
    damageModel.OnClientDamage(Kite.Vec2.zero,
      maxDamageLevels - GetDamageLevel(integrity, maxDamageLevels),
      PropDamageModel.DamageFlags.SkipEffects);
  }

  // Updates damage control and other runtime state of the prop.
  internal void ClientUpdate(bool debug, bool editor = false) {
    var refreshNeeded = false;
    if (damageModel != null) {
      refreshNeeded = damageModel.ClientUpdate();
    }
    if (refreshNeeded) {
      TerrainManager.Instance.RequestPropUpdate(this);
    }
  }

  // Sets a new server portal for this prop. This is called when setting up the unit structures on the server.
  internal void SetServerPortal(ServerPortal sp) {
    serverPortal = sp;
    // A prop that is already ruined when the portal is attached gets its ruin flags removed right
    // away. This matches what WriteDestructionToSurface does to a portal that was present at the
    // moment of destruction.
    if (prototype != null && integrity <= 0f && !prototype.destruction.indestructible) {
      serverPortal.movementRestriction &= ~prototype.destruction.ruinBlockNegation;
    }
  }

  // Interaction methods

  // Checks if this prop has a collision that can be tested more deeply.
  internal bool IsCurrentCollisionValid() {
    return currentCollision != null && currentCollision.bounds != null && currentCollision.bounds.Length > 0;
  }

  // Performs an area interaction on this object. This will check intersection and delegate to method
  // based processing afterwards.
  public void AreaInteract(int id, PropInteractionClass ic, Vector3 source,  float radius, float effect) {
    // Do not consider destroyed objects with standard collision.
    if (integrity <= 0f) {
      return;
    }
    // Early exits: Skip double interaction, no visuals on server.
    if (id == lastInteractionID || !modelObject) {
      return;
    }

    lastInteractionID = id;
    var pi = SelectInteraction(ic);
    // Destructive interactions only use the nearest point on the area.
    if (pi == PropInteraction.Damage || pi == PropInteraction.Destroy) {
      var distSqr = IntersectSphere(source, Utils.Sqr(radius));
      // No interaction if the prop is not within range.
      if (distSqr < 0f) {
        return;
      }
      // Apply fall off
      effect = Mathf.Clamp(effect * (1f - distSqr / radius), 0f, effect);
    }

    // Apply no matter the outcome.
    ExecuteInteraction(pi, source, effect);
  }

  // Performs a direct interaction without any further region checks.
  public void DirectInteract(PropInteractionClass ic, Kite.Vec2 source, float effect) {
    // No visuals -> No client processing.
    if (!modelObject) {
      return;
    }

    ExecuteInteraction(SelectInteraction(ic), (Vector3)source, effect);
  }

  // Selects the prop interaction which shall be executed.
  private PropInteraction SelectInteraction(PropInteractionClass ic) {
    var pi = PropInteraction.None;

    // Select interaction.
    if (ic == PropInteractionClass.Impact) {
      pi = prototype.interactions.impact;
    } else if (ic == PropInteractionClass.Infantry) {
      pi = prototype.interactions.infantry;
    } else if (ic == PropInteractionClass.LightVehicle) {
      pi = prototype.interactions.lightVehicle;
    } else if (ic == PropInteractionClass.HeavyVehicle) {
      pi = prototype.interactions.heavyVehicle;
    }
    return pi;
  }

  // Executes the given prop interaction on this prop.
  internal void ExecuteInteraction(PropInteraction pi, Vector3 source, float effect) {
    // Execute interaction
    if (pi == PropInteraction.Damage) {
      OnDamage(source, effect);
    } else if (pi == PropInteraction.Destroy) {
      // Only applied when needed anyway.
      OnDamage(source, prototype.destruction.maxHP + prototype.destruction.armor);
    }
  }

  /// <summary>
  /// The number of damage steps is one less than the integrity level count, or two less when
  /// indestructible, so an indestructible prop never reaches the last (ruined) entry. For example,
  /// 3 levels give 2 steps for a destructible prop and 1 for an indestructible one.
  /// </summary>
  private int GetMaxDamageLevels() {
    return prototype.destruction.indestructible
      ? prototype.destruction.integrityLevels.Length - 2
      : prototype.destruction.integrityLevels.Length - 1;
  }
  private int GetDamageLevel(float integrityValue, int damageLevels) {
    // Maps an integrity in [0,1] to a damage level in [0,damageLevels], rounding up so any
    // integrity left above zero keeps at least level 1. For example, with 3 levels, integrity 0.5
    // gives ceil(1.5) = 2, 0.01 gives 1 and 0 gives 0. Callers turn this into an integrityLevels
    // index as damageLevels minus the result.
    return Mathf.Clamp(Mathf.CeilToInt(damageLevels * integrityValue), 0, damageLevels);
  }
  // Applies a destructive event.
  private void OnDamage(Vector3 source, float damage) {
    // Do not update costly server only things on destroyed items.
    if (integrity <= 0f) {
      return;
    }

    // Cache old integrity value.
    var wasDestroyed = integrity <= 0f;

    // The damage done here is the destructive damage and not the injected
    // damage.
    damage -= prototype.destruction.armor;
    // Hits that do not exceed armor change nothing: no integrity loss, no collision swap, no
    // event.
    if (damage <= 0) {
      // Not capable of penetrating for flat damage types.
      return;
    }

    var maxDamageLevels = GetMaxDamageLevels();

    // Only trigger model changes if the damage level should advance.
    var oldDamageLevel = GetDamageLevel(integrity, maxDamageLevels);

    // Update integrity
    integrity = Mathf.Clamp(integrity - damage / prototype.destruction.maxHP, 0f, 1f);

    // Update prop destruction state if necessary.
    var newDamageLevel = GetDamageLevel(integrity, maxDamageLevels);
    // Collision, surface heights and the event are only refreshed when the rounded damage level
    // changes, not on every hit.
    if (newDamageLevel != oldDamageLevel) {
      SetupCollision(newDamageLevel, maxDamageLevels);
      ProcessDamageEffect(maxDamageLevels - newDamageLevel);
      MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnDamagePropEvent(this, (Kite.Vec2)source, maxDamageLevels - newDamageLevel));
    }

    if (!wasDestroyed && integrity <= 0f) {
      // Perform destruction if needed.
      if (!prototype.destruction.indestructible) {
        ExecuteDestruction();
      }
    }
  }

  // Selects the correct collision for the current integrity level.
  internal void UpdateCollision() {
    var maxDamageLevels = GetMaxDamageLevels();
    var currentDamageLevel = GetDamageLevel(integrity, maxDamageLevels);
    SetupCollision(currentDamageLevel, maxDamageLevels);
  }
  private void SetupCollision(int integrityLevel, int maxDestructionLevel) {
    var destructionLevel = maxDestructionLevel - integrityLevel;

    // Special case: Below indestructible and above zero.
    if (destructionLevel == maxDestructionLevel && !prototype.destruction.indestructible) {
      currentCollision = prototype.destruction.integrityLevels[destructionLevel].collisionProxy;
      return;
    }

    // Otherwise the search walks back toward less damaged levels until it finds a proxy with
    // bounds. If none has any, currentCollision ends as level 0's proxy, which is still invalid.
    while (destructionLevel >= 0) {
      currentCollision = prototype.destruction.integrityLevels[destructionLevel].collisionProxy;
      if (IsCurrentCollisionValid()) {
        break;
      }
      destructionLevel--;
    }
  }

  private void ProcessDamageEffect(int destructionLevel) {
    if (dynamics.heightMaps != null) {
      WriteDamageToSurface(dynamics, destructionLevel, TerrainManager.Instance.surfaceMap);
    }
  }

  internal static void WriteDamageToSurface(PropDynamics dynamics, int destructionLevel, SurfaceMap target) {
    // Levels without a stored height map leave the surface untouched.
    if (destructionLevel >= dynamics.heightMaps.Length) {
      return;
    }
    // Update surface
    if (dynamics.heightMaps[destructionLevel] != null && dynamics.heightMaps[destructionLevel].heightMap != null &&
        dynamics.heightMaps[destructionLevel].heightMap.Length > 0) {
      // The min/max bounds are inclusive. For example, minX 10 and maxX 12 give a width of 3. The
      // local map is row-major by z with this width, and it is written into the terrain grid
      // offset by the min corner using the terrain's own width.
      var width = (dynamics.heightMapMaxX - dynamics.heightMapMinX) + 1;
      var height = (dynamics.heightMapMaxZ - dynamics.heightMapMinZ) + 1;
      var tmWidth = TerrainManager.Instance.heightMapWidth;
      for (int x = 0; x < width; ++x) {
        for (int z = 0; z < height; ++z) {
          var value = dynamics.heightMaps[destructionLevel].heightMap[z * width + x];
          var surfaceIndex = (z + dynamics.heightMapMinZ) * tmWidth + (x + dynamics.heightMapMinX);
          // Do not apply uninitialized numbers -> Already catches infinities.
          if (value < 1e4f) {
            target.terrainHeightMap[surfaceIndex] = value;
          }
        }
      }
    }
  }

  private void ExecuteDestruction() {
    WriteDestructionToSurface(TerrainManager.Instance.surfaceMap);
  }

  private void WriteDestructionToSurface(SurfaceMap target) {
    // Execute ruined flag overrides
    if (prototype.destruction.ruinBlockNegation != BlockMap.EBlockFlag.None && dynamics.affectedBlocks != null) {
      for (int i = 0, c = dynamics.affectedBlocks.Length; i < c; ++i) {
        // Only the flag bits named in ruinBlockNegation are cleared on each affected block. All
        // other bits are kept.
        target.blockMap.map[dynamics.affectedBlocks[i]] &= ~prototype.destruction.ruinBlockNegation;
      }
      if (serverPortal != null) {
        serverPortal.movementRestriction &= ~prototype.destruction.ruinBlockNegation;
      }
    }

    // Update ruined visibility map.
    if (prototype.destruction.ruinObstruction != RuinObstruction.Preserve &&
        dynamics.affectedHeightmap != null) {
      // ClearToDense writes ruin heights and also marks the cells as dense. Every other mode
      // except Preserve writes only the ruin heights.
      WriteDestructionToVisMap(dynamics, target,
          prototype.destruction.ruinObstruction != RuinObstruction.ClearToDense
            ? VisMapDestructionMode.Ruin
            : VisMapDestructionMode.DenseRuin);
    }
  }

  internal enum VisMapDestructionMode {
    Ruin,
    DenseRuin,
    Intact,
    Destroy = Ruin,
    Restore = Intact
  }

  internal static void WriteDestructionToVisMap(PropDynamics dynamics, SurfaceMap target,
      VisMapDestructionMode mode) {
    // Overwrite cache
    for (int i = 0, c = dynamics.affectedHeightmap.Length; i < c; ++i) {
      // Intact restores the stored intact heights, so this can also undo a ruin write.
      target.visHeightMap[dynamics.affectedHeightmap[i].index] =
          (mode == VisMapDestructionMode.Intact)
            ? dynamics.affectedHeightmap[i].intactValue
            : dynamics.affectedHeightmap[i].ruinValue;
      if (mode == VisMapDestructionMode.DenseRuin) {
        target.visDensityMap[dynamics.affectedHeightmap[i].index] = 1.8181819f;
      }
    }
  }

  // Coordinate utility methods

  internal Vector3 ConvertPointFromWorldToHitBoxSpace(Vector3 worldSpacePoint) {
    // Hit boxes are stored in unscaled model space, so the point is first unrotated and then
    // divided by the scale per axis. The inverse methods below apply these steps in reverse order.
    var localSpacePoint = inverseRotation * (worldSpacePoint - position);
    localSpacePoint.x /= localScale.x;
    localSpacePoint.y /= localScale.y;
    localSpacePoint.z /= localScale.z;
    return localSpacePoint;
  }

  internal Vector3 ConvertDirectionFromWorldToHitBoxSpace(Vector3 worldSpaceDir) {
    return inverseRotation * worldSpaceDir;
  }

  internal Vector3 ConvertPointFromHitBoxToWorldSpace(Vector3 hitBoxSpacePoint) {
    var localSpacePoint = hitBoxSpacePoint;
    localSpacePoint.x *= localScale.x;
    localSpacePoint.y *= localScale.y;
    localSpacePoint.z *= localScale.z;
    return rotation * localSpacePoint + position;
  }

  /// <summary>
  /// The result is the axis-aligned box around all eight rotated corners, so it can be larger than
  /// the rotated box itself.
  /// </summary>
  internal Bounds ConvertBoundsToWorldSpace(Bounds hitBox) {
    Bounds worldSpaceBounds = new Bounds();

    // Absolute scale
    Vector3 scaledCenter = hitBox.center;
    Vector3 scaledSize = hitBox.size;
    scaledCenter.x *= localScale.x;
    scaledCenter.y *= localScale.y;
    scaledCenter.z *= localScale.z;
    scaledSize.x *= localScale.x;
    scaledSize.y *= localScale.y;
    scaledSize.z *= localScale.z;
    hitBox.center = scaledCenter;
    hitBox.size = scaledSize;

    // Absolute orientation and translation
    worldSpaceBounds.center = rotation * new Vector3(hitBox.min.x, hitBox.min.y, hitBox.min.z) + position;
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.min.y, hitBox.max.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.min.y, hitBox.min.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.min.y, hitBox.max.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.max.y, hitBox.min.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.max.y, hitBox.max.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.max.y, hitBox.min.z) + position);
    worldSpaceBounds.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.max.y, hitBox.max.z) + position);
    return worldSpaceBounds;
  }

  internal bool IntersectLine(int id, Vector3 p1, Vector3 p2, out Vector3 hitPoint) {
    hitPoint = p1;
    // Early exits: Skip double interaction, no visuals on server, skip
    // destroyed objects that don't obstruct (integrity based collisions),
    // exit on impact checks without explicit server only collisions.
    if (id == lastInteractionID || !modelObject) {
      return false;
    }
    // Ruined props still stop lines only when ruinObstruction is Preserve.
    if (integrity == 0f && prototype.destruction.ruinObstruction != RuinObstruction.Preserve) {
      return false;
    }
    // Mark interaction as been done.
    lastInteractionID = id;
    if (prototype.interactions.impact == PropInteraction.None || !IsCurrentCollisionValid()) {
      return false;
    }

    // Transform to object space.
    var localP1 = ConvertPointFromWorldToHitBoxSpace(p1);
    var localP2 = ConvertPointFromWorldToHitBoxSpace(p2);
    var localDiff = localP2 - localP1;

    // Process intersection against all AABBs. Get closest point on actual object.
    var r = new Ray(localP1, localDiff);
    var boxD = -1f;
    // The search starts from the segment length in hit-box space, so box hits beyond p2 are
    // ignored.
    var shortestDistSq = localDiff.magnitude;
    var intersectionFound = false;
    for (int i = 0, c = currentCollision.bounds.Length; i < c; ++i) {
      // Only forward hits closer than the current best are kept, so hitPoint ends at the nearest
      // box entry along the segment direction.
      if (currentCollision.bounds[i].IntersectRay(r, out boxD) && boxD > 0 && boxD < shortestDistSq) {
        // Get intersection point in world space.
        hitPoint = ConvertPointFromHitBoxToWorldSpace(localP1 + localDiff.normalized * boxD);
        shortestDistSq = boxD;
        intersectionFound = true;
      }
    }
    return intersectionFound;
  }

  private float IntersectSphere(Vector3 c, float rSqr) {
    // Test against subobject group
    if (!IsCurrentCollisionValid()) {
      return -1f;
    }

    var localC = ConvertPointFromWorldToHitBoxSpace(c);
    var shortestDistSq = rSqr;
    var intersectionFound = false;
    for (int i = 0, c2 = currentCollision.bounds.Length; i < c2; ++i) {
      // Object complete enclosed -> Concluded intersection.
      if (currentCollision.bounds[i].Contains(localC)) {
        // A centre inside any box counts as distance 0 and ends the search.
        return 0f;
      }

      // Intersection on edge -> Store distance and use closest match.
      var p = currentCollision.bounds[i].ClosestPoint(localC);
      var distNeeded = (ConvertPointFromHitBoxToWorldSpace(p) - c).sqrMagnitude;
      if (distNeeded <= shortestDistSq) {
        shortestDistSq = distNeeded;
        intersectionFound = true;
      }
    }
    // The result is a plain distance, or -1 when no box lies within the given squared radius.
    return intersectionFound ? Mathf.Sqrt(shortestDistSq) : -1f;
  }

  // Writes the current height to a target surface.
  internal void WriteDamageToLevel(SurfaceMap target) {
    var maxDamageLevels = GetMaxDamageLevels();
    var damageLevel = GetDamageLevel(integrity, maxDamageLevels);
    if (dynamics.heightMaps != null) {
      WriteDamageToSurface(dynamics, maxDamageLevels - damageLevel, target);
    }
    // Rebuilds a surface from the stored integrity alone: first the height map of the current
    // level, then the ruin flags and visibility if the prop is ruined.
    if (integrity <= 0 && !prototype.destruction.indestructible) {
      WriteDestructionToSurface(target);
    }
  }

}
