/*
 * Describes how one group of plants is placed, and bakes all vegetation groups into the terrain's
 * tree data. CreateForest runs first: it records the current models and ratios and, for
 * vegetation, finds each model's LOD0 mesh and materials. The static SavePlantsToTerrain reads
 * each forest's parcelPlantsMap as already filled. It turns every stored plant into a TreeInstance
 * and hands all of them, with a prototype list deduplicated by prefab name, to
 * TerrainManager.SetTrees. Plants store only an index into the shared static random tables, so
 * each plant's rotation and scale are rebuilt from that index and the forest's current ranges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// Forest or other environment plant systems
/// </summary>
[ExecuteInEditMode]
public class Forest : MonoBehaviour
{
    [HideInInspector]
    public ForestType type;
    public PlantType plantType;
    private bool isEnabled;
    private GameObject[] lastSharedModels;
    private float[] lastRatios;
    private float maxTreeHeight;

    #region static init

    /// <summary>
    /// Shared by every Forest; a PlantInstance.randomIndex must be below this count to index the
    /// tables.
    /// </summary>
    private const int numRandomVariations = 256;
    private static float[] randomRotationAngles = new float[numRandomVariations];
    private static Quaternion[] randomRotations = new Quaternion[numRandomVariations];
    private static Quaternion[] randomTilts = new Quaternion[numRandomVariations];
    private static Vector3[] randomScaling = new Vector3[numRandomVariations];

    static Forest()
    {
        for (int r = 0; r < numRandomVariations; r++)
        {
            // Stored as a 0..1 fraction rather than an angle; SavePlantsToTerrain multiplies it by
            // the forest's maxRandomRotation.
            randomRotationAngles[r] = ClientRandom.Range(0f, 1f);
            randomRotations[r] = Quaternion.AngleAxis(randomRotationAngles[r], Vector3.up);
            randomTilts[r] = Quaternion.AngleAxis(ClientRandom.Range(0f, 1f), (Vector3)ClientRandom.PosAround(Kite.Vec2.zero, 1f, 1f).normalized);
            // Uniform scale whose x component is later used as a 0..1 blend between
            // minRandomScaling and maxRandomScaling.
            randomScaling[r] = Vector3.one * ClientRandom.Range(0f, 1f);		
        }
    }
    #endregion


    public TreeModel[] models;

    // placement
    public GridType gridType;

    [ConditionalHideRange(-45, 45, "gridType", HideInInspector = true, ReferenceValue = (int)GridType.Square)]
    public float gridRotation;

    public float rowDistance = 2.295f;

    [ConditionalHide("gridType", HideInInspector = true, ReferenceValue = (int)GridType.Triangle, Inverse = true)]
    public float plantDistance = 1.035f;

    // plant uplift and leveling
    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = (int)PlantType.Prop)]
    public LevelMode levelMode;
    public float plantLift;

    // random offset
    public float minRandomDisplacement;
    public float maxRandomDisplacement = 1;

    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] {(int)GridType.SplineAligned, (int)GridType.SplineAlignedPrecise})]
    public AlignmentMode alignmentMode;
    public float baseRotation;
    public float maxRandomRotation = 360f;
    public float minRandomScaling = 0.9f;
    public float maxRandomScaling = 1.1f;

    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = (int)PlantType.Prop)]
    public float maxRandomTilt;
    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = (int)PlantType.Prop)]
    public Vec2 windTilt = new Vec2(0f, 0f);

    // spline only
    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] {(int)GridType.SplineAligned, (int)GridType.SplineAlignedPrecise})]
    public float offsetOnSpline;
    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] {(int)GridType.SplineAligned, (int)GridType.SplineAlignedPrecise})]
    public float widthOnSpline = 5;

    public void CreateForest()
    {
        Profiler.BeginSample("Forest.CreateForest");

        if (models == null)
        {
            Profiler.EndSample();
            return;
        }

        // store our models for later to see if something changed
        lastSharedModels = new GameObject[models.Length];
        lastRatios = new float[models.Length];

        for (int m = 0; m < models.Length; m++)
        {
            lastSharedModels[m] = models[m].sharedModel;
            lastRatios[m] = models[m].ratio;

            // A model with no sharedModel stops the method here, so the LOD0 lookup is skipped for
            // all models and the recorded arrays stay filled only up to this entry.
            if (!models[m].sharedModel)
            {
                Profiler.EndSample();
                return;
            }
        }

        // fetch mesh and material LOD0 in models
        if (plantType == PlantType.Vegetation)
        {
            for (int m = 0; m < models.Length; m++)
            {
                bool foundLOD0 = false;
                // Inactive children are searched too; the first renderer whose name ends in LOD0,
                // ignoring case, wins.
                foreach (MeshRenderer r in models[m].sharedModel.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r.name.EndsWith("LOD0", StringComparison.OrdinalIgnoreCase))
                    {
                        MeshFilter f = r.GetComponent<MeshFilter>();
                        models[m].meshLOD0 = f.sharedMesh;
                        models[m].materialsLOD0 = r.sharedMaterials;

						// Tallest possible plant so far, e.g. a mesh 4 units high with baseScale 1
						// and maxRandomScaling 1.1 gives 4.4; the value only grows and is not
						// updated by the fallback path below.
						float treeHeight = models[m].meshLOD0.bounds.size.y * models[m].baseScale * maxRandomScaling;
						if(treeHeight > maxTreeHeight)
						{
							maxTreeHeight = treeHeight;
						}

                        foundLOD0 = true;
                        break;
                    }
                }

                if (!foundLOD0)
                {
                    // Without a LOD0-named renderer, the first MeshFilter and the first
                    // MeshRenderer found under the model are used.
                    models[m].meshLOD0 = models[m].sharedModel.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                    models[m].materialsLOD0 = models[m].sharedModel.GetComponentInChildren<MeshRenderer>(true).sharedMaterials;
                }
            }
        }

        Profiler.EndSample();
    }

    /// <summary>
    /// One selectable model of the forest; meshLOD0 and materialsLOD0 are filled by CreateForest,
    /// not edited in the inspector.
    /// </summary>
    [System.Serializable]
    public class TreeModel
    {
        public GameObject sharedModel;

        [Range(0, 1)]
        public float ratio;

        // decomposed LOD0 mesh and materials
        [HideInInspector]
        public Mesh meshLOD0;
        [HideInInspector]
        public Material[] materialsLOD0;

        [Range(0f,2f)]
        public float baseScale = 1f;
    }

    public enum ForestType
    {
        Area,
        Spline
    }

    /// <summary>
    /// Grass shares Prop's value, so the two are indistinguishable at runtime.
    /// </summary>
    public enum PlantType
    {
        Vegetation,
        Prop,
        Grass = Prop
    }

    public enum LevelMode
    {
        Pivot,
        Median,
        Minimum,
        Maximum,
    }

    /// <summary>
    /// Hexa, Spline and Path are aliases with the same values as Square, SplineAligned and
    /// SplineAlignedPrecise.
    /// </summary>
    public enum GridType
    {
        Square,
        Triangle,
        SplineAligned,
        SplineAlignedPrecise,
        Hexa = Square,
        Spline = SplineAligned,
        Path = SplineAlignedPrecise
    }

    public enum AlignmentMode
    {
        Tangent,
        NextPoint,
        PreviousPoint
    }

    private void OnEnable()
    {
        isEnabled = true;
    }

    private void OnDisable()
    {
        isEnabled = false;
    }

    /// <summary>
    /// Groups the plant instances that belong to one parcel; SavePlantsToTerrain walks every record
    /// of every baked forest.
    /// </summary>
    [System.Serializable]
    public struct ParcelPlantsRecord
    {
        public Parcel parcel;
        public List<PlantInstance> plantInstances;
    }

    [SerializeField]
    [HideInInspector]
    public List<ParcelPlantsRecord> parcelPlantsMap;

    // helper struct to store plant info for Forest to TreeInstance translation
    [System.Serializable]
    public struct PlantInstance
    {
        /// <summary>
        /// pos is a ground position later lifted to terrain height; randomIndex selects an entry of
        /// the static random tables and randomMeshIndex selects an entry of models.
        /// </summary>
        public Vec2 pos;
        public float baseRotationAngle;
        public int randomIndex;
        public int randomMeshIndex;
    }

	internal static void SavePlantsToTerrain()
	{
		Forest[] forests = FindObjectsOfType<Forest>();
		if(forests.Length == 0)
		{
			return;
		}

		//collect tree instances per parcel per forest from our plants
		List<TreeInstance> treeInstances = new List<TreeInstance>();

		List<TreePrototype> treePrototypes = new List<TreePrototype>();

		int numModelResets = 0;

		bool isSomethingWrong = false;

		List<Forest> bakedForests = new List<Forest>();

		foreach(Forest forest in forests)
		{
			// Forests that are disabled, including ones disabled by an earlier bake, props,
			// forests without models and forests without a plant map contribute nothing.
			if(forest.enabled == false || forest.plantType != PlantType.Vegetation || forest.models == null || forest.models.Length == 0 || forest.parcelPlantsMap == null)
			{
				continue;
			}

			bool hasNullModel = false;
			foreach(TreeModel model in forest.models)
			{
				if(!model.sharedModel)
				{
					Debug.LogError("Forest " + forest.name + " has model element that is null!", forest);
					hasNullModel = true;
					continue;
				}

				TreePrototype prototype = new TreePrototype();

				// see if we already have this prototype identified
				bool found = false;
				// Prototypes are matched by prefab name, so two prefabs with the same name share
				// one prototype.
				foreach(TreePrototype p in treePrototypes)
				{
					if(p.prefab.name == model.sharedModel.name)
					{
						found = true;
						break;
					}
				}

				// if we don't, add it to the list
				if(!found)
				{
					prototype.prefab = model.sharedModel;
					treePrototypes.Add(prototype);
				}
			}

			// skip the plants of a forest with a missing model, but keep checking the other forests so all missing models get reported
			if(hasNullModel)
			{
				isSomethingWrong = true;
				continue;
			}

			foreach(ParcelPlantsRecord record in forest.parcelPlantsMap)
			{
				List<PlantInstance> list = record.plantInstances;

				for(int p = 0, count = list.Count; p < count; p++)
				{
					int index = list[p].randomIndex;

					// position
					float size = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth/2;
					Vector3 off = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.terrain.transform.position;
					Vector3 worldMove = new Vector3(size, -off.y, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth/2);
					Vector3 posScaleToOne = new Vector3(1f/MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth, 1f/MonoBehaviourSingletonEditMode<TerrainManager>.Instance.terrainData.heightmapScale.y, 1f/MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth);
					// Moves the point into 0..1 terrain space: with mapWidth 1000, x = -250
					// becomes (-250 + 500) / 1000 = 0.25; height is shifted by the terrain's y and
					// divided by heightmapScale.y.
					Vector3 pos = TerrainManager.AlignToGround(list[p].pos, 0) + Vector3.up * forest.plantLift;
					pos += worldMove;
					pos.Scale(posScaleToOne);

					// rotation
					float rotY = forest.baseRotation + (list[p].baseRotationAngle - forest.maxRandomRotation/2f) + randomRotationAngles[index] * forest.maxRandomRotation;
					// Angle in degrees before conversion, e.g. baseRotation 0, baseRotationAngle
					// 0, maxRandomRotation 360 and a table value of 0.25 give 0 - 180 + 90 = -90
					// degrees.
					rotY *= Mathf.Deg2Rad;

					// scaling
					float heightScale = forest.models[list[p].randomMeshIndex].baseScale * ((randomScaling[index].x * (forest.maxRandomScaling - forest.minRandomScaling) + forest.minRandomScaling));

					// prototype
					int protoIndex = 0;
					// Finds the prototype with this plant's model name; 0 is kept if none matches.
					for(int proto=0;proto<treePrototypes.Count;proto++)
					{
						if(treePrototypes[proto].prefab.name == forest.models[list[p].randomMeshIndex].sharedModel.name)
						{
							protoIndex = proto;
							break;
						}
					}

					// Width and height use the same scale, e.g. baseScale 1, table x 0.5 and a
					// 0.9..1.1 range give 0.5 * 0.2 + 0.9 = 1.0.
					TreeInstance t = new TreeInstance();
					t.position = pos;
					t.rotation = rotY;
					t.heightScale = heightScale;
					t.widthScale = heightScale;
					t.prototypeIndex = protoIndex;
					t.lightmapColor = Color.white;
					t.color = Color.white;
					
					treeInstances.Add(t);
				}
			}
			// ultimately dont want to disable because we have no trees, just because we've made the terrain save trees of this forest's contribution
			bakedForests.Add(forest);
			numModelResets += forest.models.Length;
		}

		// Any forest with a missing model cancels the whole bake: SetTrees is not called and no
		// forest is disabled.
		if(isSomethingWrong)
		{
			return;
		}

		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SetTrees(treePrototypes.ToArray(), treeInstances.ToArray());

		// Disabling marks these forests as baked, so the check at the top of the loop skips them
		// in later bakes.
		foreach(Forest baked in bakedForests)
		{
			baked.enabled = false;
		}
	}
}
