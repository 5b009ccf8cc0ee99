/*
 * Decal variant of the composite proxy: materials come from the decal bundle, and the copied
 * material is adjusted with this proxy's decal layer, opacity and snow layer.
 */
using UnityEngine;
using System;

[ExecuteInEditMode]
public class DecalProxy : CompositeProxy
{
    public Decal.DecalProperties properties;

    DecalProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Decals;
        objectTypes = new Type[] { typeof(Decal) };
    }

    public override void SetupMaterials(Material src, Material dest)
    {
        Decal.UpdateMaterial(src, dest, properties.layer, properties.opacity, properties.snowLayer, 1f);
    }
}
