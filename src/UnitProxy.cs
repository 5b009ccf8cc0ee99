using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

[ExecuteInEditMode]
public class UnitProxy : AssetProxy
{
    private UnitProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.GameData;
        // Each new proxy gets its own UnitState, which CreateUnitInstance later assigns to the
        // spawned Unit.
        unitState = new UnitState();
    }

    public override void DestroyAssetInstance()
    {
        if (parentUnitGroupProxy != null) {
            // This asset should be destroyed by its parent UnitGroupProxy
            return;
        }

        if (unitInstance) {
            if (moddedPrototype != null) {
                // Removing the cache entry means the next creation under that name, from any
                // proxy, builds a fresh modded copy.
                if (moddedUnitPrototypesByName.ContainsKey(moddedPrototype.name)) {
                    moddedUnitPrototypesByName.Remove(moddedPrototype.name);
                }
            }
            DestroyImmediate(unitInstance);
            unitInstance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        if (this == null) {
            return;
        }

        InitStores();

        // The unit store is skipped as a parent because an earlier standalone creation may already
        // have moved this proxy there.
        if (transform.parent != null && transform.parent != unitStore.transform) {
            // This UnitProxy instance may be a child of UnitGroupProxy
            parentUnitGroupProxy = transform.parent.GetComponent<UnitGroupProxy>();
        }

        if (parentUnitGroupProxy != null) {
            // Let the parent UnitGroupProxy handle the instance creation/destruction.
            // Use UnitGroupProxy.CreateAssetInstance() instead.
            return;
        }

        CreateUnitInstance();
    }

    /// <summary>
    /// Called by CreateAssetInstance for standalone proxies and directly by UnitGroupProxy for
    /// grouped ones. parentUnitGroupProxy is read only at the end, to decide whether the proxy
    /// moves to a store.
    /// </summary>
    internal void CreateUnitInstance()
    {
        UnityEngine.Object prefab = AssetBundleManager.LoadAsset(assetType, prototypeName);
        if (!prefab) {
            Debug.Log("Could not load unit prototype: " + prototypeName);
            return;
        }

        // The cast through object compiles for any loaded asset and throws InvalidCastException if
        // the asset is not a UnitPrototype.
        prototype = (UnitPrototype)(object)prefab;

        if (moddedPrototype != null) {
            // The cache key is the modded name, so every proxy using the same mod gets the same
            // prototype object.
            if (moddedUnitPrototypesByName.ContainsKey(moddedPrototype.name)) {
                // Reuse previously created ModPrototype to keep the same reference
                prototype = moddedUnitPrototypesByName[moddedPrototype.name];
            }
            else {
                // Apply modded prototype
                prototype = CreateModPrototype(prototype);
                moddedUnitPrototypesByName.Add(moddedPrototype.name, prototype);
            }
        }

        // An unnamed object takes the prototype's name. With a mod this is the modded name,
        // because CreateModPrototype renames the copy.
        if (gameObject.name == string.Empty) {
            gameObject.name = prototype.name;
        }

        unitInstance = CreateUnit(prototype);
        if (unitInstance) {
            // Must set primary attributes BEFORE Unit component is set!
            Vector3 pos = unitInstance.transform.localPosition;
            Quaternion rot = unitInstance.transform.localRotation;
            Vector3 scale = unitInstance.transform.localScale;

            // Changing parent keeps world placement, so the prefab's local values captured above
            // are reapplied to keep them relative to this proxy.
            unitInstance.transform.parent = transform;

            unitInstance.transform.localPosition = pos;
            unitInstance.transform.localRotation = rot;
            unitInstance.transform.localScale = scale;
            SetHideFlags(unitInstance, HideFlags.DontSave | HideFlags.HideInHierarchy);

            // Sets unitState
            unit = unitInstance.GetComponent<Unit>();
            if (unit) {
                // Renaming the component renames the spawned object, so it matches the proxy's
                // object.
                unit.name = gameObject.name;
                unit.state = unitState;

                // Adds embarked units
                if (unit.prototype.crewType) {
                    // Builds one passenger per crewNumber from crewType, places it at the unit and
                    // parents it under the unit, then gives it default ammo.
                    for (int i = 0; i < unit.prototype.crewNumber; i++) {
                        GameObject passenger = CreateUnit(unit.prototype.crewType);
                        passenger.transform.parent = unitInstance.transform;
                        passenger.transform.position = unitInstance.transform.position;
                        passenger.transform.rotation = unitInstance.transform.rotation;
                        passenger.SetActive(false); // Passenger stays at inactive until it is changed in mission
                        passenger.name = unit.prototype.crewType.name;
                        passenger.GetComponent<Unit>().SetDefaultAmmo();
                    }
                }
            }

            if (parentUnitGroupProxy == null) {
                // Move this unit instance to the Stores, so it can be reused.
                // If this UnitProxy belongs to UnitGroupProxy, it is the UnitGroupProxy's burden to destroy the instance.
                if (prototype.IsBuilding()) {
                    // Buildings go to the building store, bridges and obstacles to the bridge
                    // store, and everything else to the unit store. This needs InitStores to have
                    // found those objects, which CreateAssetInstance ensures; grouped proxies
                    // never reach this branch.
                    transform.parent = buildingStore.transform;
                }
                else if (prototype.IsBridgeOrObstacle()) {
                    transform.parent = bridgeStore.transform;
                }
                else {
                    transform.parent = unitStore.transform;
                }
            }
        }
    }

    // Recursively copies the public fields of the modded object onto the target object by reflection.
    private void LoadFields(FieldInfo[] moddedFields, object fieldObject, object moddedFieldObject)
    {
        // Each remaining public field is looked up by name among the target's public fields, so
        // the target needs a field of that name but not a field declared in the same class. Asset,
        // audio and animation types are skipped, so the target keeps whatever its deep copy
        // already holds for them.
        for (int i = 0, length = moddedFields.Length; i < length; ++i) {
            FieldInfo moddedField = moddedFields[i];
            if (!moddedField.Attributes.HasFlag(FieldAttributes.Public)) {
                // not public
                continue;
            }

            if (moddedField.GetCustomAttributes(typeof(NonModdableAttribute), true).Length > 0) {
                // non-moddable
                continue;
            }

            if (moddedField.FieldType == typeof(GameObject)) {
                // ignores GameObject type
                continue;
            }
            if (moddedField.FieldType == typeof(UnitPrototype)) {
                // ignores UnitPrototype type
                continue;
            }
            if (moddedField.FieldType == typeof(ModUnitPrototype)) {
                // ignores ModUnitPrototype type
                continue;
            }
            if (moddedField.FieldType == typeof(AudioClip)) {
                // ignores AudioClip type
                continue;
            }
            if (moddedField.FieldType == typeof(AudioClip[])) {
                // ignores AudioClip[] type
                continue;
            }
            if (moddedField.FieldType == typeof(SoundPool.SoundClass)) {
                // ignores SoundClass type
                continue;
            }
            if (moddedField.FieldType == typeof(UnityEngine.Audio.AudioMixerGroup)) {
                // ignores AudioMixerGroup type
                continue;
            }
            if (moddedField.FieldType == typeof(Avatar)) {
                // Child UnitPrototype does not have Avatar by default
                continue;
            }
            if (moddedField.FieldType == typeof(AnimationCurve)) {
                // ignores AnimationCurve type
                continue;
            }
            if (moddedField.FieldType == typeof(RuntimeAnimatorController)) {
                // ignores RuntimeAnimatorController type
                continue;
            }

            // A name missing on the target is logged and skipped, and the copy goes on with the
            // next field.
            FieldInfo field = fieldObject.GetType().GetField(moddedField.Name);
            if (field == null) {
                Debug.Log("Cannot find field '" + moddedField.Name + "' in " + fieldObject.GetType().Name);
                continue;
            }

            object value = moddedField.GetValue(moddedFieldObject);
            if (value == null) {
                // A null source value clears the target field.
                field.SetValue(fieldObject, null);
                continue;
            }

            // primitive types, enums, and string
            if (moddedField.FieldType.IsPrimitive || moddedField.FieldType.IsEnum || moddedField.FieldType == typeof(string)) {
                // Values of these types are assigned whole.
                field.SetValue(fieldObject, value);
                continue;
            }

            // array types
            if (moddedField.FieldType.IsArray) {
                // Float arrays are copied element by element into the existing target array, whose
                // length must be at least the source length. Other arrays are copied element by
                // element below.
                if (value.GetType() == typeof(Single[])) {
                    float[] floatArray = (float[])value;
                    float[] destFloatfArray = (float[])field.GetValue(fieldObject);

                    // Elements past the source length keep their target values: a length-2 source
                    // copied into a length-4 target changes only indices 0 and 1.
                    for (int j = 0, count = floatArray.Length; j < count; ++j) {
                        destFloatfArray[j] = floatArray[j];
                    }
                    continue;
                }

                // copy each element's fields into the existing destination array
                Array arrayObject = (Array)value;
                Array destArrayObject = (Array)field.GetValue(fieldObject);
                Type destElementType = field.FieldType.GetElementType();
                // A missing or shorter destination is replaced by a new array of the source
                // length, with the old elements kept at the front. A length-1 target and a
                // length-3 source give a length-3 array with two empty or default slots.
                if (destArrayObject == null || destArrayObject.Length < arrayObject.Length) {
                    Array grownArray = Array.CreateInstance(destElementType, arrayObject.Length);
                    if (destArrayObject != null) {
                        Array.Copy(destArrayObject, grownArray, destArrayObject.Length);
                    }
                    destArrayObject = grownArray;
                    field.SetValue(fieldObject, destArrayObject);
                }

                for (int j = 0, count = arrayObject.Length; j < count; ++j) {
                    object element = arrayObject.GetValue(j);
                    object destElement = destArrayObject.GetValue(j);
                    // Nulls, strings, primitives and enums, and any element with no destination
                    // object to merge into, are assigned whole when the destination element type
                    // accepts them. A non-null element that does not fit is skipped.
                    if (element == null || destElement == null || element is string || element.GetType().IsPrimitive || element.GetType().IsEnum) {
                        if (element == null || destElementType.IsInstanceOfType(element)) {
                            destArrayObject.SetValue(element, j);
                        }
                        continue;
                    }
                    // Complex elements are merged field by field into the existing destination
                    // element, using only the fields declared on the element's own type and none
                    // inherited from its bases.
                    FieldInfo[] subFields = element.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    LoadFields(subFields, destElement, element);
                    // Writing the element back is needed for struct elements, because GetValue
                    // returned a boxed copy and the merge changed that copy.
                    destArrayObject.SetValue(destElement, j);
                }
                continue;
            }

            // Any other class or struct field is merged recursively into the object the target
            // already holds. A null target is logged and left null, not created.
            if (moddedField.FieldType.IsClass || moddedField.FieldType.IsValueType) {
                // custom types
                object destFieldObject = field.GetValue(fieldObject);
                if (destFieldObject == null) {
                    Debug.Log("Field '" + field.Name + "' is null in destination object!");
                    continue;
                } else {
                    FieldInfo[] subFields = moddedField.FieldType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    LoadFields(subFields, destFieldObject, value);
                    // As with array elements, a struct target was merged into a boxed copy, which
                    // must be stored back.
                    field.SetValue(fieldObject, destFieldObject);
                }
            }
        }
    }

    private void InitStores()
    {
        // Unity's null check also treats a destroyed store as missing, so each store is looked up
        // again until a live object named that way is found. The results are static and shared by
        // all proxies.
        if (!unitStore) {
            unitStore = GameObject.Find("UnitStore");
        }
        if (!buildingStore) {
            buildingStore = GameObject.Find("BuildingStore");
        }
        if (!bridgeStore) {
            bridgeStore = GameObject.Find("BridgeStore");
        }
    }

    // Create a customized UnitPrototype.
    private UnitPrototype CreateModPrototype(UnitPrototype original)
    {
        // Modded fields are written into this copy rather than into the loaded original.
        UnitPrototype proto = Utils.DeepCopy(original);

        FieldInfo[] moddedFields = moddedPrototype.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        LoadFields(moddedFields, proto, moddedPrototype);

        // Init gunners, weapons then projectiles, recursively
        proto.gunners = new GunnerInfo[original.gunners.Length];

        // Gunners are rebuilt from the original's list rather than from what LoadFields wrote.
        // moddedPrototype.gunners must have an entry at every index the original has.
        for (int i = 0, length = original.gunners.Length; i < length; ++i) {
            GunnerInfo gunnerInfo = original.gunners[i];
            ModGunnerInfo moddedGunner = moddedPrototype.gunners[i];
            proto.gunners[i] = new GunnerInfo();

            // Each gunner's properties are deep-copied from the original and then overlaid with
            // the modded properties.
            proto.gunners[i].properties = Utils.DeepCopy(gunnerInfo.properties);
            FieldInfo[] moddedGunnerFields = moddedGunner.properties.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            LoadFields(moddedGunnerFields, proto.gunners[i].properties, moddedGunner.properties);

            if (gunnerInfo.weapon != null) {
                WeaponPrototype weapon = Utils.DeepCopy(gunnerInfo.weapon);
                FieldInfo[] moddedWeaponFields = moddedGunner.weapon.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                LoadFields(moddedWeaponFields, weapon, moddedGunner.weapon);
                // The weapon takes the modded weapon's name.
                weapon.name = moddedGunner.weapon.name;

                // The curve is rebuilt from the original's keys and wrap modes so the copy does
                // not share the original's AnimationCurve; LoadFields skips AnimationCurve fields.
                if (gunnerInfo.weapon.lowPassCurve != null) {
                    AnimationCurve clonedCurve = new AnimationCurve();
                    clonedCurve.keys = Utils.DeepCopy(gunnerInfo.weapon.lowPassCurve.keys);
                    clonedCurve.postWrapMode = gunnerInfo.weapon.lowPassCurve.postWrapMode;
                    clonedCurve.preWrapMode = gunnerInfo.weapon.lowPassCurve.preWrapMode;
                    weapon.lowPassCurve = clonedCurve;
                }
                else {
                    weapon.lowPassCurve = null;
                }

                // Each original projectile is deep-copied and then overlaid with the values
                // already at the same index in weapon.projectiles, which the weapon's LoadFields
                // pass wrote. The merged copy replaces that slot.
                for (int j = 0, count = gunnerInfo.weapon.projectiles.Length; j < count; ++j) {
                    ProjectilePrototype projectile = gunnerInfo.weapon.projectiles[j];
                    ProjectilePrototype moddedProjectile = weapon.projectiles[j];
                    if (projectile != null) {
                        ProjectilePrototype clonedProjectile = Utils.DeepCopy(projectile);
                        FieldInfo[] moddedProjectileFields = moddedProjectile.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                        LoadFields(moddedProjectileFields, clonedProjectile, moddedProjectile);
                        weapon.projectiles[j] = clonedProjectile;
                    }
                }

                proto.gunners[i].weapon = weapon;
            }
        }

        // name becomes the mod's name, which serves as the cache key and the default object name;
        // originalName keeps the base prototype's name.
        proto.originalName = original.name;
        proto.name = moddedPrototype.name;
        proto.isUsedOnlyForModding = false;
        return proto;
    }

    private GameObject CreateUnit(UnitPrototype proto)
    {
        // Returns the instantiated skeleton with this prototype attached to its Unit, or null when
        // the copy has no Unit component.
        GameObject unit = Instantiate(proto.unitSkeleton);

        if (unit) {
            Unit u = unit.GetComponent<Unit>();
            if (u) {
                u.prototype = proto;
                return unit;
            }
        }

        return null;
    }

    /// <summary>
    /// Asset name passed to the bundle loader to find the base prototype.
    /// </summary>
    public String prototypeName;
    public ModUnitPrototype moddedPrototype;
    public UnitState unitState;

    /// <summary>
    /// Shared by every proxy and maps each modded name to its built prototype. Entries are removed
    /// only in DestroyAssetInstance.
    /// </summary>
    static Dictionary<String, UnitPrototype> moddedUnitPrototypesByName = new Dictionary<String, UnitPrototype>();
    UnitPrototype prototype;
    GameObject unitInstance;
    Unit unit;

    /// <summary>
    /// While this is set, CreateAssetInstance and DestroyAssetInstance return early, and the owning
    /// group drives both creation and destruction.
    /// </summary>
    internal UnitGroupProxy parentUnitGroupProxy = null;

    static GameObject unitStore;
    static GameObject buildingStore;
    static GameObject bridgeStore;
}
