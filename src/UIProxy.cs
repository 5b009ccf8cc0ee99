/*
 * Spawns the in-game UI prefab from the UI bundle as a child of this object, only in play mode,
 * and passes the minimap texture to the minimap's RawImage.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class UIProxy : AssetProxy
{
    private UIProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Ui;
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
        if (this == null) {
            return;
        }

        // So InGameUI won't load in the editor
        if (!Application.isPlaying) {
            return;
        }

        GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/UI/InGameUI.prefab");
        if (!prefab) {
            Debug.Log("Could not load InGameUI.prefab");
            return;
        }

        instance = Instantiate(prefab);
        if (instance) {
            instance.name = "InGameUI";

            Vector3 pos = instance.transform.localPosition;
            Quaternion rot = instance.transform.localRotation;
            Vector3 scale = instance.transform.localScale;

            // Local values are saved before reparenting and restored after it, because changing
            // parent keeps world placement.
            instance.transform.parent = transform;

            instance.transform.localPosition = pos;
            instance.transform.localRotation = rot;
            instance.transform.localScale = scale;
            SetHideFlags(instance, HideFlags.DontSave);

            // Runs only when a texture is assigned and MiniMap.instance and its map already exist
            // once the UI is spawned; otherwise the image keeps its own texture.
            if (minimap && MiniMap.instance && MiniMap.instance.map) {
                RawImage miniMapImage = MiniMap.instance.map.GetComponent<RawImage>();
                if (miniMapImage) {
                    miniMapImage.texture = minimap;
                }
            }
        }
    }

    private GameObject instance;

    /// <summary>
    /// Must be assigned before CreateAssetInstance runs, because it is read only there.
    /// </summary>
    public Texture2D minimap;
}
