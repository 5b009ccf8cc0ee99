/*
 * Spawns a camera prefab from the game-data bundle as a child of this proxy, keeps the prefab's
 * own local placement, and starts its CameraControl with camera parameters read from a feedback
 * prototype asset; DestroyAssetInstance removes that spawned copy.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CameraProxy : AssetProxy
{
    private GameObject instance;

    CameraProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.GameData;
    }

    public override void DestroyAssetInstance()
    {
        if (instance)
        {
            // DestroyImmediate is used because deferred Destroy is not allowed in edit mode, where
            // this component also runs.
            DestroyImmediate(instance);
            instance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        // Unity's equality reports a destroyed component as null, so a call that arrives after
        // this proxy was destroyed does nothing.
        if (this == null)
        {
            return;
        }

        GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Scripts/Camera.prefab");
        if (!prefab)
        {
            Debug.Log("Could not load Camera.prefab");
            return;
        }

        instance = GameObject.Instantiate<GameObject>(prefab);
        if (instance)
        {
            instance.name = "Camera";
            // Local values are read first and written back after parenting, so the prefab's
            // authored offset, rotation and scale become relative to the proxy.
            Vector3 p = instance.transform.localPosition;
            Quaternion q = instance.transform.localRotation;
            Vector3 s = instance.transform.localScale;
            instance.transform.parent = transform;
            instance.transform.localPosition = p;
            instance.transform.localRotation = q;
            instance.transform.localScale = s;

            CameraControl cameraControl = instance.GetComponent<CameraControl>();
            if (cameraControl)
            {
                FeedbackPrototype p1 = AssetBundleManager.LoadAsset<FeedbackPrototype>(AssetBundleManager.AssetBundleNames.GameData, "Assets/GameData/Units/FeedbackPrototype.asset");
                cameraControl.ExternalStartup(p1.cameraParams);
            }
            SetHideFlags(instance, HideFlags.DontSave);
        }
    }
}
