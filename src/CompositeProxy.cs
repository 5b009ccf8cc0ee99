/*
 * Base for proxies that decorate their own GameObject instead of spawning a prefab. Each subclass
 * fills objectTypes and objectMode in its constructor. CreateAssetInstance first adds any missing
 * components of those types, handing each new one to TransferParameters. It then resolves a
 * material, preferring materialLink over customMaterial. It clones that material, lets
 * SetupMaterials adjust the copy, and puts the copy on every MeshRenderer here or below.
 * DestroyAssetInstance does nothing, so added components stay on the object.
 */
using UnityEngine;
using System;

[ExecuteInEditMode]
public abstract class CompositeProxy : AssetProxy
{
    /// <summary>
    /// Bit flags that can be combined: FoamProxy and LakeProxy set 0x01|0x02|0x04 = 0x07, while
    /// DecalProxy keeps the default 0x01, which lacks the InGamePlay bit 0x04.
    /// </summary>
    [Flags]
    protected enum ObjectMode
    {
        None = 0x0,
        EditorMode = 0x01,
        EditorPlay = 0x02,
        InGamePlay = 0x04
    }

    public AssetBundleLinkObject materialLink;
    public Material customMaterial;
    protected ObjectMode objectMode = ObjectMode.EditorMode;
    private Material materialCache;
    /// <summary>
    /// Name of the material last loaded into materialCache; comparing against it means the asset is
    /// loaded again only when the chosen material's name changes.
    /// </summary>
    private string materialNameCache;
    /// <summary>
    /// Component types that CreateObject adds to this GameObject; left null, no components are
    /// added.
    /// </summary>
    protected System.Type[] objectTypes;

    protected CompositeProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Decals;
    }

    public override void DestroyAssetInstance()
    {
    }

    public override void CreateAssetInstance()
    {
        if (this == null)
        {
            return;
        }

        CreateObjectOnDemand();
        UpdateMaterial();
    }

    private void UpdateMaterial()
    {
        bool bMaterialChanged = LoadMaterial();
        SetupRenderers();
    }

    public virtual void CreateObjectOnDemand()
    {
        // Component creation depends only on the InGamePlay bit, so a proxy left at the default
        // EditorMode never gets its objectTypes added here.
        if (Utils.HasFlag(objectMode, ObjectMode.InGamePlay))
        {
            CreateObject();
        }
    }

    private void CreateObject()
    {
        if (objectTypes != null)
        {
            for (int i = 0; i < objectTypes.Length; ++i)
            {
                Component obj = gameObject.GetComponent(objectTypes[i]);
                // Only missing components are added and given TransferParameters, so a second call
                // neither duplicates a component nor re-copies parameters into an existing one.
                if (obj == null)
                {
                    obj = gameObject.AddComponent(objectTypes[i]);
                    // The added component is excluded from saving in both editor and build, so the
                    // saved scene keeps only the proxy's own data.
                    obj.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
                    TransferParameters(obj);
                }
            }
        }
    }

    private bool LoadMaterial()
    {
        bool bMaterialChanged = false;

        if (materialLink != null)
        {
            // A new asset is loaded only when the link's name differs from the cached one; with
            // the same name, the previously loaded material is reused.
            if (materialLink.name != materialNameCache)
            {
                // the material link has changed
                materialCache = AssetBundleManager.LoadAsset(assetType, materialLink.assetPath) as Material;
                materialNameCache = materialLink.name;

                bMaterialChanged = true;
            }
            // The GameObject is renamed after the material on every call, whether or not it was
            // reloaded.
            name = materialNameCache;
        }
        else if (customMaterial != null)
        {
            // use the system material
            if (customMaterial.name != materialNameCache)
            {
                materialCache = customMaterial;
                materialNameCache = materialCache.name;

                bMaterialChanged = true;
            }
            name = materialNameCache;
        }
        // True only when a new material was taken this call. With both materialLink and
        // customMaterial null, nothing changes and the old cache stays.
        return bMaterialChanged;
    }

    private void SetupRenderers()
    {
        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
        if (renderers != null && renderers.Length > 0)
        {
            LoadMaterial();
            if (materialCache)
            {
                // One fresh copy per call is shared by all renderers, so SetupMaterials edits the
                // copy while the source asset stays untouched.
                Material newMaterial = new Material(materialCache);
                SetupMaterials(materialCache, newMaterial);

                foreach (MeshRenderer renderer in renderers)
                {
                    renderer.sharedMaterial = newMaterial;
                }
            }
        }
    }

    public virtual void TransferParameters(Component obj)
    {

    }

    public abstract void SetupMaterials(Material src, Material dest);
}
