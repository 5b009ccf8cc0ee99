/*
 * Spawns two prefabs from the game-data bundle, MetaGame and then MetaGameUI, as children of this
 * proxy. Each keeps its prefab-local placement and is marked DontSave. The two are created and
 * destroyed independently, so DestroyAssetInstance also handles the case where only the first one
 * was created.
 */
using UnityEngine;

[ExecuteInEditMode]
public class MetaGameProxy : AssetProxy
{
    private GameObject instance;
    private GameObject uiInstance;

    MetaGameProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.GameData;
    }

    public override void DestroyAssetInstance()
    {
        if (instance)
        {
            DestroyImmediate(instance);
            instance = null;
        }
        // Checked separately from instance, since CreateAssetInstance can leave one of the two
        // objects unset.
        if (uiInstance)
        {
            DestroyImmediate(uiInstance);
            uiInstance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        if (this == null)
        {
            return;
        }

        GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Scripts/MetaGame.prefab");
        if (!prefab)
        {
            Debug.Log("Could not load MetaGame.prefab");
            // A missing MetaGame prefab returns early, so the UI prefab is not attempted either.
            return;
        }

        instance = GameObject.Instantiate<GameObject>(prefab);
        if (instance)
        {
            instance.name = "MetaGame";

            Vector3 p = instance.transform.localPosition;
            Quaternion q = instance.transform.localRotation;
            Vector3 s = instance.transform.localScale;
            instance.transform.parent = transform;
            instance.transform.localPosition = p;
            instance.transform.localRotation = q;
            instance.transform.localScale = s;

            SetHideFlags(instance, HideFlags.DontSave);
        }

        // The UI prefab is loaded even if instantiating the first prefab produced no instance; if
        // this load fails, MetaGame stays in place.
        prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Scripts/MetaGameUI.prefab");
        if (!prefab)
        {
            Debug.Log("Could not load MetaGameUI.prefab");
            return;
        }

        uiInstance = GameObject.Instantiate<GameObject>(prefab);
        if (uiInstance)
        {
            uiInstance.name = "MetaGameUI";
	
            // Same save-and-restore of local values around parenting as for MetaGame, so the UI
            // keeps its prefab-relative placement.
            Vector3 p = uiInstance.transform.localPosition;
            Quaternion q = uiInstance.transform.localRotation;
            Vector3 s = uiInstance.transform.localScale;
            uiInstance.transform.parent = transform;
            uiInstance.transform.localPosition = p;
            uiInstance.transform.localRotation = q;
            uiInstance.transform.localScale = s;

            SetHideFlags(uiInstance, HideFlags.DontSave);
        }
    }
}
