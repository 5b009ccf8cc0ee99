/*
 * Spawns the Sunlight prefab from the game-data bundle as a child of this object, in the editor
 * and in play, and destroys it again on request.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SunlightProxy : AssetProxy
{
    private SunlightProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.GameData;
    }

    public override void DestroyAssetInstance()
    {
        if (instance) {
            DestroyImmediate(instance);
            instance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so a
        // destroyed proxy spawns nothing.
        if (this == null) {
            return;
        }

        GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Scripts/Sunlight.prefab");
        if (!prefab) {
            Debug.Log("Could not load Sunlight.prefab");
            return;
        }

        instance = Instantiate(prefab);
        if (instance) {
            instance.name = "Sunlight";

            Vector3 pos = instance.transform.localPosition;
            Quaternion rot = instance.transform.localRotation;
            Vector3 scale = instance.transform.localScale;

            // Changing parent keeps world placement, so the prefab's local values are saved
            // beforehand and restored afterwards to hold them relative to this object.
            instance.transform.parent = transform;

            instance.transform.localPosition = pos;
            instance.transform.localRotation = rot;
            instance.transform.localScale = scale;
            SetHideFlags(instance, HideFlags.DontSave);
        }
    }

    private GameObject instance;
}
