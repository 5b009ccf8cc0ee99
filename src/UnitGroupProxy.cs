using UnityEngine;

[ExecuteInEditMode]
public class UnitGroupProxy : AssetProxy
{
    private UnitGroupProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Prefabs;
    }

    public override void DestroyAssetInstance()
    {
        if (instance) {
            // Clearing the link first lets each UnitProxy destroy its own unit, because a linked
            // proxy returns without destroying anything.
            UnitProxy[] unitProxies = transform.GetComponentsInChildren<UnitProxy>();
            foreach (UnitProxy unitProxy in unitProxies) {
                unitProxy.parentUnitGroupProxy = null;
                unitProxy.DestroyAssetInstance();
            }
            DestroyImmediate(instance);
            instance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        if (this == null) {
            return;
        }

        GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Prefabs/UnitGroup.prefab");
        if (!prefab) {
            Debug.Log("Could not load UnitGroup.prefab");
            return;
        }

        instance = Instantiate(prefab);
        if (instance) {
            // The spawned group takes this proxy's object name.
            instance.name = name;

            Vector3 pos = instance.transform.localPosition;
            Quaternion rot = instance.transform.localRotation;
            Vector3 scale = instance.transform.localScale;

            instance.transform.parent = transform;

            instance.transform.localPosition = pos;
            instance.transform.localRotation = rot;
            instance.transform.localScale = scale;

            UnitGroup unitGroup = instance.GetComponent<UnitGroup>();
            // Without a UnitGroup component, no settings are copied and no child units are
            // created.
            if (unitGroup) {
                unitGroup.type = type;
                unitGroup.basePath = basePath;

                unitGroup.courage = courage;
                unitGroup.helpAskingCourage = helpAskingCourage;
                unitGroup.surrenderCourage = surrenderCourage;
                unitGroup.possibleHelpTypes = possibleHelpTypes;

                unitGroup.defenseRadius = defenseRadius;
                unitGroup.helpGivingRadius = helpGivingRadius;
                unitGroup.helpAskingRadius = helpAskingRadius;
                unitGroup.maxHelpToCall = maxHelpToCall;
                unitGroup.vehicleUsage = vehicleUsage;
                unitGroup.buildingUsage = buildingUsage;

                UnitProxy[] unitProxies = transform.GetComponentsInChildren<UnitProxy>();
                foreach (UnitProxy unitProxy in unitProxies) {
                    // The link is set before creation, so the unit proxy stays under this group
                    // instead of moving itself to a store.
                    unitProxy.parentUnitGroupProxy = this;
                    unitProxy.CreateUnitInstance();

                    // Sets Unit parent
                    Unit unit = unitProxy.transform.GetComponentInChildren<Unit>();
                    if (unit) {
                        // The unit moves from the UnitProxy to the spawned group object, so
                        // destroying that object also destroys the units it holds.
                        unit.transform.parent = unitGroup.transform;
                    }
                }
            }
            SetHideFlags(instance, HideFlags.DontSave);
        }
    }

    public UnitGroup.UnitGroupType type;
    [Tooltip("Base path to move on")]
    public Spline basePath;
    [Tooltip("Courage level for retreat")]
    public UnitGroup.CourageLevel courage = UnitGroup.CourageLevel.Normal;
    [Tooltip("Courage level for asking help")]
    public UnitGroup.CourageLevel helpAskingCourage = UnitGroup.CourageLevel.Normal;
    [Tooltip("Courage level for surrender")]
    public UnitGroup.CourageLevel surrenderCourage = UnitGroup.CourageLevel.Fanatic;
    [Tooltip("Possible help types to ask for"), BitMask(typeof(UnitGroup.HelpType))]
    public UnitGroup.HelpType possibleHelpTypes = UnitGroup.HelpType.Infantry | UnitGroup.HelpType.Armored;
    public float defenseRadius = 50.0f;
    public float helpGivingRadius = 200.0f;
    public float helpAskingRadius = 200.0f;
    [Tooltip("Number of helping groups at the same time")]
    public int maxHelpToCall = 1;
    [Tooltip("Fallback group for retreat")]
    public UnitGroup retreatGroup;
    [Tooltip("Groups who can help, regardless of range")]
    public UnitGroup[] helperGroups;
    [Tooltip("Vehicle usage")]
    public bool vehicleUsage = false;
    [Tooltip("Building usage")]
    public bool buildingUsage = false;

    private GameObject instance;
}
