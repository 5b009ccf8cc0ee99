/*
 * Keeps a forest's layout settings and tree model links on the proxy and rebuilds a Forest
 * component on a new child GameObject named after the proxy plus "_forest". CreateAssetInstance
 * parents that object, hides it from saving outside play mode, and copies the layout fields
 * across. It then resolves each model link from the vegetation bundle. CreateForest runs, and the
 * stored parcel plant records are handed over, only when at least one model had a link.
 * DestroyAssetInstance removes the whole child object.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[ExecuteInEditMode]
public class ForestProxy: AssetProxy {

    /// <summary>
    /// Per-model entry as edited on the proxy; the Range attributes limit the inspector sliders to
    /// 0..1 for ratio and 0..2 for baseScale.
    /// </summary>
    [Serializable]
    public class TreeModel
    {
        public AssetBundleLinkObject treeModelLink;
        [Range(0,1)]
        public float ratio;
        [Range(0,2)]
        public float baseScale = 1f;
    }

    [ReadOnly]                      public Forest.PlantType                     plantType;

    [ConditionalHideRange(-45, 45, "gridType", HideInInspector=true, ReferenceValue=(int)Forest.GridType.Hexa)]    
                                    public float                                gridRotation;
                                    public Forest.GridType                      gridType;

    public TreeModel[]                                                          models;
    public float                                                                rowDistance = 2.295f;

    [ConditionalHideAttribute("gridType", HideInInspector=true, ReferenceValue=1, Inverse=true)]
    public float                                                                plantDistance = 1.035f;
    [ConditionalHideAttribute("plantType", HideInInspector=true, ReferenceValue=(int)Forest.PlantType.Grass)]      
                                    public Forest.LevelMode                     levelMode;

    public float                                                                plantLift;
    public float                                                                minRandomDisplacement;
    public float                                                                maxRandomDisplacement = 1f;
    [ConditionalHideAttribute("gridType", HideInInspector=true, ReferenceValues=new int[]{(int)Forest.GridType.Spline, (int)Forest.GridType.Path})]      
                                    public Forest.AlignmentMode                 alignmentMode;
    public float                                                                baseRotation = 0f;
    public float                                                                maxRandomRotation = 360;
    [ConditionalHideAttribute("plantType", HideInInspector=true, ReferenceValue=(int)Forest.PlantType.Grass)]                            
                                    public float                                maxRandomTilt; 
    [ConditionalHideAttribute("plantType", HideInInspector=true, ReferenceValue=(int)Forest.PlantType.Grass)]      
                                    public Kite.Vec2                            windTilt = new Kite.Vec2(0,0);
    public float                                                                minRandomScaling = 0.9f;
    public float                                                                maxRandomScaling = 1.1f;
    [ConditionalHideAttribute("gridType", HideInInspector=true, ReferenceValues=new int[]{(int)Forest.GridType.Spline, (int)Forest.GridType.Path})] 
                                    public float                                widthOnSpline = 5f;
    [ConditionalHideAttribute("gridType", HideInInspector=true, ReferenceValues=new int[]{(int)Forest.GridType.Spline, (int)Forest.GridType.Path})]      
                                    public float                                offsetOnSpline;

    /// <summary>
    /// Stored parcel plant records, passed to the Forest only after a successful CreateForest.
    /// </summary>
    [HideInInspector]               public List<Forest.ParcelPlantsRecord>      parcelPlantsMap;
    
    private Forest instance;

    private bool waitForTerrainManager;

    ForestProxy()
    {
        assetType = AssetBundleManager.AssetBundleNames.Vegetation;
    }

    public override void DestroyAssetInstance()
    {
        if (instance)
        {
            // The Forest's whole GameObject is destroyed, not just the component, since
            // CreateAssetInstance created that object solely for it.
            DestroyImmediate(instance.gameObject);
            instance = null;
        }
    }

    public override void CreateAssetInstance()
    {
        if (this == null)
        {
            return;
        }

        GameObject obj = new GameObject(name + "_forest");
        instance = obj.AddComponent<Forest>();

        if (instance)
        {
            AssignAsChild(instance.gameObject);
            // Hide flags are applied only outside play mode, so in play mode the child object gets
            // no DontSave flags.
            if (Application.isPlaying == false)
            {
                SetHideFlags(instance.gameObject, HideFlags.DontSave);
            }

            // Settings are copied before the models are loaded and CreateForest runs, so the
            // Forest holds them by the time it builds.
            TransferParameters();
            if (LoadModelsFromAssetBundleLinks())
            {
                instance.CreateForest();
                // Assigned after CreateForest returns, and only on this path; if no model link
                // resolved, the Forest keeps its own parcelPlantsMap.
                instance.parcelPlantsMap = parcelPlantsMap;
            }
        }
    }

    private void TransferParameters()
    {
        if (instance)
        {
            instance.gridType = gridType;
            instance.gridRotation = gridRotation;
            instance.rowDistance = rowDistance;
            instance.plantDistance = plantDistance;
            instance.levelMode = levelMode;
            instance.plantLift = plantLift;
            instance.minRandomDisplacement = minRandomDisplacement;
            instance.maxRandomDisplacement = maxRandomDisplacement;
            instance.alignmentMode = alignmentMode;
            instance.baseRotation = baseRotation;
            instance.maxRandomRotation = maxRandomRotation;
            instance.maxRandomTilt = maxRandomTilt;
            instance.windTilt = windTilt;
            instance.minRandomScaling = minRandomScaling;
            instance.maxRandomScaling = maxRandomScaling;
            instance.widthOnSpline = widthOnSpline;
            instance.offsetOnSpline = offsetOnSpline;
        }
    }

    private bool LoadModelsFromAssetBundleLinks()
    {
        bool res = false;

        if (models != null && instance)
        {
            // The Forest's model array is replaced on each call with one of the same length as
            // models, even when some links are missing.
            instance.models = new Forest.TreeModel[models.Length];

            for (int i = 0; i < models.Length; ++i)
            {
                instance.models[i] = new Forest.TreeModel();
                instance.models[i].ratio = models[i].ratio;
                instance.models[i].baseScale = models[i].baseScale;

                AssetBundleLinkObject att = models[i].treeModelLink;
                // An entry without a link keeps ratio and baseScale but gets no sharedModel. For
                // links [null, set, null] the result is true and only entry 1 is loaded.
                if (att != null)
                {
                    instance.models[i].sharedModel = AssetBundleManager.LoadAsset(AssetBundleManager.AssetBundleNames.Vegetation, att.assetPath) as GameObject;
                    // Set whenever a link exists, even if the loaded asset is not a GameObject and
                    // the cast yields null.
                    res = true;
                }
            }
        }

        // False when models is null or empty, or no entry has a link; CreateAssetInstance then
        // skips CreateForest.
        return res;
    }

 }
