/*
 * Lake variant of the composite proxy. All three object modes are set, so missing Water and Lake
 * components are added in that order. Only Lake receives the resolution, size limits and
 * generation mode; SetupMaterials leaves the material copy unchanged.
 */
using UnityEngine;
using System;

[ExecuteInEditMode]
public class LakeProxy : CompositeProxy
{
    public int resolution = 5;
    public int maxWidth = 50;
    public int maxHeight = 50;
    public Lake.GenerationMode generationMode = Lake.GenerationMode.StopAtTerrain;

    LakeProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Materials;
        objectTypes = new Type[] { typeof(Water), typeof(Lake) };
        objectMode = ObjectMode.EditorMode | ObjectMode.EditorPlay | ObjectMode.InGamePlay;
    }

    public override void SetupMaterials(Material src, Material dest)
    {
    }


    public override void TransferParameters(Component obj)
    {
        // TransferParameters is called for each added component, so on the Water component the
        // cast yields null and nothing is copied.
        Lake lakeObj = obj as Lake;
        if (lakeObj)
        {
            lakeObj.resolution = resolution;
            lakeObj.maxWidth = maxWidth;
            lakeObj.maxHeight = maxHeight;
            lakeObj.generationMode = generationMode;
        }
    }

}
