/*
 * Foam variant of the composite proxy. All three object modes are set, so a Foam component is
 * always added when missing. Its generic properties are deep-copied from this proxy, excluding
 * Material, and its material flags are set from the configured layer.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[ExecuteInEditMode]
public class FoamProxy : CompositeProxy
{
    public Foam.FoamProperties properties;
    private List<System.Type> copyExludes;

    FoamProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Materials;
        objectTypes = new Type[] { typeof(Foam) };
        objectMode = ObjectMode.EditorMode | ObjectMode.EditorPlay | ObjectMode.InGamePlay;
    }

    public override void SetupMaterials(Material src, Material dest)
    {
        Foam.SetMaterialFlags(dest, properties.layer);
    }

    public override void TransferParameters(Component obj)
    {
        // The exclude list is built once, on the first call, and reused by later calls.
        if (copyExludes == null)
        {
            copyExludes = new List<Type>();
            copyExludes.Add(typeof(Material));
        }
        Foam foamObj = obj as Foam;
        if (foamObj)
        {
            Foam.FoamProperties srcFoamProps = properties;
            Foam.FoamProperties destFoamProps = foamObj.genericPropeties;
            List<System.Type> exlcudes = copyExludes;

            // Material is passed as the only excluded type, so the copy leaves material values on
            // the Foam object as they are.
            Utils.DeepCopy(srcFoamProps, destFoamProps, false, exlcudes);
        }
    }
}
