/*
 * Rebuilds a Grass component on a new child GameObject named after the proxy plus "_grass". Its
 * patch asset comes from the vegetation bundle through patchAssetLink, and its stored patches and
 * bounds come from this proxy. The patch asset is fetched again only when the link's name changes
 * or nothing is cached. When nothing new is loaded, the Grass receives the stored patches only if
 * it has none.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class GrassProxy: AssetProxy
{

	public AssetBundleLinkObject 			    patchAssetLink;

	[HideInInspector]
	public List<Grass.Patch> 					patches;

    [HideInInspector]
    public Bounds                               bounds;

    private Grass instance;

	private bool waitForTerrainManager;

    private GrassPatch patchAssetCache;
    private string patchAssetNameCache;

    GrassProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.Vegetation; 
	}

	public override void DestroyAssetInstance()
	{
		if (instance) 
		{
			DestroyImmediate (instance.gameObject);
			instance = null;
		}
	}

	public override void CreateAssetInstance()
	{
		if (this == null)
		{
			return;
		}

        GameObject obj = new GameObject(name+"_grass");
        instance = obj.AddComponent<Grass>();

        if(instance)
        {
            AssignAsChild (instance.gameObject);
            if (Application.isPlaying == false)
            {
                SetHideFlags (instance.gameObject, HideFlags.DontSave);
            }

            if (LoadPatchAsset ()) 
             {
                UpdatePatchAsset ();

                // The component is disabled while bounds and patches are replaced and then
                // re-enabled, so any enable-time setup it has runs with the new data in place.
                instance.enabled = false;
                instance.bounds = bounds;
                instance.patches = patches;
                instance.enabled = true;
            }
            else if(instance)
            { 
			    if( instance.patches == null || instance.patches.Count <= 0 )
			    {
                    instance.patches = patches; 
			    }
            }
        }
	}

    private bool LoadPatchAsset()
    {
        bool res = false;

        if (patchAssetLink != null)
        {
            // A reload happens when the link's name changed or the cached asset is missing;
            // otherwise the cached asset is reused.
            if (patchAssetLink.name != patchAssetNameCache || patchAssetCache == null)
            {
                patchAssetCache = AssetBundleManager.LoadAsset(AssetBundleManager.AssetBundleNames.Vegetation, patchAssetLink.assetPath) as GrassPatch;
                patchAssetNameCache = patchAssetLink.name;

                res = true;
            }
            else if (instance && (instance.patches == null || instance.patches.Count == 0))
            {
                res = true;
            }

            // The proxy's GameObject is renamed after the cached patch asset; without a link, its
            // name and the result false stay as they are.
            name = patchAssetNameCache;
        }

        return res;
    }

    private void UpdatePatchAsset()
    {
		if (!instance) 
		{
			return;
		}
        instance.grassPatchAsset = patchAssetCache;
        // The version is copied from the assigned asset, so the Grass records which version of the
        // patch asset it was given.
        instance.patchAssetVersion = instance.grassPatchAsset.version;
    }
}
