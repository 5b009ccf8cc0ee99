/*
 * Keeps the level's terrain state in one edit-mode singleton. It derives grid sizes from the
 * active Unity terrain, owns the surface map asset with its height, water, block, visibility and
 * prop layers, and converts between world positions and those grids. ServerStart runs setup in a
 * fixed order, with Prepare first because every later step reads the widths, scales and tree grid
 * it fills in. At run time it answers position queries, tramples detail grass, trees and surface
 * cells, and passes area interactions to props and units through the prop map. ClientUpdate
 * advances falling and burning trees, re-renders ice cracks and rebuilds the height map texture
 * when flagged, while debug paths build colour overlays from the runtime map in Play mode or the
 * stored asset otherwise.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[ExecuteInEditMode]
public class TerrainManager : MonoBehaviourSingletonEditMode<TerrainManager>
{
    #region Terrain settings

    [System.Serializable]
    public class SplatPrototypeProxy
    {
        public Vector2 tileSize = new Vector2(15, 15);
        public Vector2 tileOffset = new Vector2(0, 0);
        public Vector4 specular = new Vector4(0, 0, 0, 0);
        public float smoothness;
        public Texture2D texture;
        public Texture2D normalMap;

        /// <summary>
        /// Copies the six values one by one; the textures are shared by reference, so the proxy and
        /// the prototype point at the same Texture2D objects.
        /// </summary>
        public static SplatPrototypeProxy FromSplatPrototype(SplatPrototype sp)
        {
            SplatPrototypeProxy proxy = new SplatPrototypeProxy();
            proxy.tileSize = sp.tileSize;
            proxy.tileOffset = sp.tileOffset;
            proxy.specular = sp.specular;
            proxy.smoothness = sp.smoothness;
            proxy.texture = sp.texture;
            proxy.normalMap = sp.normalMap;
            return proxy;
        }
    }

    /// <summary>
    /// Order matters: entry i*4+j becomes layer j of material i in ReplaceTerrainWithMeshes, and
    /// the list's count sets the length PrepareEffectTypes gives effectTypes.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    public List<SplatPrototypeProxy> splatPrototypeProxies;

    /// <summary>
    /// One control texture per terrain material; ReplaceTerrainWithMeshes builds one material and
    /// one submesh for each entry, the first with the base-pass shader and the rest with the
    /// add-pass shader.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    public List<Texture2D> alphamapTextureAssets;

    int splatPrototypeCount { get { return splatPrototypeProxies.Count; } }

    /// <summary>
    /// These sizes start at -1 and are filled in by PrepareTerrain; anything that reads them
    /// earlier works with the placeholder values.
    /// </summary>
    internal int mapWidth = -1;
    internal int heightMapWidth = -1;
    internal int heightMapSize = -1;
    /// <summary>
    /// Heightmap samples per world unit, (resolution - 1) / map width; a 2049-sample heightmap on a
    /// 2048-unit map gives exactly 1.
    /// </summary>
    float heightMapScale = -1;
    int surfaceMapWidth = -1;
    internal int surfaceMapSize = -1;
    int effectMapWidth = -1;
    int effectMapSize = -1;
    float effectMapScale = -1;
    float effectMapBias = -1;
    /// <summary>
    /// Surface cells per world unit; 2 on land maps, where the surface map is twice the map width.
    /// </summary>
    internal float surfaceMapScale;
    /// <summary>
    /// Half the surface map width in cells, added after scaling so world position 0 lands in the
    /// middle of the grid.
    /// </summary>
    float surfaceMapBias;
    /// <summary>
    /// Tree grid width in cells; on land maps each cell covers 2 × 2 world units, naval levels use
    /// a single cell.
    /// </summary>
    int treeGridWidth = -1;
    int treeGridSize = -1;
    internal Terrain terrain;
    internal Collider terrainCollider;
    internal ParcelGrid roadParcelGrid;
    internal ParcelGrid forestParcelGrid;
    internal ParcelGrid grassParcelGrid;
    /// <summary>
    /// Enabled Grass components collected in InitTrample; TrampleGrasses walks this list.
    /// </summary>
    internal List<Grass> grasses;
    #endregion Terrain settings

    /// <summary>
    /// Naval levels get a fixed 128-cell surface map and a one-cell tree grid, keep Unity's terrain
    /// rendering, skip tree trampling and report no vegetation density.
    /// </summary>
    public bool isNavalLevel;

    [ReadOnly]
    public Texture2D colorTextureAsset;
    internal Texture2D debugTexture;

    public Material debugMaterial;
    Material debugMaterialClone;
    public Material surfaceAreaMaterial;
    public Shader surfaceRoadShader;

    public TerrainData terrainData;

    [ReadOnly]
    public int defaultSurface;

    [ReadOnly]
    public SurfaceMap surfaceMapAsset;

    [ReadOnly]
    public Texture2D terrainHeightMapAsset;

    [ReadOnly]
    public EffectMapAsset effectMapAsset;

    /// <summary>
    /// One entry per splat layer, kept in step with splatPrototypeCount by PrepareEffectTypes.
    /// </summary>
    [HideInInspector]
    public EffectType[] effectTypes;

    /// <summary>
    /// Effect class of each splat layer; InitSurfaceEffectMix maps each value to one RGBA channel
    /// of the effect palette.
    /// </summary>
    public enum EffectType
    {
        Default,
        Grass,
        Hay,
        Mud,
        Snow
    }

    /// <summary>
    /// Runtime surface map; InitRuntimeData points it at surfaceMapAsset, so in Play mode both
    /// fields refer to the same object.
    /// </summary>
    internal SurfaceMap surfaceMap;

    internal Texture2D heightMapRuntime;
    internal Texture2D waterHeightMapRuntime;
    /// <summary>
    /// Set from outside when terrain heights change; the next ClientUpdate rebuilds the _HeightMap
    /// texture from surfaceMap.terrainHeightMap and clears it.
    /// </summary>
    internal bool heightMapUpdated;
    /// <summary>
    /// Stays false until that first rebuild; until then ServerUpdate queues an
    /// OnHeightMapUpdatedEvent on every call.
    /// </summary>
    bool heightMapInitialized;

    internal BlockMap blockMapForGhost;

    internal Ocean ocean;

    /// <summary>
    /// Filled by InitSurfaceEffectMix with one colour per splat layer.
    /// </summary>
    Color[] surfaceEffectPalette;

    /// <summary>
    /// Global update lists: fallenTrees holds every FallenTree still animating, burningTrees the
    /// trees on fire, burntTrees the Tree objects whose burn has finished; BurnTree and
    /// SetupAsFallenTree check the last two so no tree is lit twice.
    /// </summary>
    List<FallenTree> fallenTrees = new List<FallenTree>();
    List<BurningTree> burningTrees = new List<BurningTree>();
    List<Tree> burntTrees = new List<Tree>();

    /// <summary>
    /// Indices into SurfaceTypes.instance.surfaceTypes found by InitSurfaceTypes; a value of 0
    /// means either the type sits at index 0 or no matching type exists, and the two cannot be told
    /// apart.
    /// </summary>
    internal byte denseRuinSurfaceIndex;
    internal byte destroyedVegetationSurfaceIndex;
    internal byte waterSurfaceIndex;
    internal byte fordSurfaceIndex;
    internal byte fordWithLightVegetationSurfaceIndex;
    internal byte infantryFordSurfaceIndex;
    internal byte oceanFordSurfaceIndex;
    internal byte oceanDeepWaterSurfaceIndex;
    internal byte oceanInfantryFordSurfaceIndex;
    internal byte bridgeSurfaceIndex;
    internal byte mudSurfaceIndex;
    internal byte shallowMudSurfaceIndex;
    internal byte swampSurfaceIndex;
    internal byte swampWithLightVegetationSurfaceIndex;
    internal byte solidRoadSurfaceIndex;
    internal byte iceSurfaceIndex;
    internal byte collisionSurfaceIndex;
    /// <summary>
    /// Cached by InitSurfaceTypes; it stays null before that, which IsSurfaceWalkable treats as
    /// editor mode.
    /// </summary>
    SurfaceTypes.SurfaceType[] surfaceTypes;

    /// <summary>
    /// GetTreeFallParameters indexes fallParameters by these values, so the serialized array must
    /// follow this order; COUNT marks the number of real categories.
    /// </summary>
    public enum FallCategory
    {
        RunOver,
        Impact,
        Bend,
        Shake,
        COUNT,
    }

    [System.Serializable]
    public class FallParameters
    {
        public FallCategory category;
        public AnimationCurve[] curves;
        public float minRotationSpeed;
        public float maxRotationSpeed;
    }

    [System.Serializable]
    public struct TrampleProperties
    {
        public FallParameters[] fallParameters;

        public GameObject treeContactEffectPrefab;
        public GameObject treeContactEffectAllSoundPrefab;
        public GameObject treeFallingLeavesNormalEffectPrefab;
        public GameObject treeFallingLeavesNormalEffectSmallPrefab;
        public GameObject treeFallingLeavesNormalEffectWinterPrefab;
        public GameObject treeFallingLeavesNormalEffectWinterSmallPrefab;
        public GameObject treeFallingLeavesBareEffectPrefab;
        public GameObject treeFallingLeavesBareEffectSmallPrefab;
        public GameObject treeFallingLeavesBareEffectWinterPrefab;
        public GameObject treeFallingLeavesBareEffectWinterSmallPrefab;
        public GameObject treeFallingLeavesPineEffectPrefab;
        public GameObject treeFallingLeavesPineEffectSmallPrefab;
        public GameObject treeFallingLeavesPineEffectWinterPrefab;
        public GameObject treeFallingLeavesPineEffectWinterSmallPrefab;
        public GameObject treeGroundHitNormalEffectPrefab;
        public GameObject treeGroundHitNormalEffectSmallPrefab;
        public GameObject treeGroundHitNormalEffectWinterPrefab;
        public GameObject treeGroundHitNormalEffectWinterSmallPrefab;
        public GameObject treeGroundHitBareEffectPrefab;
        public GameObject treeGroundHitBareEffectSmallPrefab;
        public GameObject treeGroundHitBareEffectWinterPrefab;
        public GameObject treeGroundHitBareEffectWinterSmallPrefab;
        public GameObject treeGroundHitPineEffectPrefab;
        public GameObject treeGroundHitPineEffectSmallPrefab;
        public GameObject treeGroundHitPineEffectWinterPrefab;
        public GameObject treeGroundHitPineEffectWinterSmallPrefab;
        public GameObject treeFireEffectPrefab;
        public GameObject treeFireEffectSmallPrefab;
    }

    /// <summary>
    /// Indexes by the enum's integer value: RunOver reads entry 0 and Shake entry 3, so the array
    /// needs an entry at each category's position.
    /// </summary>
    internal FallParameters GetTreeFallParameters(FallCategory fall)
    {
        return trampleProperties.fallParameters[(int)fall];
    }

    public TrampleProperties trampleProperties;

    public Shader terrainBasePassShader;
    public Shader terrainAddPassShader;

    /// <summary>
    /// Bucket for one tree-grid cell: trees holds indices into terrainData.treeInstances,
    /// objectTrees the Tree objects that can still be trampled, fallenTrees every tree knocked down
    /// in the cell, and bentTrees the subset that fell with Bend and can be shaken again.
    /// </summary>
    struct TreeAdmin
    {
        internal List<int> trees;
        internal List<Tree> objectTrees;
        internal List<FallenTree> bentTrees;
        internal List<FallenTree> fallenTrees;
    }
    const int treeGridResolution = 2;
    /// <summary>
    /// Flat array of treeGridWidth × treeGridWidth cells, row-major with the z cell as row;
    /// allocated by PrepareTerrain and filled by InitTrample.
    /// </summary>
    TreeAdmin[] trees;

    public Shader waterShader;
    public Shader waterShaderNoRefractions;

    /// <summary>
    /// Order matters: Prepare fills the sizes and assets later steps read, InitSurfaceTypes builds
    /// the substitution tables, Forest.SavePlantsToTerrain runs before InitTrample buckets the
    /// terrain's tree instances, and InitRuntimeData must set surfaceMap before its water height
    /// map is uploaded as _WaterHeightMap.
    /// </summary>
    internal void ServerStart()
    {
        Utils.LogMemoryUsage("TerrainManager_ServerStart_Begin");

        Prepare();
        InitSurfaceTypes();

        Forest.SavePlantsToTerrain();

        InitTrample();

        InitSurfaceEffectMix();
        InitRuntimeData();
        InitGlobalShaderVariables();
        UpdateRuntimeHeightMapTexture(surfaceMap.waterHeightMap, ref waterHeightMapRuntime, "_WaterHeightMap");

        // Naval levels keep the Unity terrain drawing; other levels hide the heightmap and draw
        // flat mesh tiles instead.
        if(!isNavalLevel)
            ReplaceTerrainWithMeshes();

        Utils.LogMemoryUsage("TerrainManager_ServerStart_End");
    }

    void Prepare()
    {
        // Must come first: PrepareSurfaceMap compares the asset against surfaceMapSize and
        // heightMapSize, and PrepareTerrainColor sizes its texture from surfaceMapWidth.
        PrepareTerrain();
        PrepareSurfaceMap();
        PrepareTerrainColor();
        PrepareEffectTypes();
        PrepareIce();

        ocean = MonoBehaviourSingletonEditMode<Ocean>.Instance;
    }

    public void PrepareSurfaceMap()
    {
        // The asset is replaced when it is missing or any of its three arrays no longer matches
        // the current surface, heightmap or visibility map size, for example after the terrain
        // resolution changes; the new asset is a fresh instance, nothing from the old one is
        // copied.
        if (!surfaceMapAsset || surfaceMapAsset.surfaceMap.Length != surfaceMapSize || surfaceMapAsset.terrainHeightMap.Length != heightMapSize || surfaceMapAsset.visHeightMap.Length != MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize)
        {
            SurfaceMap asset = ScriptableObject.CreateInstance<SurfaceMap>();

            // Called before visMapSize is read so the visibility system's size is current when the
            // new asset is initialised.
            MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.InitSize();
            asset.Init(surfaceMapSize, heightMapSize, MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize);

            StoreSurfaceMapAsset(asset);
        }
    }

    public void StoreSurfaceMapAsset(SurfaceMap asset)
    {
        surfaceMapAsset = asset;
    }

    public void PrepareEffectTypes()
    {
        // A change in layer count resets every entry to Default and drops the earlier choices; an
        // array of matching length is kept unchanged.
        if (effectTypes == null || effectTypes.Length == 0 || effectTypes.Length != splatPrototypeCount)
        {
            effectTypes = new EffectType[splatPrototypeCount];
            for (int i = 0; i < effectTypes.Length; i++)
            {
                effectTypes[i] = EffectType.Default;
            }
        }
    }

    /// <summary>
    /// All grid sizes derive from the active terrain. Example: a 2048-unit terrain with heightmap
    /// resolution 2049 gives heightMapScale 1 and heightMapSize 4198401; the surface map is 4096
    /// wide (16777216 cells) with scale 2 and bias 2048; the tree grid is 1024 × 1024 cells of 2
    /// units. Naval levels fix the surface map at 128 cells and the tree grid at one cell whatever
    /// the terrain size.
    /// </summary>
    public void PrepareTerrain()
    {
        // Uses Terrain.activeTerrain, so the scene needs an active terrain; with none, the next
        // line throws.
        terrain = Terrain.activeTerrain;
        terrainCollider = terrain.GetComponent<Collider>();
        mapWidth = (int)terrain.terrainData.size.x;
        heightMapWidth = terrain.terrainData.heightmapResolution;
        heightMapScale = (heightMapWidth - 1f) / mapWidth;
        heightMapSize = heightMapWidth * heightMapWidth;
        surfaceMapWidth = isNavalLevel ? 128 : mapWidth * 2;
        surfaceMapSize = surfaceMapWidth * surfaceMapWidth;
        surfaceMapScale = (float)surfaceMapWidth / (float)mapWidth;
        surfaceMapBias = (float)surfaceMapWidth * 0.5f;
        effectMapWidth = terrain.terrainData.alphamapResolution;
        effectMapSize = effectMapWidth * effectMapWidth;
        // Effect map cells per world unit, computed from the float terrain size rather than the
        // truncated mapWidth.
        effectMapScale = effectMapWidth / terrain.terrainData.size.x;
        effectMapBias = (float)effectMapWidth * 0.5f;
        treeGridWidth = isNavalLevel ? 1 : mapWidth / 2;
        treeGridSize = treeGridWidth * treeGridWidth;
        trees = new TreeAdmin[treeGridSize];
        roadParcelGrid = new ParcelGrid(16, 16);
        forestParcelGrid = new ParcelGrid(32, 32);
        grassParcelGrid = new ParcelGrid(16, 16);
        if (Application.isPlaying)
        {
            terrainData = terrain.terrainData;
        }
        else
        {
            terrainData = terrain.terrainData;
        }
    }

    /// <summary>
    /// Finds the scene objects named Roads and Decals and uploads every child mesh; passing true
    /// releases the CPU copy, so those meshes can no longer be read or changed from script
    /// afterwards. A missing object is skipped.
    /// </summary>
    public void PrepareRoadsAndDecals()
    {
        var roadsObj = GameObject.Find("Roads");
        if (roadsObj != null)
        {
            var meshFilters = roadsObj.GetComponentsInChildren<MeshFilter>();
            foreach (var mf in meshFilters)
            {
                mf.sharedMesh.UploadMeshData(true);
            }
        }

        var decalObj = GameObject.Find("Decals");
        {
            if (decalObj != null)
            {
                var meshFilters = decalObj.GetComponentsInChildren<MeshFilter>();
                foreach (var mf in meshFilters)
                {
                    mf.sharedMesh.UploadMeshData(true);
                }
            }
        }
    }

    /// <summary>
    /// Thin wrapper over Object.FindObjectsOfType, used for the Ice, Foam, Grass and Tree lookups;
    /// only active objects are returned.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : UnityEngine.Object
    {
        return UnityEngine.Object.FindObjectsOfType<T>();
    }

    internal bool enableIce;
    /// <summary>
    /// Filled in Play mode by PrepareIce; enableIce is true when at least one Ice exists, and the
    /// ice methods return early otherwise.
    /// </summary>
    internal Ice[] ices;
    internal List<IceCrackAlphaDecal> iceCracks;
    List<Foam> iceEdges;
    Camera iceCrackAlphaCamera;

    public GameObject iceCrackAplhaDecalPrefab;

    /// <summary>
    /// With the crack camera's orthographic size of 512 these 1024-texel maps cover 1024 × 1024
    /// world units, one texel per unit.
    /// </summary>
    const int iceCrackMapWidth = 1024;

    RenderTexture iceCrackMap;
    RenderTexture iceEdgeMap;

    /// <summary>
    /// Builds two single-channel half-float render targets and a disabled, top-down orthographic
    /// camera that sees only the IceCrack layer. It renders the edge map while the Foam edges on
    /// that layer are still active, then hides those edges and renders the crack map, so only the
    /// edge map contains them. Afterwards the camera stops clearing, so each later Render from
    /// RenderIceCracks draws over the existing crack map.
    /// </summary>
    void PrepareIce()
    {
        if (!Application.isPlaying)
            return;

        ices = FindObjectsOfType<Ice>();

        enableIce = ices.Length > 0;
        if (!enableIce)
            return;

        iceCrackMap = new RenderTexture(iceCrackMapWidth, iceCrackMapWidth, 0, RenderTextureFormat.RHalf);
        iceCrackMap.name = "IceCrackMap";
        Shader.SetGlobalTexture("_IceCrackMap", iceCrackMap);

        iceEdgeMap = new RenderTexture(iceCrackMapWidth, iceCrackMapWidth, 0, RenderTextureFormat.RHalf);
        iceEdgeMap.name = "IceEdgeMap";
        Shader.SetGlobalTexture("_IceEdgeMap", iceEdgeMap);

        iceCracks = new List<IceCrackAlphaDecal>();

        iceEdges = new List<Foam>(FindObjectsOfType<Foam>());
        // Keeps only Foam objects on the IceCrack layer; these are the edges hidden after the
        // first render.
        iceEdges.RemoveAll((f) => { return f.gameObject.layer != LayerMask.NameToLayer("IceCrack"); });

        GameObject go = new GameObject("IceCrackAlphaCamera");
        go.transform.parent = transform;
        // Placed 130 units up over the origin and turned 90° about X to look straight down.
        go.transform.position = new Vector3(0f, 130f, 0f);
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        iceCrackAlphaCamera = go.AddComponent<Camera>();
        iceCrackAlphaCamera.enabled = false;
        iceCrackAlphaCamera.orthographic = true;
        iceCrackAlphaCamera.orthographicSize = 512f;
        iceCrackAlphaCamera.nearClipPlane = 0.3f;
        iceCrackAlphaCamera.farClipPlane = 2000f;
        iceCrackAlphaCamera.cullingMask = 1 << LayerMask.NameToLayer("IceCrack");
        iceCrackAlphaCamera.clearFlags = CameraClearFlags.SolidColor;
        // Cyan is the clear colour of the two setup renders; clearing is switched off after the
        // last one.
        iceCrackAlphaCamera.backgroundColor = Color.cyan;
        iceCrackAlphaCamera.targetTexture = iceEdgeMap;
        iceCrackAlphaCamera.renderingPath = RenderingPath.Forward;
        iceCrackAlphaCamera.depthTextureMode = DepthTextureMode.None;

        iceCrackAlphaCamera.Render();

        foreach (var ie in iceEdges)
        {
            ie.gameObject.SetActive(false);
        }

        iceCrackAlphaCamera.targetTexture = iceCrackMap;
        iceCrackAlphaCamera.Render();
        // From here on renders add to iceCrackMap instead of replacing it.
        iceCrackAlphaCamera.clearFlags = CameraClearFlags.Nothing;
    }

    /// <summary>
    /// Scans the surface type list once, recording for each special terrain type the first index
    /// that has it; the == 0 guard keeps the first match, though an index still at 0 can be taken
    /// again by a later entry. collisionSurfaceIndex has no guard and ends on the last RestrictAll
    /// type not caught by an earlier branch. The substitution tables are filled only after all
    /// indices are known.
    /// </summary>
    public void InitSurfaceTypes()
    {
        surfaceTypes = SurfaceTypes.instance.surfaceTypes;

        for (int i = 0; i < surfaceTypes.Length; i++)
        {
            if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.DenseRuin && denseRuinSurfaceIndex == 0)
            {
                denseRuinSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.DestroyedVegetation && destroyedVegetationSurfaceIndex == 0)
            {
                destroyedVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Riverbed && waterSurfaceIndex == 0)
            {
                waterSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Ice && iceSurfaceIndex == 0)
            {
                iceSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Ford && fordSurfaceIndex == 0)
            {
                fordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.FordWithLightVegetation && fordWithLightVegetationSurfaceIndex == 0)
            {
                fordWithLightVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.InfantryOnlyFord && infantryFordSurfaceIndex == 0)
            {
                infantryFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanFord && oceanFordSurfaceIndex == 0)
            {
                oceanFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanDeepWater && oceanDeepWaterSurfaceIndex == 0)
            {
                oceanDeepWaterSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanInfantryOnlyFord && oceanInfantryFordSurfaceIndex == 0)
            {
                oceanInfantryFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Bridge && bridgeSurfaceIndex == 0)
            {
                bridgeSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.SolidRoad && solidRoadSurfaceIndex == 0)
            {
                solidRoadSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Mud && mudSurfaceIndex == 0)
            {
                mudSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.ShallowMud && shallowMudSurfaceIndex == 0)
            {
                shallowMudSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Swamp && swampSurfaceIndex == 0)
            {
                swampSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.SwampWithLightVegetation && swampWithLightVegetationSurfaceIndex == 0)
            {
                swampWithLightVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].movementFlags == BlockMap.EBlockFlag.RestrictAll)
            {
                collisionSurfaceIndex = (byte)i;
            }
        }

        // The tables are indexed by TerrainType value, not by surface index; 255 marks a terrain
        // type that trampling leaves as it is. Terrain type values 1, 2, 18, 19 and 22 get
        // replacements.
        Utils.Fill(surfaceTrampleSubstitution, (byte)255);

        surfaceTrampleSubstitution[1] = destroyedVegetationSurfaceIndex;
        surfaceTrampleSubstitution[2] = destroyedVegetationSurfaceIndex;
        surfaceTrampleSubstitution[18] = mudSurfaceIndex;
        surfaceTrampleSubstitution[19] = shallowMudSurfaceIndex;
        surfaceTrampleSubstitution[22] = swampSurfaceIndex;

        // Same entries as the trample table plus terrain type 17, which becomes the riverbed
        // surface, so only breaking can produce that change.
        Utils.Fill(surfaceBreakSubstitution, (byte)255);

        surfaceBreakSubstitution[1] = destroyedVegetationSurfaceIndex;
        surfaceBreakSubstitution[2] = destroyedVegetationSurfaceIndex;
        surfaceBreakSubstitution[18] = mudSurfaceIndex;
        surfaceBreakSubstitution[19] = shallowMudSurfaceIndex;
        surfaceBreakSubstitution[22] = swampSurfaceIndex;
        surfaceBreakSubstitution[17] = waterSurfaceIndex;
    }

    /// <summary>
    /// Allocates the four lists of every tree cell, then buckets terrain tree instances by their
    /// normalized position. Example with treeGridWidth 1024: an instance at normalized (0.5, 0.25)
    /// goes to column 512, row 256, index 256 × 1024 + 512 = 262656.
    /// </summary>
    void InitTrample()
    {
        for (int i = 0; i < treeGridSize; i++)
        {
            trees[i].trees = new List<int>();
            trees[i].objectTrees = new List<Tree>();
            trees[i].bentTrees = new List<FallenTree>();
            trees[i].fallenTrees = new List<FallenTree>();
        }

        for (int i = 0, j = terrainData.treeInstances.Length; i < j; i++)
        {
            TreeInstance treeInstance = terrainData.GetTreeInstance(i);

            int x = (int)(treeInstance.position.x * treeGridWidth);
            int y = (int)(treeInstance.position.z * treeGridWidth);

            trees[y * treeGridWidth + x].trees.Add(i);
        }

        // Grass disabled at this point is dropped for good; enabling it later does not add it to
        // the trample list.
        grasses = new List<Grass>(FindObjectsOfType<Grass>());
        grasses.RemoveAll((g) => { return !g.enabled; });

        // A scene tree is registered when fire is enabled or when either vehicle class makes it
        // fall; others never enter objectTrees.
        foreach (Tree tree in FindObjectsOfType<Tree>())
        {
            bool canTrample = MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled;
            canTrample |= tree.trampleProperties.interactionWithLightVehicle == Tree.TrampleProperties.Interaction.Fall;
            canTrample |= tree.trampleProperties.interactionWithHeavyVehicle == Tree.TrampleProperties.Interaction.Fall;

            if (canTrample)
                AddTrampleableTree(tree);
        }
    }

    /// <summary>
    /// Creates an all-white, mipmapped colour map at surface map resolution only when none is
    /// assigned, then publishes whichever texture is set as _TerrainColorMap.
    /// </summary>
    void PrepareTerrainColor()
    {
        if (!colorTextureAsset)
        {
            colorTextureAsset = new Texture2D(surfaceMapWidth, surfaceMapWidth, TextureFormat.ARGB32, true, false);
            Color surfaceColor = new Color(1f, 1f, 1f, 1f);

            // The new texture's pixels are read only to get an array of the right length; every
            // entry is then overwritten with white.
            Color[] colors = colorTextureAsset.GetPixels();
            for (int i = 0; i < colors.Length; i++)
                colors[i] = surfaceColor;

            colorTextureAsset.SetPixels(colors);
            colorTextureAsset.Apply();
        }

        Shader.SetGlobalTexture("_TerrainColorMap", colorTextureAsset);
    }

    /// <summary>
    /// Linear search by exact Color32 match; a colour matching no surface type maps to
    /// collisionSurfaceIndex, the RestrictAll surface.
    /// </summary>
    byte GetSurfaceIndex(Color32 c)
    {
        int i = System.Array.FindIndex(surfaceTypes, (SurfaceTypes.SurfaceType st) => { return Utils.Color32sAreEqual(st.color, c); });
        return (i >= 0 ? (byte)i : collisionSurfaceIndex);
    }

    /// <summary>
    /// Returns the first index whose name matches exactly, or 255 when none does, the same value
    /// the substitution tables use for no change.
    /// </summary>
    byte GetSurfaceIndexByName(string name)
    {
        for (int i = 0; i < surfaceTypes.Length; ++i)
        {
            if (surfaceTypes[i].name == name)
                return (byte)i;
        }
        return (byte)255;
    }

    /// <summary>
    /// Builds one palette colour per splat layer, each a single RGBA channel: Default red, Grass
    /// green, Hay blue, Mud alpha. effectTypes must hold at least splatPrototypeCount entries,
    /// which PrepareEffectTypes ensures, and a value outside the enum throws.
    /// </summary>
    public void InitSurfaceEffectMix()
    {
        Profiler.BeginSample("TerrainManager.FetchAlphamaps");

        surfaceEffectPalette = new Color[splatPrototypeCount];

        for (int i = 0; i < splatPrototypeCount; ++i)
        {
            switch (effectTypes[i])
            {
                case EffectType.Default:
                    surfaceEffectPalette[i] = new Color(1f, 0f, 0f, 0f);
                    break;
                case EffectType.Grass:
                    surfaceEffectPalette[i] = new Color(0f, 1f, 0f, 0f);
                    break;
                case EffectType.Hay:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 1f, 0f);
                    break;
                case EffectType.Snow:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 1f, 0f); // snow is rendered with hay
                    break;
                case EffectType.Mud:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 0f, 1f);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        Profiler.EndSample();
    }

    /// <summary>
    /// Uploads each alphamap texture without a mipmap update and makes it non-readable, so the
    /// alphamaps can no longer be read back on the CPU; a failure only logs a warning and the
    /// remaining textures still run.
    /// </summary>
    public void ApplyAlphaMapTextures()
    {
        Texture2D[] alphaMapTextures = terrainData.alphamapTextures;

        for (int i = 0, n = alphaMapTextures.GetUpperBound(0) + 1; i < n; i++)
        {
            try
            {
                alphaMapTextures[i].Apply(false, true);
            }
            catch (UnityException)
            {
                Debug.LogWarning("Error applying texture: " + alphaMapTextures[i].name);
            }
        }
    }

    /// <summary>
    /// Same upload as ApplyAlphaMapTextures for each splat layer's diffuse texture; a texture that
    /// cannot be applied only logs a warning.
    /// </summary>
    void ApplySplatPrototypes()
    {
        SplatPrototype[] proto = terrainData.splatPrototypes;

        for (int i = 0; i < proto.Length; i++)
        {
            try
            {
                proto[i].texture.Apply(false, true);
            }
            catch (UnityException)
            {
                Debug.LogWarning("Error applying texture: " + proto[i].texture.name);
            }
        }
    }

    /// <summary>
    /// After the assignment surfaceMap and surfaceMapAsset are the same SurfaceMap, so runtime
    /// edits through one show through the other. LevelLimits.OnLevelLoaded is skipped while a save
    /// game is loading.
    /// </summary>
    void InitRuntimeData()
    {
        surfaceMap = surfaceMapAsset;
        surfaceMap.InitRuntime();
        
        if (!MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
            MonoBehaviourSingletonEditMode<LevelLimits>.Instance.OnLevelLoaded();
    }

    /// <summary>
    /// Turns off the UNITY_EDITOR shader keyword and publishes the static height map together with
    /// the terrain's local position and width as global shader values.
    /// </summary>
    void InitGlobalShaderVariables()
    {
        Utils.SetShaderKeyword("UNITY_EDITOR", false);

        Shader.SetGlobalTexture("_TerrainHeightMap", terrainHeightMapAsset);

        Shader.SetGlobalVector("_TerrainOffset", Terrain.activeTerrain.transform.localPosition);
        Shader.SetGlobalFloat("_TerrainWidth", Terrain.activeTerrain.terrainData.size.x);
    }

    /// <summary>
    /// Destroys the previous texture before replacing it through the ref parameter, so repeated
    /// updates do not pile up textures; the new one is bound to the given global shader name.
    /// </summary>
    internal void UpdateRuntimeHeightMapTexture(float[] data, ref Texture2D texture, string shaderName)
    {
        if (texture)
            Object.DestroyImmediate(texture);

        texture = LoadHeightMapToTexture(data);
        Shader.SetGlobalTexture(shaderName, texture);
    }

    /// <summary>
    /// Packs a float height map of heightMapWidth² entries into a linear R16 texture: each height
    /// is made relative to the terrain's Y position, divided by the terrain height scale,
    /// multiplied by 32767 and stored low byte first. Example: with scale 600 and offset 0, a
    /// height of 300 gives 16383, stored as 0xFF then 0x3F.
    /// </summary>
    public Texture2D LoadHeightMapToTexture(float[] heightMap)
    {
        float heightMapScale = terrainData.heightmapScale.y;
        float heightMapOffset = terrain.transform.position.y;

        // heightMap (float) -> rawInt16
        byte[] rawInt16 = new byte[heightMapWidth * heightMapWidth * 2];
        int index = 0;
        for (int z = 0; z < heightMapWidth; z++)
        {
            for (int x = 0; x < heightMapWidth; x++)
            {
                ushort i = (ushort)(((heightMap[z * heightMapWidth + x] - heightMapOffset) / heightMapScale) * (float)short.MaxValue);
                rawInt16[index++] = (byte)(i & 0xff);
                rawInt16[index++] = (byte)(i >> 8);
            }
        }

        // rawInt16 -> texture2d
        Texture2D texture = new Texture2D(heightMapWidth, heightMapWidth, TextureFormat.R16, false, true);
        // For R16, LoadRawTextureData needs exactly width × width × 2 bytes, which is the buffer's
        // size.
        texture.LoadRawTextureData(rawInt16);
        // Uploads without mipmaps and drops the CPU copy, so the texture cannot be read back
        // afterwards.
        texture.Apply(false, true);

        return texture;
    }

    /// <summary>
    /// The first two arguments both work out to mapWidth (surfaceMapWidth / surfaceMapScale) and
    /// the third to 1 / surfaceMapScale, which is 0.5 when the scale is 2.
    /// </summary>
    internal BlockMap CreateBlockmap(bool runtime)
    {
        return new BlockMap((float)surfaceMapWidth / (float)surfaceMapScale, (float)surfaceMapWidth / surfaceMapScale, 1f / surfaceMapScale, runtime);
    }

    /// <summary>
    /// Mode whose texture was last built; ShowTerrainDebug compares against it to skip rebuilding,
    /// and setting DebugDirty resets it to None, which forces a new texture and a new overlay mesh.
    /// </summary>
    TerrainDebugMode lastCalculatedDebugMode;
    TerrainDebugMode debugMode;

    /// <summary>
    /// Setting this immediately rebuilds or toggles the overlay through ShowTerrainDebug, even when
    /// the value does not change.
    /// </summary>
    public TerrainDebugMode DisplayDebug
    {
        get
        {
            return debugMode;
        }
        set
        {
            debugMode = value;
            ShowTerrainDebug(debugMode);
        }
    }

    public bool DebugDirty
    {
        set
        {
            lastCalculatedDebugMode = TerrainDebugMode.None;
        }
    }

    public enum TerrainDebugMode
    {
        None,
        Surface,
        Block,
        BlockWithUnits,
        VisMap,
        PropGrid,
        AreaMap,
        PortalAreaMap,
        ValidatePortals
    }

    /// <summary>
    /// One pixel per surface cell, coloured by its surface type; in Play mode the runtime map is
    /// read, so trampled cells show their new type.
    /// </summary>
    private void GenerateSurfaceMapDebugTexture()
    {
        debugTexture = new Texture2D(surfaceMapWidth, surfaceMapWidth, TextureFormat.ARGB32, true, false);
        Color[] colors = new Color[surfaceMapSize];

        // Use runtime surfacemap if available, otherwise generate debug texture from static map asset
        if (Application.isPlaying)
        {
            for (int i = 0; i < surfaceMapSize; ++i)
            {
                colors[i] = surfaceTypes[surfaceMap.surfaceMap[i]].color;
            }
        }
        else
        {
            for (int i = 0; i < surfaceMapSize; ++i)
            {
                colors[i] = surfaceTypes[surfaceMapAsset.surfaceMap[i]].color;
            }
        }

        debugTexture.SetPixels(colors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Flags are tested in the order below and the first match decides the colour, so a cell with
    /// several flags shows only the highest one; RestrictAllInfantry is refined by the VTOL flags
    /// before it falls back to its own colour.
    /// </summary>
    private void GenerateBlockMapDebugTexture()
    {
        // Texture size comes from the asset's block map even in Play mode, so the runtime block
        // map must share its dimensions.
        debugTexture = new Texture2D(surfaceMapAsset.blockMap.sizeX, surfaceMapAsset.blockMap.sizeZ, TextureFormat.ARGB32, true, false);
        int n = surfaceMapAsset.blockMap.sizeX * surfaceMapAsset.blockMap.sizeZ;
        Color[] colors = new Color[n];

        // Use runtime blockmap if available, otherwise generate debug texture from static map asset
        var blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        for (int i = 0; i < n; ++i)
        {
            BlockMap.EBlockFlag eb = blockmap.map[i];

            if (Utils.HasFlag(eb, BlockMap.EBlockFlag.RestrictAll))
            {
                // Red
                colors[i] = Color.red;
            }
            else if (Utils.HasFlag(eb, BlockMap.EBlockFlag.RestrictAllInfantry))
            {
                if (Utils.HasFlag(eb, BlockMap.EBlockFlag.AllowVTOLsHalf))
                {
                    // Orange
                    colors[i] = Color.Lerp(Color.red, Color.yellow, 0.5f);
                }
                else if (Utils.HasFlag(eb, BlockMap.EBlockFlag.AllowVTOLsOnly))
                {
                    // Yellow
                    colors[i] = Color.yellow;
                }
                else
                {
                    // Cyan
                    colors[i] = Color.cyan;
                }
            }
            else if ((eb & BlockMap.EBlockFlag.AllowVTOLsHalf) != 0)
            {
                // Orange
                colors[i] = Color.Lerp(Color.red, Color.yellow, 0.5f);
            }
            else if ((eb & BlockMap.EBlockFlag.AllowVTOLsOnly) != 0)
            {
                // Yellow
                colors[i] = Color.yellow;
            }
            else if ((eb & BlockMap.EBlockFlag.AllowTanksOnly) != 0)
            {
                // Blue
                colors[i] = Color.blue;
            }
            else if ((eb & BlockMap.EBlockFlag.AllowShipsOnly) != 0)
            {
                // Magenta
                colors[i] = Color.magenta;
            }
            else if ((eb & BlockMap.EBlockFlag.AllowSubmarinesOnly) != 0)
            {
                // Light blue
                colors[i] = new Color32(25, 174, 255, 255);
            }
            else if ((eb & BlockMap.EBlockFlag.AllowInfantryOnly) != 0)
            {
                // Grey
                colors[i] = Color.grey;
            }
            else if ((eb & BlockMap.EBlockFlag.Road) != 0)
            {
                // Green
                colors[i] = Color.green;
            }
            else
            {
                // White
                colors[i] = Color.white;
            }
        }

        debugTexture.SetPixels(colors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Colours each visibility cell by its height value: negative values blend over 0 to -10,
    /// values below 10 over 0 to 10, higher values over 10 to 20, each clamped at its end. The
    /// blend is converted to HSV and rebuilt with brightness 1 when the density entry equals 1,
    /// else 0.5. Example: a value of 5 blends to (0.5, 1, 0), hue 0.25, and with density 1 comes
    /// back as that same colour.
    /// </summary>
    private void GenerateVisHeightMapDebugTexture()
    {
        debugTexture = new Texture2D(MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth, MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth, TextureFormat.ARGB32, true, false);
        int n = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth * MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth;
        Color[] colors = new Color[n];

        // Use runtime maps if available, otherwise generate debug texture from static map asset
        var visHeightMapSet = Application.isPlaying ? surfaceMap.visHeightMap : surfaceMapAsset.visHeightMap;
        var visDensityMapSet = Application.isPlaying ? surfaceMap.visDensityMap : surfaceMapAsset.visDensityMap;
        for (int i = 0; i < n; ++i)
        {
            // Depths beyond -10 are clamped, so anything deeper shows pure blue.
            if (visHeightMapSet[i] < 0)
            {
                // in cover, show as cyan or blue (low -> high)
                Color.RGBToHSV(Color.Lerp(Color.cyan, Color.blue, Mathf.Min(-1 * visHeightMapSet[i], 10f) / 10f), out float H, out float S, out float V);

                // hue, sat, save, add density (0.5)
                colors[i] = Color.HSVToRGB(H, S, visDensityMapSet[i] != 1 ? 0.5f : 1, false);
            }
            else if (visHeightMapSet[i] < 10f)
            {
                // show as green or yellow (low -> high)
                Color.RGBToHSV(Color.Lerp(Color.green, Color.yellow, visHeightMapSet[i] / 10f), out float H, out float S, out float V);

                // hue, sat, save, add density (0.5)
                colors[i] = Color.HSVToRGB(H, S, visDensityMapSet[i] != 1 ? 0.5f : 1, false);
            }
            else
            {
                // show as yellow or red (low -> high)
                Color.RGBToHSV(Color.Lerp(Color.yellow, Color.red, Mathf.Min(visHeightMapSet[i] - 10f, 10f) / 10f), out float H, out float S, out float V);

                // hue, sat, save, add density (0.5)
                colors[i] = Color.HSVToRGB(H, S, visDensityMapSet[i] != 1 ? 0.5f : 1, false);
            }
        }

        debugTexture.SetPixels(colors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Green for prop cells with no props, red for cells with any. The width is read from
    /// surfaceMap even outside Play mode, so surfaceMap must already be set.
    /// </summary>
    private void GeneratePropGridDebugTexture()
    {
        debugTexture = new Texture2D(surfaceMap.propMap.gridWidth, surfaceMap.propMap.gridWidth, TextureFormat.ARGB32, true, false);
        int n = surfaceMap.propMap.gridWidth * surfaceMap.propMap.gridWidth;
        Color[] colors = new Color[n];

        // Use runtime propmap if available, otherwise generate debug texture from static map asset
        if (Application.isPlaying)
        {
            for (int i = 0; i < n; ++i)
            {
                colors[i] = surfaceMap.propMap.propMap[i].propIndices.Count <= 0 ? Color.green : Color.red;
            }
        }
        else
        {
            for (int i = 0; i < n; ++i)
            {
                colors[i] = surfaceMapAsset.propMap.propMap[i].propIndices.Count <= 0 ? Color.green : Color.red;
            }
        }

        debugTexture.SetPixels(colors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Colours each block cell by its area: area 0 red, other areas a fresh random colour on each
    /// call or, when portals is true and the area has a portal, a colour picked from that portal's
    /// movement restriction. Area indices are bytes, so only the first 256 areas can be addressed.
    /// </summary>
    private void GenerateAreaMapDebugTexture(bool portals)
    {
        debugTexture = new Texture2D(surfaceMapAsset.blockMap.sizeX, surfaceMapAsset.blockMap.sizeZ, TextureFormat.ARGB32, true, false);
        int n = surfaceMapAsset.blockMap.sizeX * surfaceMapAsset.blockMap.sizeZ;
        Color32[] colors = new Color32[n];

        // Use runtime blockmap if available, otherwise generate debug texture from static map asset
        var blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;

        Color32[] areaColors = new Color32[blockmap.areas.Count];
        areaColors[0] = Color.red;
        for (int i = 1; i < areaColors.Length; ++i)
        {
            BlockMap.BlockMapArea area = blockmap.areas[i];

            if (portals && area.hasPortal)
            {
                if (area.portal.movementRestriction == 0)
                {
                    // Magenta
                    areaColors[i] = Color.magenta;
                }
                else if (Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.RestrictAll))
                {
                    // Red
                    areaColors[i] = new Color(0.71f, 0f, 0f);
                }
                else if (Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.RestrictAllInfantry))
                {
                    // Cyan
                    areaColors[i] = Color.cyan;
                }
                else if (!Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.AllowVTOLsHalf))
                {
                    // Red-ish
                    areaColors[i] = new Color(1f, 0.26f, 0.26f);
                }
                else
                {
                    // Orange-ish
                    areaColors[i] = new Color(1f, 0.4f, 0f);
                }
            }
            else
            {
                // Random
                areaColors[i] = new Color(Random.Range(0f, 1f), Random.Range(0f, 1f), Random.Range(0f, 1f));
            }
        }

        for (int i = 0; i < n; ++i)
        {
            byte areaIndex = blockmap.areaMap[i];

            colors[i] = areaColors[areaIndex];
        }

        debugTexture.SetPixels32(colors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    const float infantryTestSize = 1f;
    const float vehicleTestSize = 7f;

    /// <summary>
    /// Play-mode check that each portal's area centre is free of blockers. The infantry test uses a
    /// 1-unit footprint and ignores the VTOL bits; the vehicle test uses 7 units and ignores
    /// RestrictAllInfantry. Each failure logs an error and marks the spot on the block map, and the
    /// final log reports whether any failure occurred.
    /// </summary>
    private void GeneratePortalValidationDebugTexture()
    {
        Debug.Log(">>>>> Validating Portals <<<<<");

        if (!Application.isPlaying)
        {
            Debug.LogWarning("Portal validation is only available in Play mode");
            return;
        }

        Debug.Log("Testing with infantry size " + infantryTestSize + " and vehicle size " + vehicleTestSize);

        // Find using the statically-compiled area data
        bool errors = false;
        if (surfaceMap.blockMap.areas == null)
        {
            Debug.Log("Level Contains NO Portals");
        }
        else
        {
            for (int i = 0, n = surfaceMap.blockMap.areas.Count; i < n; ++i)
            {
                if (surfaceMap.blockMap.areas[i] != null && surfaceMap.blockMap.areas[i].portal != null)
                {
                    // Bits the portal itself restricts are removed, so only the other RestrictAll
                    // bits can fail the test; a portal with no restriction is tested against all
                    // of them.
                    BlockMap.EBlockFlag blockFlags =
                        (BlockMap.EBlockFlag.RestrictAll & ~surfaceMap.blockMap.areas[i].portal.movementRestriction);

                    BlockMap.EBlockFlag infBlock =
                        blockFlags & (~BlockMap.EBlockFlag.AllowVTOLsHalf & ~BlockMap.EBlockFlag.AllowVTOLsOnly);

                    BlockMap.EBlockFlag vehBlock =
                        blockFlags & (~BlockMap.EBlockFlag.RestrictAllInfantry);

                    // IsBLockFree is called only when the remaining mask has bits; a portal that
                    // already carries every tested bit skips that class.
                    if (infBlock != 0 && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, infantryTestSize, infBlock))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Infantry!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, infantryTestSize);
                        errors = true;
                    }

                    if (vehBlock != 0 && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, vehicleTestSize, vehBlock))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Vehicles!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, vehicleTestSize);
                        errors = true;
                    }
                }
            }

            // Destroy all portal props and collect their portals
            List<ServerPortal> destroyedPortals = new List<ServerPortal>();
            // The validation changes the running level: every prop with a portal is destroyed
            // through its Destroy interaction and stays destroyed after the check.
            for (int i = 0, n = surfaceMap.propMap.props.Count; i < n; ++i)
            {
                if (surfaceMap.propMap.props[i].portal)
                {
                    surfaceMap.propMap.props[i].ExecuteInteraction(PropInteraction.Destroy, Vector3.zero, 0f);
                    destroyedPortals.Add(surfaceMap.propMap.props[i].serverPortal);
                }
            }

            // Repeat level data test with destroyed portals
            for (int i = 0, n = surfaceMap.blockMap.areas.Count; i < n; ++i)
            {
                if (surfaceMap.blockMap.areas[i] != null && destroyedPortals.Contains(surfaceMap.blockMap.areas[i].portal))
                {
                    BlockMap.EBlockFlag blockFlags =
                        (BlockMap.EBlockFlag.RestrictAll & ~surfaceMap.blockMap.areas[i].portal.movementRestriction);

                    BlockMap.EBlockFlag infBlock =
                        blockFlags & (~BlockMap.EBlockFlag.AllowVTOLsHalf & ~BlockMap.EBlockFlag.AllowVTOLsOnly);

                    BlockMap.EBlockFlag vehBlock =
                        blockFlags & (~BlockMap.EBlockFlag.RestrictAllInfantry);

                    if (infBlock != 0 && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, infantryTestSize, infBlock))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Infantry!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, infantryTestSize);
                        errors = true;
                    }

                    if (vehBlock != 0 && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, vehicleTestSize, vehBlock))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Vehicles!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, vehicleTestSize);
                        errors = true;
                    }
                }
            }
        }

        if (errors)
        {
            Debug.LogError("PORTAL ERRORS DETECTED");
            Debug.LogError("I AM DEEPLY DISAPPOINTED BY YOUR PERFORMANCE, " + System.Environment.UserName);
            Debug.LogError("TRY HARDER NEXT TIME");
            Debug.LogError(">>>>> Portal Validation Completed With Errors <<<<<");
        }
        else
        {
            Debug.Log("NO ERRORS FOUND");
            Debug.Log("WELL DONE, " + System.Environment.UserName);
            Debug.Log("HAVE A NICE DAY");
            Debug.Log(">>>>> Portal Validation Completed Successfully <<<<<");
        }

        // The block map texture is built while the debug marks are set, then the marks are cleared
        // so they remain only in the picture.
        GenerateBlockMapDebugTexture();
        surfaceMap.blockMap.ClearDebugBlocks();
    }

    /// <summary>
    /// Stamps every Unit's footprint into the block map with AllowShipsOnly so BlockWithUnits shows
    /// units in that flag's colour; ShowTerrainDebug removes the stamps right after building the
    /// texture.
    /// </summary>
    private void AddUnitBlockDebugs()
    {
        Unit[] units = GameObject.FindObjectsOfType<Unit>();

        var blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        for (int i = 0; i < units.Length; i++)
        {
            blockmap.MarkBlockmap(units[i].transform.position, units[i].prototype.unitSize, BlockMap.EBlockFlag.AllowShipsOnly);
        }
    }

    /// <summary>
    /// Unmarks a fixed footprint of 8 around each unit position with the same flag.
    /// </summary>
    private void ClearUnitBlockDebugs()
    {
        Unit[] units = GameObject.FindObjectsOfType<Unit>();

        var blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        for (int i = 0; i < units.Length; i++)
        {
            blockmap.UnmarkBlockmap(units[i].transform.position, 8f, BlockMap.EBlockFlag.AllowShipsOnly);
        }
    }

    /// <summary>
    /// Rebuilds only when the mode changed since the last build, except BlockWithUnits and
    /// ValidatePortals, which depend on current units and level state and rebuild on every call.
    /// The prop-grid refresh request and the show or hide of debugger children run on every call,
    /// including None.
    /// </summary>
    private void ShowTerrainDebug(TerrainDebugMode mode)
    {
        if (mode != TerrainDebugMode.None)
        {
            if (lastCalculatedDebugMode != mode || mode == TerrainDebugMode.BlockWithUnits || mode == TerrainDebugMode.ValidatePortals)
            {
                if (debugMaterialClone == null)
                {
                    // Cloned once so assigning debugTexture leaves the shared debugMaterial asset
                    // untouched.
                    debugMaterialClone = new Material(debugMaterial);
                }

                // Regenerate mesh on first use or when switching to or from the vis map
                bool lastCalcMapShadingType = (lastCalculatedDebugMode == TerrainDebugMode.VisMap);
                bool currMapShadingType = (mode == TerrainDebugMode.VisMap);
                if (lastCalculatedDebugMode == TerrainDebugMode.None || lastCalcMapShadingType != currMapShadingType)
                {
                    GenerateSurfaceMapDebugMesh(false);
                }

                // Immediately add units to blockmap
                if (mode == TerrainDebugMode.BlockWithUnits)
                {
                    AddUnitBlockDebugs();
                }

                // Generate requested debug textures
                if (mode == TerrainDebugMode.Surface)
                {
                    GenerateSurfaceMapDebugTexture();
                }
                else if (mode == TerrainDebugMode.PropGrid)
                {
                    GeneratePropGridDebugTexture();
                }
                else if (mode == TerrainDebugMode.VisMap)
                {
                    GenerateVisHeightMapDebugTexture();
                }
                else if (mode == TerrainDebugMode.AreaMap)
                {
                    GenerateAreaMapDebugTexture(false);
                }
                else if (mode == TerrainDebugMode.PortalAreaMap)
                {
                    GenerateAreaMapDebugTexture(true);
                }
                else if (mode == TerrainDebugMode.ValidatePortals)
                {
                    GeneratePortalValidationDebugTexture();
                }
                else
                {
                    GenerateBlockMapDebugTexture();
                }

                // Clear unit overlaps from blockmap
                if (mode == TerrainDebugMode.BlockWithUnits)
                {
                    ClearUnitBlockDebugs();
                }

                // Every mode writes debugTexture, so the clone picks up whichever texture was just
                // built.
                debugMaterialClone.mainTexture = debugTexture;

                lastCalculatedDebugMode = mode;
            }
        }

        // Request propmap to update all props on request only
        if (mode == TerrainDebugMode.PropGrid)
        {
            // Prop map redraw requests follow the same runtime-or-asset choice as
            // RequestPropUpdate.
            if (Application.isPlaying)
            {
                if (surfaceMap)
                    surfaceMap.propMap.RequestUpdateAll();
            }
            else
            {
                if (surfaceMapAsset)
                    surfaceMapAsset.propMap.RequestUpdateAll();
            }
        }

        // Show or hide all terrain debuggers
        for (int i = transform.childCount - 1; i >= 0; --i)
        {
            if (transform.GetChild(i).gameObject.GetComponent<TerrainDebugger>())
            {
                // With mode None the debugger tiles are only deactivated, not destroyed, so
                // switching back on reuses them.
                transform.GetChild(i).gameObject.SetActive(mode != TerrainDebugMode.None);
            }
        }
    }

    /// <summary>
    /// Walks children backwards because DestroyImmediate removes them at once and would shift later
    /// indices.
    /// </summary>
    private void ClearTerrainDebuggers()
    {
        // Destroy all terrain debuggers
        for (int i = transform.childCount - 1; i >= 0; --i)
        {
            if (transform.GetChild(i).gameObject.GetComponent<TerrainDebugger>())
            {
                DestroyImmediate(transform.GetChild(i).gameObject);
            }
        }
    }

    /// <summary>
    /// Splits the map into 128-unit tiles, each a hidden, unsaved child with its own height mesh
    /// over the matching UV sub-rectangle of the debug texture. Example: a 2048-unit map gives a 16
    /// × 16 grid, 256 tiles of 129 × 129 vertices, each covering 1/16 of the texture in U and V.
    /// The bias lifts tiles 0.1 above the heights, or 0.5 in vis-height mode; width past the last
    /// full tile gets no tile.
    /// </summary>
    public void GenerateSurfaceMapDebugMesh(bool visHeight)
    {
        ClearTerrainDebuggers();

        int tileWidth = 128;
        int meshGridWidth = mapWidth / tileWidth;
        for (int x = 0; x < meshGridWidth; ++x)
        {
            for (int z = 0; z < meshGridWidth; ++z)
            {
                // x selects the tile row and z the column here, matching the UV rectangle built
                // below.
                int originX = z * tileWidth;
                int originY = x * tileWidth;

                GameObject tileObj = new GameObject();
                tileObj.AddComponent<TerrainDebugger>();
                tileObj.transform.parent = transform;

                tileObj.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                MeshFilter meshFilter = tileObj.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = tileObj.AddComponent<MeshRenderer>();

                Vector2 minUV = new Vector2((float)z / meshGridWidth, (float)x / meshGridWidth);
                float tileUV = 1f / meshGridWidth;
                Rect uvRect = new Rect(minUV.x, minUV.y, tileUV, tileUV);

                Mesh mesh = CreateHeightMesh(originX, originY, tileWidth, tileWidth, !visHeight ? 0.1f : 0.5f, uvRect, visHeight);

                meshFilter.mesh = mesh;
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.sharedMaterial = debugMaterialClone;
            }
        }
    }

    /// <summary>
    /// Hides the terrain's heightmap drawing and covers the ground with one shared flat 128 × 128
    /// grid mesh placed as tiles. One material is built per control texture, each carrying up to
    /// four splat layers, and the mesh gets one submesh per material with identical triangles, so
    /// every material draws the full tile. Example: 8 proxies and 2 control textures give a
    /// base-pass material with layers 0 to 3 and an add-pass material with layers 4 to 7.
    /// </summary>
    private void ReplaceTerrainWithMeshes()
    {
        Shader.SetGlobalTexture("_TerrainHeightMap", terrainHeightMapAsset);
        terrain.drawHeightmap = false;

        int n = alphamapTextureAssets.Count;
        Material[] materials = new Material[n];

        // Set up materials
        for (int i = 0; i < n; ++i)
        {
            Material mat = new Material(i != 0 ? terrainAddPassShader : terrainBasePassShader);
            mat.EnableKeyword("_TERRAIN_COMPUTED_PARAMATERS");

            for (int j = 0; j < 4; ++j)
            {
                // Stops when the proxies run out, so the last material can hold fewer than four
                // layers.
                if (i * 4 + j >= splatPrototypeProxies.Count)
                    break;

                var proto = splatPrototypeProxies[i * 4 + j];

                // Tiling is over the whole map: on 2048 units a 15-unit tile size repeats the
                // texture about 136.53 times; the offset is expressed in tile units.
                Vector2 scale = new Vector2(mapWidth / proto.tileSize.x, mapWidth / proto.tileSize.y);
                Vector2 offset = new Vector2(proto.tileOffset.x / proto.tileSize.x, proto.tileOffset.y / proto.tileSize.y);

                mat.SetTexture("_Splat" + j, proto.texture);
                mat.SetTextureScale("_Splat" + j, scale);
                mat.SetTextureOffset("_Splat" + j, offset);

                if (proto.normalMap)
                {
                    // The keyword applies to the whole material once any of its layers has a
                    // normal map.
                    mat.EnableKeyword("_TERRAIN_NORMAL_MAP");
                    mat.SetTexture("_Normal" + j, proto.normalMap);
                }

                mat.SetColor("_Specular" + j, proto.specular);
                mat.SetFloat("_Smoothness" + j, proto.smoothness);
            }
            
            // Control texture i pairs with layers i*4 to i*4+3 of this material.
            mat.SetTexture("_Control", alphamapTextureAssets[i]);

            materials[i] = mat;
        }

        int meshGridWidth = mapWidth / 128;
        Mesh groundMesh = new Mesh();

        int batchSize = 128;
        // 129 × 129 = 16641 vertices and 128 × 128 × 2 triangles, which stays under the 16-bit
        // index limit.
        int vertexAmount = (batchSize + 1) * (batchSize + 1);
        int indicesAmount = batchSize * batchSize * 6;
        Vector3[] vertices = new Vector3[vertexAmount];
        int[] quadIndices = new int[indicesAmount];

        // X axis first
        int v = 0;
        for (int z = 0; z <= batchSize; ++z)
        {
            for (int x = 0; x <= batchSize; ++x)
            {
                // Vertices are in local tile units from 0 to 128 on x and z at height 0; tile
                // placement moves them into world space.
                vertices[v] = new Vector3(x, 0, z);
                ++v;
            }
        }

        int index = 0;
        int stride = batchSize + 1;
        for (int z = 0; z < batchSize; z++)
        {
            for (int x = 0; x < batchSize; x++)
            {
                // Each quad uses vertex v, the one a row above (v + stride) and their right
                // neighbours, split along the diagonal from v to v + stride + 1.
                v = z * stride + x;
                quadIndices[index++] = v;
                quadIndices[index++] = v + stride;
                quadIndices[index++] = v + stride + 1;

                quadIndices[index++] = v;
                quadIndices[index++] = v + stride + 1;
                quadIndices[index++] = v + 1;
            }
        }

        groundMesh.vertices = vertices;

        // With no control textures the mesh still gets triangles, but the tiles receive an empty
        // material array.
        if (n > 0)
        {
            groundMesh.subMeshCount = n;
            for (int i = 0; i < n; ++i)
            {
                groundMesh.SetTriangles(quadIndices, i);
            }
        }
        else
        {
            groundMesh.triangles = quadIndices;
        }

        // Uploaded while keeping the CPU copy readable.
        groundMesh.UploadMeshData(false);

        groundMesh.name = "Terrain mesh (flat)";
        // All vertices sit at y = 0, so the bounds are set by hand: centre (64, 0, 64) and size
        // (128, 64, 128) give each tile a vertical extent of 32 above and below zero.
        groundMesh.bounds = new Bounds(new Vector3(batchSize * 0.5f, 0, batchSize * 0.5f), new Vector3(batchSize, batchSize * 0.5f, batchSize));

        for (int z = 0; z < meshGridWidth; ++z)
        {
            for (int x = 0; x < meshGridWidth; ++x)
            {
                int originX = x * batchSize;
                int originY = z * batchSize;

                GameObject tileObj = new GameObject("Terrain tile " + x + " " + z);
                // Tiles start at the map's minimum corner: with mapWidth 2048, tile (0, 0) sits at
                // (-1024, 0, -1024) and tile (15, 15) at (896, 0, 896).
                tileObj.transform.position = new Vector3(originX - mapWidth / 2, 0, originY - mapWidth / 2);

                MeshFilter meshFilter = tileObj.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = tileObj.AddComponent<MeshRenderer>();
                // All tiles share one mesh and one material array, so a change to either shows on
                // every tile.
                meshFilter.sharedMesh = groundMesh;
                meshRenderer.sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Builds a (sizeX + 1) × (sizeY + 1) grid mesh whose heights come from the terrain height map,
    /// or from the visibility map when visHeight is set, with normals sampled from the terrain and
    /// UVs spread linearly over uvRect. When submeshes is above zero the same triangle list goes to
    /// every submesh. The mesh is uploaded and stays readable.
    /// </summary>
    internal Mesh CreateHeightMesh(int originX, int originY, int sizeX, int sizeY, float bias, Rect uvRect, bool visHeight = false, int submeshes = 0)
    {
        Mesh mesh = new Mesh();

        int vertexAmount = (sizeX + 1) * (sizeY + 1);
        int indicesAmount = sizeX * sizeY * 6;
        Vector3[] vertices = new Vector3[vertexAmount];
        Vector3[] normals = new Vector3[vertexAmount];
        Vector2[] uvs = new Vector2[vertexAmount];
        int[] quadIndices = new int[indicesAmount];

        // X axis first
        int v = 0;

        float uvStep_x = uvRect.width / sizeX;
        float uvStep_y = uvRect.height / sizeY;

        // Generate vertices (regular/vis shaded), normals, uvs
        if (visHeight)
        {
            GenerateVisHeightMeshVertices(originX, originY, sizeX, sizeY, bias, vertices);
        }
        else
        {
            GenerateHeightMeshVertices(originX, originY, sizeX, sizeY, bias, vertices);
        }
        for (int z = 0; z <= sizeX; ++z)
        {
            for (int x = 0; x <= sizeY; ++x)
            {
                // Normals are sampled at the rounded vertex position, shifted by the terrain
                // position in SampleVertexNormalByGridIndex.
                normals[v] = SampleVertexNormalByGridIndex((int)Mathf.Round(vertices[v].x), (int)Mathf.Round(vertices[v].z));
                uvs[v] = new Vector2(uvRect.x + uvStep_x * x, uvRect.y + uvStep_y * z);
                ++v;
            }
        }

        // Generate mesh indices
        int index = 0;
        // Same two-triangle split per quad as ReplaceTerrainWithMeshes, with stride sizeX + 1.
        int stride = sizeX + 1;
        for (int x = 0; x < sizeX; x++)
        {
            for (int z = 0; z < sizeY; z++)
            {
                v = x * stride + z;
                quadIndices[index++] = v;
                quadIndices[index++] = v + stride;
                quadIndices[index++] = v + stride + 1;

                quadIndices[index++] = v;
                quadIndices[index++] = v + stride + 1;
                quadIndices[index++] = v + 1;
            }
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;

        if (submeshes > 0)
        {
            mesh.subMeshCount = submeshes;
            for (int i = 0; i < submeshes; ++i)
            {
                mesh.SetTriangles(quadIndices, i);
            }
        }
        else
        {
            mesh.triangles = quadIndices;
        }

        mesh.normals = normals;
        Utils.CalculateMeshTangents(mesh);

        mesh.UploadMeshData(false);
        return mesh;
    }

    /// <summary>
    /// Vertices are laid out row by row in z with x fastest, in world coordinates centred on the
    /// map. Example: originX 128 and x 0 on a 2048 map give world x -896 and read heightmap column
    /// 128. The heightmap row stride is heightMapWidth, so origin plus size must stay inside the
    /// heightmap.
    /// </summary>
    private void GenerateHeightMeshVertices(int originX, int originY, int sizeX, int sizeY, float bias, Vector3[] vertices)
    {
        int vertexIndex = 0;
        var heightmapSet = Application.isPlaying ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap;
        for (int z = 0; z <= sizeY; ++z)
        {
            for (int x = 0; x <= sizeX; ++x)
            {
                vertices[vertexIndex] = new Vector3(x + originX - mapWidth / 2, heightmapSet[x + originX + (z + originY) * heightMapWidth] + bias, z + originY - mapWidth / 2);
                ++vertexIndex;
            }
        }
    }

    /// <summary>
    /// Uses the visibility value plus bias as the vertex height, capped at 30, except that a stored
    /// 100 falls back to the terrain height plus bias; vertices whose visibility index is outside
    /// the map get height 0.
    /// </summary>
    private void GenerateVisHeightMeshVertices(int originX, int originY, int sizeX, int sizeY, float bias, Vector3[] vertices)
    {
        int vertexIndex = 0;
        var heightmapSet = Application.isPlaying ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap;
        var visHeightMapSet = Application.isPlaying ? surfaceMap.visHeightMap : surfaceMapAsset.visHeightMap;
        for (int z = 0; z <= sizeY; ++z)
        {
            for (int x = 0; x <= sizeX; ++x)
            {
                // Indexes the visibility map with its own width after rounding (x - 0.5);
                // Mathf.RoundToInt rounds halves to even, so 0.5 gives 0, 1.5 gives 2 and 2.5
                // gives 2.
                int visIndex = Mathf.RoundToInt(x + originX - 0.5f) + Mathf.RoundToInt(z + originY - 0.5f) * MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth;
                int heightMapIndex = x + originX + (z + originY) * heightMapWidth;

                float yOffset = 0f;
                if (visIndex >= 0 && visIndex < MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize)
                    yOffset = visHeightMapSet[visIndex] != 100 ? Mathf.Min(visHeightMapSet[visIndex] + bias, 30f) : heightmapSet[heightMapIndex] + bias;

                vertices[vertexIndex] = new Vector3(x + originX - mapWidth / 2, yOffset, z + originY - mapWidth / 2);
                ++vertexIndex;
            }
        }
    }

    /// <summary>
    /// Truncates toward zero after scaling, so points just past the negative edge still land in
    /// cell 0: with scale 2 and bias 2048, x = -1024.2 gives -0.4, truncated to 0, and counts as
    /// inside. Inside example: x = 10.3 gives 2068.6, cell 2068.
    /// </summary>
    internal bool WorldToSurface(Vector3 pos, out int x, out int y)
    {
        x = (int)(pos.x * surfaceMapScale + surfaceMapBias);
        y = (int)(pos.z * surfaceMapScale + surfaceMapBias);

        return (x >= 0 && y >= 0 && x < surfaceMapWidth && y < surfaceMapWidth);
    }

    /// <summary>
    /// Same mapping for the effect map, whose width is the terrain's alphamap resolution.
    /// </summary>
    internal bool WorldToEffectMap(Vector3 pos, out int x, out int y)
    {
        x = (int)(pos.x * effectMapScale + effectMapBias);
        y = (int)(pos.z * effectMapScale + effectMapBias);

        return (x >= 0 && y >= 0 && x < effectMapWidth && y < effectMapWidth);
    }

    /// <summary>
    /// Inverse of WorldToSurface for a cell's lower corner: with scale 2 and bias 2048, cell 2068
    /// maps back to 10.
    /// </summary>
    internal Vec2 SurfaceToWorld(int x, int y)
    {
        Vec2 v;
        v.x = ((float)x - surfaceMapBias) / surfaceMapScale;
        v.z = ((float)y - surfaceMapBias) / surfaceMapScale;
        return v;
    }

    /// <summary>
    /// Same result as SurfaceToWorld for a flat index: with 4096 cells over 2048 units, index 10 ×
    /// 4096 + 20 gives x = (20 / 4096 - 0.5) × 2048 = -1014 and z = -1019.
    /// </summary>
    internal Vec2 SurfaceIndexToWorld(int idx)
    {
        Vec2 v;
        v.x = ((float)(idx % surfaceMapWidth) / (float)surfaceMapWidth - 0.5f) * (float)mapWidth;
        v.z = ((float)(idx / surfaceMapWidth) / (float)surfaceMapWidth - 0.5f) * (float)mapWidth;
        return v;
    }

    /// <summary>
    /// Truncates, so distances shorter than one cell give 0: 0.4 units at scale 2 is 0.8, returned
    /// as 0.
    /// </summary>
    internal int ScaleToSurface(float d)
    {
        return (int)(d * surfaceMapScale);
    }

    /// <summary>
    /// Reads the static surfaceMapAsset, not the runtime map, so trampled cells keep their original
    /// density here. Coordinates are not bounds-checked, so callers pass valid surface cells.
    /// </summary>
    internal bool IsHeavyDensity(int x, int y)
    {
        if (isNavalLevel)
            return false;

        SurfaceTypes.TerrainType tt = surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return tt == SurfaceTypes.TerrainType.DenseVegetation || tt == SurfaceTypes.TerrainType.DenseRuin;
    }

    /// <summary>
    /// Same source, same naval rule and same lack of bounds checks as IsHeavyDensity; the
    /// light-density decision is left to TerrainTypeHelper.
    /// </summary>
    internal bool IsLightDensity(int x, int y)
    {
        if (isNavalLevel)
            return false;

        SurfaceTypes.TerrainType tt = surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return TerrainTypeHelper.IsLightDensity(tt);
    }

    /// <summary>
    /// Off the surface map nothing is walkable; before InitSurfaceTypes has run everything is.
    /// Otherwise a cell is walkable when its movement flags share no bit with referenceFlags.
    /// </summary>
    internal bool IsSurfaceWalkable(UnityEngine.Vector3 position, BlockMap.EBlockFlag referenceFlags)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return false;
        }
        // editor
        if (surfaceTypes == null)
        {
            return true;
        }

        return ((surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].movementFlags & referenceFlags) == 0);
    }

    /// <summary>
    /// Off-map positions get the default field surface instead of failing; runtime picks between
    /// the live map and the stored asset.
    /// </summary>
    internal SurfaceTypes.SurfaceType GetSurfaceInfo(UnityEngine.Vector3 position, bool runtime = true)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return SurfaceTypes.instance.field;
        }
        return runtime ? SurfaceTypes.instance.surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]] : SurfaceTypes.instance.surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]];
    }

    /// <summary>
    /// These water tests go through GetSurfaceInfo, so off-map positions are judged as the field
    /// surface.
    /// </summary>
    internal bool IsWater(UnityEngine.Vector3 pos, bool runtime = true)
    {
        return TerrainTypeHelper.IsWater(GetSurfaceInfo(pos, runtime).terrain);
    }

    internal bool IsDeepWater(UnityEngine.Vector3 pos, bool runtime = true)
    {
        return TerrainTypeHelper.IsDeepWater(GetSurfaceInfo(pos, runtime).terrain);
    }

    internal bool IsOcean(UnityEngine.Vector3 pos, bool runtime = true)
    {
        return TerrainTypeHelper.IsOcean(GetSurfaceInfo(pos, runtime).terrain);
    }

    /// <summary>
    /// Off-map positions return (1, 0, 0, 0), the same colour the palette gives Default layers.
    /// </summary>
    internal Color32 GetSurfaceEffectMix(UnityEngine.Vector3 position)
    {
        int x;
        int y;
        if (!WorldToEffectMap(position, out x, out y))
        {
            return new Color(1, 0, 0, 0);
        }

        return GetSurfaceEffectMix(x, y);
    }

    /// <summary>
    /// The effect map stores four bytes per cell, row-major with effectMapWidth as stride, so cell
    /// (x, y) starts at byte (y × width + x) × 4. Example: width 1024, cell (3, 2) reads bytes 8204
    /// to 8207. Without an effect map the error is logged on every call and the default colour
    /// returned.
    /// </summary>
    internal Color32 GetSurfaceEffectMix(int x, int y)
    {
        if (effectMapAsset != null && effectMapAsset.effectMap != null)
        {
            byte a = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4];
            byte b = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 1];
            byte c = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 2];
            byte d = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 3];

            return new Color32(a, b, c, d);
        }

        Debug.LogError("No effectmap generated for this scene, please regenerate terrain!");
        return new Color(1, 0, 0, 0);
    }

    /// <summary>
    /// Off map the speed is unchanged (multiplier 1); otherwise the factor comes from a table
    /// indexed by terrain type, then locomotion type.
    /// </summary>
    internal float GetSpeedMultiplier(UnityEngine.Vector3 position, LocomotionType locomotion)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return 1f;
        }

        SurfaceTypes.TerrainType t = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;

        return GameParams.UnitParams.speedMultipliersArray[(int)t][(int)locomotion];
    }

    /// <summary>
    /// Returns -1 off map. Camouflage swaps the actual terrain for LightVegetation before the
    /// lookup, so a camouflaged unit gets that terrain's range wherever it stands.
    /// </summary>
    internal float GetDetectionRange(UnityEngine.Vector3 position, DetectionType detection, bool hasCamouflage)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return -1f;
        }

        SurfaceTypes.TerrainType t = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;

        if (hasCamouflage)
            t = SurfaceTypes.TerrainType.LightVegetation;

        return GameParams.UnitParams.detectionRangesArray[(int)t][(int)detection];
    }

    /// <summary>
    /// Off map the reduction is 0; the resistance skill adds a second per-terrain value on top of
    /// the base one.
    /// </summary>
    internal int GetSurfaceDamageReduction(UnityEngine.Vector3 position, bool hasResistanceSkill)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return 0;
        }

        SurfaceTypes.TerrainType t = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;

        int reduction = GameParams.UnitParams.surfaceDamageReductionsArray[(int)t];
        if (hasResistanceSkill)
            reduction += GameParams.UnitParams.resistanceSurfaceDamageReductionsArray[(int)t];

        return reduction;
    }

    /// <summary>
    /// Off map the terrain counts as Field, matching GetSurfaceInfo's fallback.
    /// </summary>
    internal SurfaceTypes.TerrainType GetTerrainType(UnityEngine.Vector3 position)
    {
        int x;
        int y;
        if (!WorldToSurface(position, out x, out y))
        {
            return SurfaceTypes.TerrainType.Field;
        }
        SurfaceTypes.TerrainType terrainType = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return terrainType;
    }

    /// <summary>
    /// Spawns a crack decal under the temporary object store; Init receives a uniform size of
    /// radius × 0.18, so radius 10 gives 1.8 on each axis.
    /// </summary>
    internal void AddIceCrack(UnityEngine.Vector3 position, float radius)
    {
        if (!enableIce)
            return;

        GameObject iceCrack = Object.Instantiate(iceCrackAplhaDecalPrefab);
        iceCrack.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        iceCrack.transform.position = position;

        IceCrackAlphaDecal iceCrackAlphaDecal = iceCrack.GetComponent<IceCrackAlphaDecal>();
        iceCrackAlphaDecal.Init(radius * 0.18f * Vector3.one, false);
    }

    /// <summary>
    /// Until ClientUpdate has built the runtime height map texture once, an OnHeightMapUpdatedEvent
    /// is queued on every server update.
    /// </summary>
    internal void ServerUpdate()
    {
        if (!heightMapInitialized)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnHeightMapUpdatedEvent());
        }
    }

    /// <summary>
    /// Client frame work: prop map update (with debug drawing while the PropGrid overlay is on),
    /// one-time creation of the ghost block map, advancing fallen and burning trees, ice crack
    /// rendering and the height map texture rebuild. Both tree lists are walked backwards because
    /// finished entries are removed in place.
    /// </summary>
    internal void ClientUpdate()
    {
        if (Application.isPlaying)
        {
            if (surfaceMap)
                surfaceMap.propMap.ClientUpdate(debugMode == TerrainDebugMode.PropGrid);

            if (blockMapForGhost == null && surfaceTypes != null)
            {
                blockMapForGhost = CreateBlockmap(true);
            }
        }

        for (int i = fallenTrees.Count - 1; i >= 0; --i)
        {
            if (fallenTrees[i].Update())
                fallenTrees.RemoveAt(i);
        }

        for (int i = burningTrees.Count - 1; i >= 0; --i)
        {
            if (burningTrees[i].Update())
            {
                // A finished burn moves the Tree to burntTrees, which keeps BurnTree from lighting
                // it again.
                burntTrees.Add(burningTrees[i].tree);
                burningTrees.RemoveAt(i);
            }
        }


        if (enableIce)
        {
            profileRenderIceCracks.Begin();
            RenderIceCracks();
            profileRenderIceCracks.End();
        }

        if (heightMapUpdated)
        {
            UpdateRuntimeHeightMapTexture(surfaceMap.terrainHeightMap, ref heightMapRuntime, "_HeightMap");
            heightMapUpdated = false;
            // Setting this stops ServerUpdate from queuing further OnHeightMapUpdatedEvent
            // instances.
            heightMapInitialized = true;
        }

        // Cleared at the end of every client update so the next frame starts with it false.
        Grass.frustumsUpdatedThisFrame = false;
    }

    /// <summary>
    /// Renders into iceCrackMap without clearing, as left by PrepareIce; ClientUpdate calls it only
    /// when ice is enabled.
    /// </summary>
    private void RenderIceCracks()
    {
        if (!Application.isPlaying)
            return;

        iceCrackAlphaCamera.Render();
    }

    /// <summary>
    /// Picks the runtime map in Play mode and the asset otherwise; a missing map makes the request
    /// do nothing.
    /// </summary>
    internal void RequestPropUpdate(PropObject prop)
    {
        // Allow request in editmode
        if (Application.isPlaying)
        {
            if (surfaceMap)
                surfaceMap.propMap.RequestUpdate(prop);
        }
        else
        {
            if (surfaceMapAsset)
                surfaceMapAsset.propMap.RequestUpdate(prop);
        }
    }

    /// <summary>
    /// Uses the runtime map when surfaceMap is set and the asset's heights otherwise, so sampling
    /// also works when only the asset is available.
    /// </summary>
    public float SampleHeight(Vec2 pos)
    {
        return SampleHeight(pos, surfaceMap ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap);
    }

    /// <summary>
    /// Perlin noise scaled by the cell's surface type: position times noiseTiling picks the sample,
    /// and the result, roughly 0 to 1, is multiplied by noiseStrength. Reads the runtime surface
    /// map.
    /// </summary>
    public float SampleHeightNoise(Vec2 pos)
    {
        SurfaceTypes.SurfaceType surfaceInfo = GetSurfaceInfo(pos, true);

        Vec2 noisePos = pos * surfaceInfo.noiseTiling;

        float result = Mathf.PerlinNoise(noisePos.x, noisePos.z) * surfaceInfo.noiseStrength;

        return result;
    }

    public float SampleWaterHeight(Vec2 pos)
    {
        return SampleHeight(pos, surfaceMap ? surfaceMap.waterHeightMap : surfaceMapAsset.waterHeightMap);
    }

    /// <summary>
    /// Bilinear blend of the four heightmap samples around pos. Positions outside the sampled area
    /// return 0, including the last row and column, which keeps s + heightMapWidth + 1 in range;
    /// heightMapWidth / 2 is integer division, 1024 for 2049. Example with 2049 samples on 2048
    /// units: pos.x = 0.5 maps to 1024.5, floor 1024, tx 0.5, so with ty 0 the height is the mean
    /// of columns 1024 and 1025.
    /// </summary>
    private float SampleHeight(Vec2 pos, float[] heightMap)
    {
        float x = (pos.x) * heightMapScale + heightMapWidth / 2;
        float z = (pos.z) * heightMapScale + heightMapWidth / 2;

        // Should we ask for height outside the terrain?
        if (x < 0.0f || z < 0.0f || x >= heightMapWidth - 1 || z >= heightMapWidth - 1)
        {
            return 0f;
        }

        int floorX = Mathf.FloorToInt(x);
        int floorY = Mathf.FloorToInt(z);

        float tx = (float)(x - floorX);
        float ty = (float)(z - floorY);

        // Find heights
        // http://answers.unity3d.com/answers/198003/view.html
        int s = floorX + floorY * heightMapWidth;

        float h = heightMap[s] * (1f - tx) * (1f - ty) + heightMap[s + 1] * tx * (1f - ty) +
                                heightMap[s + heightMapWidth] * (1f - tx) * ty + heightMap[s + heightMapWidth + 1] * tx * ty;

        return h;
    }

    /// <summary>
    /// Samples the height at (x, z) and at the four axis neighbours one unit away, crosses each
    /// adjacent pair of edge vectors and averages the four unit normals. On flat ground each cross
    /// product is (0, 1, 0), so the result points straight up.
    /// </summary>
    private Vector3 SampleVertexNormal(int x, int z)
    {
        Vector3 p = new Vector3(x, 0f, z);
        p.y = SampleHeight(p);

        Vector3 pXmY = p - new Vector3(1f, 0f, 0f);
        pXmY.y = SampleHeight(pXmY);
        Vector3 pZmY = p - new Vector3(0f, 0f, 1f);
        pZmY.y = SampleHeight(pZmY);
        Vector3 pXpY = p + new Vector3(1f, 0f, 0f);
        pXpY.y = SampleHeight(pXpY);
        Vector3 pZpY = p + new Vector3(0f, 0f, 1f);
        pZpY.y = SampleHeight(pZpY);

        Vector3 n0 = Vector3.Cross(pZmY - p, pXmY - p).normalized;
        Vector3 n1 = Vector3.Cross(pXpY - p, pZmY - p).normalized;
        Vector3 n2 = Vector3.Cross(pZpY - p, pXpY - p).normalized;
        Vector3 n3 = Vector3.Cross(pXmY - p, pZpY - p).normalized;
        return (n0 + n1 + n2 + n3).normalized;
    }

    /// <summary>
    /// Shifts the grid coordinates by the active terrain's position and truncates back to integers
    /// before sampling.
    /// </summary>
    private Vector3 SampleVertexNormalByGridIndex(int x, int z)
    {
        Vector3 terrainPos = Terrain.activeTerrain.GetPosition();
        Vector3 pos = terrainPos + new Vector3(x, 0f, z);

        return SampleVertexNormal((int)pos.x, (int)pos.z);
    }

    /// <summary>
    /// Blends the normals at the four integer corners around p bilinearly; when p.x is whole, floor
    /// and ceiling match and the x weight p.x - xl is 0.
    /// </summary>
    internal Vector3 SampleNormal(Vec2 p)
    {
        int xl = Mathf.FloorToInt(p.x);
        int yl = Mathf.FloorToInt(p.z);
        Vector3 n00 = SampleVertexNormal(xl, yl);
        int xh = Mathf.CeilToInt(p.x);
        int yl2 = Mathf.FloorToInt(p.z);
        Vector3 n10 = SampleVertexNormal(xh, yl2);
        int xl3 = Mathf.FloorToInt(p.x);
        int yh = Mathf.CeilToInt(p.z);
        Vector3 n01 = SampleVertexNormal(xl3, yh);
        int xh2 = Mathf.CeilToInt(p.x);
        int yh2 = Mathf.CeilToInt(p.z);
        Vector3 n11 = SampleVertexNormal(xh2, yh2);
        Vector3 nA = Vector3.Lerp(n00, n10, p.x - xl);
        Vector3 nB = Vector3.Lerp(n01, n11, p.x - xl3);
        return Vector3.Lerp(nA, nB, p.z - yl);
    }

    /// <summary>
    /// The static helpers go through the singleton; this one adds SampleHeightNoise to the
    /// interpolated ground height.
    /// </summary>
    internal static Vector3 AlignToGroundWithNoise(Vec2 pos, float bias = 0f)
    {
        float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos) + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeightNoise(pos);
        return new Vector3(pos.x, terrainHeight + bias, pos.z);
    }

    internal static Vector3 AlignToGround(Vec2 pos, float bias = 0f)
    {
        float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
        return new Vector3(pos.x, terrainHeight + bias, pos.z);
    }

    internal static Vector3 AlignToWater(Vec2 pos, float bias = 0f)
    {
        float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
        return new Vector3(pos.x, waterHeight + bias, pos.z);
    }

    /// <summary>
    /// Takes the higher of ground and static water height, so a point over water sits on its
    /// surface.
    /// </summary>
    internal static Vector3 AlignToGroundOrWater(Vec2 pos, float bias = 0f)
    {
        float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
        float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);

        return new Vector3(pos.x, Mathf.Max(terrainHeight, waterHeight) + bias, pos.z);
    }

    /// <summary>
    /// Ocean terrain uses the animated wave height with wave scale 1, other water the static water
    /// map, everything else the ground; each case adds its own extra bias to the shared one.
    /// </summary>
    internal static Vector3 AlignToSurface(Vec2 pos, SurfaceTypes.TerrainType tt, float bias = 0f, float groundBias = 0f, float waterBias = 0f, float oceanBias = 0f)
    {
        if (TerrainTypeHelper.IsOcean(tt))
            return AlignToWaterWithWaves(pos, 1f, bias + oceanBias);
        
        else if (TerrainTypeHelper.IsWater(tt))
            return AlignToWater(pos, bias + waterBias);
        
        return AlignToGround(pos, bias + groundBias);
    }

    /// <summary>
    /// Wave time is frameCount × serverFrameTime, taken from the game frame counter rather than
    /// wall time; without an Ocean the static water height is used.
    /// </summary>
    internal static Vector3 AlignToWaterWithWaves(Vec2 pos, float waveScale = 1f, float bias = 0f)
    {
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean)
        {
            float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
            float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean.SampleHeight(pos, terrainHeight, MonoBehaviourSingleton<GameLogic>.instance.frameCount * GameLogic.serverFrameTime, waveScale);
            return new Vector3(pos.x, waterHeight + bias, pos.z);
        }

        return AlignToWater(pos, bias);
    }

    internal static float GetHeight(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
    }

    internal static float GetHeightWithNoise(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos) + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeightNoise(pos);
    }

    internal static float GetWaterHeight(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
    }

    internal static float GetWaterHeightWithWaves(Vector3 pos, float waveScale = 1f)
    {
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean)
        {
            float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
            return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean.SampleHeight(pos, terrainHeight, MonoBehaviourSingleton<GameLogic>.instance.frameCount * GameLogic.serverFrameTime, waveScale);
        }
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
    }

    /// <summary>
    /// Higher of ground and static water height, without waves.
    /// </summary>
    internal static float GetSurfaceHeight(Vector3 pos)
    {
        return Mathf.Max(GetHeight(pos), GetWaterHeight(pos));
    }

    internal static float GetSurfaceHeightWithNoise(Vector3 pos)
    {
        return Mathf.Max(GetHeightWithNoise(pos), GetWaterHeight(pos));
    }

    /// <summary>
    /// Returns the runtime surface's terrain type and outputs the ground height and the wave-aware
    /// water height for the same point.
    /// </summary>
    internal static SurfaceTypes.TerrainType GetSurfaceInfo(Vec2 pos, out float terrainHeight, out float waterheight)
    {
        SurfaceTypes.SurfaceType surfaceInfo = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(pos, true);
        terrainHeight = GetHeight(pos);
        waterheight = GetWaterHeightWithWaves(pos);

        return surfaceInfo.terrain;
    }

    /// <summary>
    /// Open interval: a point exactly on the edge, ±mapWidth / 2, counts as off the map.
    /// </summary>
    internal bool IsPositionOnMap(Vector3 pos)
    {
        float extent = mapWidth * 0.5f;
        return (-extent < pos.x && pos.x < extent) && (-extent < pos.z && pos.z < extent);
    }

    /// <summary>
    /// Tree grid cells are 2 units wide, counted from the map's minimum corner. Example with
    /// mapWidth 2048: a tree at x = -1000 goes to column floor(24 / 2) = 12. Trees outside the grid
    /// are not registered and are never trampled.
    /// </summary>
    internal void AddTrampleableTree(Tree tree)
    {
        int half = (mapWidth / 2);
        int _x = Mathf.FloorToInt((tree.transform.position.x + half) / 2f);
        int _y = Mathf.FloorToInt((tree.transform.position.z + half) / 2f);

        // ignore trees completely off terrain
        if (_x < 0 || _x >= treeGridWidth || _y < 0 || _y >= treeGridWidth)
        {
            return;
        }

        trees[_y * treeGridWidth + _x].objectTrees.Add(tree);
    }

    /// <summary>
    /// Forwards to each registered Grass whose patch asset allows trampling; the list is fixed at
    /// InitTrample time.
    /// </summary>
    internal void TrampleGrasses(Vector3 pos, Vector3 forward, float radius, float maxTrampleValue, bool impact = false)
    {
        foreach (Grass grass in grasses)
        {
            if (grass.grassPatchAsset.isTrampleable)
                grass.Trample(pos, forward, radius, maxTrampleValue, impact);
        }
    }

    /// <summary>
    /// Skips everything when pos is more than radius above the ground. Detail grass is trampled
    /// only at vegetation behaviour detail 2 or higher, and trees only when affectTrees is set,
    /// with fire off.
    /// </summary>
    internal void Trample(Vector3 pos, float radius, bool affectTrees, float impact = 0f, bool heavy = true)
    {
        profileTrample.Begin();

        // don't trample anything above or below a certain height
        if (pos.y > SampleHeight(pos) + radius)
        {
            profileTrample.End();
            return;
        }

        if (GraphicsSettings.vegetationBehaviourDetail >= 2)
        {
            profileTrampleDetails.Begin();
            TrampleDetails(pos, radius);
            profileTrampleDetails.End();
        }

        if (affectTrees)
        {
            profileTrampleTrees.Begin();
            TrampleTrees(pos, radius, impact, heavy, false);
            profileTrampleTrees.End();
        }

        profileTrample.End();
    }

    /// <summary>
    /// Clears detail grass within 0.75 × radius on every detail layer, then smooths the cleared
    /// area with a 3 × 3 box filter so the edge fades. Example: detailWidth 1024 on a 2048 map
    /// gives 0.5 cells per unit; radius 4 becomes 1.5 cells, pos.x 0 maps to cell 512 and size 2,
    /// so cells 510 to 513 are tested inside a 6-cell window read from 509.
    /// </summary>
    internal void TrampleDetails(Vector3 pos, float radius)
    {
        float unitsToCell = terrainData.detailWidth / (float)mapWidth;
        radius *= 0.75f * unitsToCell;
        float x = (pos.x * unitsToCell) + terrainData.detailWidth / 2;
        float z = (pos.z * unitsToCell) + terrainData.detailHeight / 2;

        int size = Mathf.CeilToInt(radius);
        int xBase = (Mathf.FloorToInt(x) - size);
        int zBase = Mathf.FloorToInt(z) - size;

        size *= 2;

        // don't trample at the very edge because filtergrid would error
        if (xBase - 1 < 0 || xBase + size + 1 >= terrainData.detailWidth || zBase - 1 < 0 || zBase + size + 1 >= terrainData.detailHeight)
        {
            // The window read is one cell wider on each side than the tested square, and the check
            // keeps that whole window inside the detail grid, so positions near the edge are not
            // trampled at all.
            return;
        }

        Vec2 toPos;
        toPos.x = toPos.z = 0;

        float radiusSqr = radius * radius;

        // Reused across layers; every entry is overwritten before it is read.
        int[,] filteredAreas = new int[size, size];
        bool trampledSomething = false;

        // for each layer..
        for (int i = 0, n = terrainData.detailPrototypes.Length; i < n; ++i)
        {
            // decode
            profileTrampleDetailsGetDetailLayer.Begin();

            int[,] viewData = terrainData.GetDetailLayer(xBase - 1, zBase - 1, size + 2, size + 2, i);

            profileTrampleDetailsGetDetailLayer.End();

            // set all visibilities in range = 0
            for (int zd = 0; zd < size; ++zd)
            {
                for (int xd = 0; xd < size; ++xd)
                {
                    toPos.x = (xBase + xd) - x;
                    toPos.z = (zBase + zd) - z;

                    float dist2 = toPos.sqrMagnitude;

                    // within radius -> set to 0
                    if (dist2 < radiusSqr)
                    {
                        // Records whether a cleared cell had grass. The flag is not reset per
                        // layer, so after the first layer with cleared grass every later layer is
                        // filtered and written back too.
                        trampledSomething = trampledSomething || viewData[zd + 1, xd + 1] != 0;
                        viewData[zd + 1, xd + 1] = 0;
                    }
                }
            }

            if (!trampledSomething)
            {
                continue;
            }

            // Average filter to smooth transitions
            profileTrampleDetailsFilterCalculation.Begin();

            // Results go to filteredAreas first so the filter reads only unfiltered values, and
            // the uncleared border averages surrounding grass into the edge. Integer division
            // rounds down: eight neighbours of 9 and a cleared centre sum to 72, giving 8.
            for (int xd = 0; xd < size; ++xd)
            {
                for (int zd = 0; zd < size; ++zd)
                {
                    int sum = 0;

                    for (int oz = -1; oz <= 1; ++oz)
                    {
                        for (int ox = -1; ox <= 1; ++ox)
                        {
                            sum += viewData[zd + 1 + oz, xd + 1 + ox];
                        }
                    }

                    sum /= 9;
                    filteredAreas[xd, zd] = sum;
                }
            }

            profileTrampleDetailsFilterCalculation.End();

            // filteredAreas is indexed [x, z] while viewData is [z, x], so the copy swaps the
            // indices back.
            for (int zd = 0; zd < size; ++zd)
            {
                for (int xd = 0; xd < size; ++xd)
                {
                    viewData[zd + 1, xd + 1] = filteredAreas[xd, zd];
                }
            }

            profileTrampleDetailsSetDetailLayer.Begin();

            // Writes the whole window back, untouched border included, at the origin it was read
            // from.
            terrainData.SetDetailLayer(xBase - 1, zBase - 1, i, viewData);

            profileTrampleDetailsSetDetailLayer.End();
        }
    }

    /// <summary>
    /// Searches the tree cells around pos and knocks down or burns each tree within radius that
    /// CanTrample allows. Terrain tree instances are hidden by zeroing their scale and replaced by
    /// spawned Tree objects, which are handled in place afterwards. Without fire, settled bent
    /// trees in range are shaken; with fire, fallen trees in range are set burning. With impact
    /// above 0 each candidate passes through WillImpactTrample, so outer trees survive more often.
    /// </summary>
    internal void TrampleTrees(Vector3 pos, float radius, float impact, bool heavy, bool fire)
    {
        if (isNavalLevel)
            return;

        float radiusSqr = radius * radius;

        int half = (mapWidth / 2);
        // Cells are 2 units, so the search reaches ceil(radius / 2) cells each way: radius 5 gives
        // size 3 and a 6 × 6 block from the centre cell minus 3 to plus 2.
        int size = Mathf.CeilToInt(radius / 2f);
        int xBase = (Mathf.FloorToInt((pos.x + half) / 2f) - size);
        int zBase = (Mathf.FloorToInt((pos.z + half) / 2f) - size);

        // Get full tree area
        // centerd on the grid
        size *= 2;

        Vec2 toPos;
        toPos.x = toPos.z = 0f;

        for (int x = 0; x < size; ++x)
        {
            for (int z = 0; z < size; ++z)
            {
                int index = (zBase + z) * treeGridWidth + xBase + x;

                // stay within bounds
                if (index < 0 || index >= trees.Length)
                    continue;

                // ground tree
                for (int j = 0, n = trees[index].trees.Count; j < n; ++j)
                {
                    int treeIndex = trees[index].trees[j];
                    TreeInstance originalTree = terrainData.GetTreeInstance(treeIndex);
                    int prototypeIndex = originalTree.prototypeIndex;
                    GameObject prototype = terrainData.treePrototypes[prototypeIndex].prefab;
                    Tree treeComponenent = prototype.GetComponent<Tree>();

                    // Every terrain tree prototype must carry a Tree component; a missing one
                    // throws with the prototype's name.
                    if (treeComponenent == null)
                        throw new System.NullReferenceException("No tree script on tree prototype " + prototype.name);

                    if (!CanTrample(treeComponenent, heavy, fire))
                        continue;

                    // Instance positions are normalized 0 to 1 across the terrain; this converts
                    // them to world x and z centred on the map.
                    toPos.x = originalTree.position.x * mapWidth - half;
                    toPos.z = originalTree.position.z * mapWidth - half;

                    float dist = (toPos - (Vec2)pos).magnitude;

                    if (dist < radius)
                    {
                        if (impact > 0)
                        {
                            if (!WillImpactTrample(dist, radius))
                                continue;
                        }

                        // only instantiate each tree once..
                        if (originalTree.heightScale > 0f)
                        {
                            Vector3 originalTreeScale = new Vector3(originalTree.widthScale, originalTree.heightScale, originalTree.widthScale);

                            // remove from terrain
                            originalTree.heightScale = 0f;
                            // Zero scale hides the instance and is the marker the check above
                            // reads, so each terrain tree is spawned at most once; the original
                            // scale is kept for the spawned copy.
                            originalTree.widthScale = 0f;
                            terrainData.SetTreeInstance(treeIndex, originalTree);

                            // check the prototype is valid
                            if (prototypeIndex >= 0 && prototypeIndex < terrainData.treePrototypes.Length && terrainData.treePrototypes[prototypeIndex].prefab)
                            {
                                Quaternion rotation = Quaternion.Euler(0f, originalTree.rotation * Mathf.Rad2Deg, 0f);
                                Vector3 treePosition = (Vector3)toPos;
                                // Instance height is normalized too; scaling by the terrain height
                                // and adding the terrain's Y gives the world height.
                                treePosition.y = (originalTree.position.y * terrainData.heightmapScale.y) + terrain.transform.position.y;

                                // create tree upright
                                Tree treeObject = InstantiateTree(prototype, treePosition, rotation, originalTreeScale);
                                if (treeObject)
                                {
                                    if (fire)
                                    {
                                        // The newly spawned burning tree joins objectTrees so
                                        // later passes treat it like a scene tree.
                                        if (BurnTree(treeObject))
                                        {
                                            trees[index].objectTrees.Add(treeObject);
                                        }
                                    }
                                    else
                                    {
                                        // Trampled terrain trees go to the cell's fallenTrees, and
                                        // Bend falls also to bentTrees for later shaking.
                                        FallCategory fallCategory = GetFallCategory(toPos, impact);
                                        FallenTree fallenTree = SetupAsFallenTree(treeObject, pos, fallCategory);
                                        trees[index].fallenTrees.Add(fallenTree);
                                        if (fallCategory == FallCategory.Bend)
                                        {
                                            trees[index].bentTrees.Add(fallenTree);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // object tree
                for (int j = trees[index].objectTrees.Count - 1; j >= 0; --j)
                {
                    // Walked backwards because a knocked-down tree is removed from objectTrees in
                    // place.
                    Tree tree = trees[index].objectTrees[j];

                    if (!CanTrample(tree, heavy, fire))
                        continue;

                    toPos = tree.transform.position;
                    float dist = (toPos - (Vec2)pos).magnitude;

                    if (dist < radius)
                    {
                        if (impact > 0)
                        {
                            if (!WillImpactTrample(dist, radius))
                                continue;
                        }

                        if (fire)
                        {
                            // Burning leaves the tree in objectTrees, so a later non-fire trample
                            // still considers it.
                            BurnTree(tree);
                        }
                        else
                        {
                            trees[index].objectTrees.RemoveAt(j);
                            FallCategory fallCategory = GetFallCategory(toPos, impact);
                            FallenTree fallenTree = SetupAsFallenTree(tree, pos, fallCategory);
                            trees[index].fallenTrees.Add(fallenTree);
                            if (fallCategory == FallCategory.Bend)
                            {
                                trees[index].bentTrees.Add(fallenTree);
                            }
                        }
                    }
                }

                // fallen trees - mark all in aoe if fire
                if (fire)
                {
                    for (int j = trees[index].fallenTrees.Count - 1; j >= 0; --j)
                    {
                        Tree tree = trees[index].fallenTrees[j].tree;
                        toPos = tree.transform.position;
                        float dist = (toPos - (Vec2)pos).magnitude;

                        if (dist < radius)
                        {
                            BurnTree(tree);
                        }
                    }
                }
                else // fallen bent trees - shake
                {
                    for (int j = trees[index].bentTrees.Count - 1; j >= 0; --j)
                    {
                        FallenTree fallenTree = trees[index].bentTrees[j];

                        // check in case fallen tree got destroyed from fire and not yet updated bent list
                        if (fallenTree == null)
                        {
                            trees[index].bentTrees.RemoveAt(j);
                        }
                        else
                        {
                            // Trees still in motion are skipped; a settled bent tree in range is
                            // shaken and, when AddImpact accepts it, goes back on the global
                            // update list.
                            if (fallenTree.isActive)
                                continue;

                            toPos = fallenTree.tree.transform.position;
                            float sqrDist = (toPos - (Vec2)pos).sqrMagnitude;
                            if (sqrDist < radiusSqr)
                            {
                                if (fallenTree.AddImpact(toPos - (Vec2)pos, FallCategory.Shake))
                                {
                                    fallenTrees.Add(fallenTree);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// With fire every tree qualifies. Without fire a tree must fall for the vehicle class in
    /// question: interactionWithHeavyVehicle when heavy, interactionWithLightVehicle otherwise.
    /// </summary>
    private bool CanTrample(Tree tree, bool heavy, bool fire)
    {
        // if fire enabled any non-burnt tree can trample others
        if (MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled && !fire
            && tree.trampleProperties.interactionWithLightVehicle != Tree.TrampleProperties.Interaction.Fall
            && tree.trampleProperties.interactionWithHeavyVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            return false;
        }

        if (!heavy && !fire && tree.trampleProperties.interactionWithLightVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            return false;
        }

        if (heavy && !fire && tree.trampleProperties.interactionWithHeavyVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Trees within 30% of the radius always fall; beyond that the chance of staying up rises
    /// linearly to 1 at the edge. Example: distance 6.5 of radius 10 is 0.65, remapped to (0.65 -
    /// 0.3) / 0.7 = 0.5, a 50% chance of not falling.
    /// </summary>
    private bool WillImpactTrample(float distance, float radius)
    {
        // percentage of distance from centre = increasing chance of NOT falling
        float nonFallChancePercentage = distance / radius;

        // base chance of fall even in central blast
        float baseChance = 0.3f;
        if (nonFallChancePercentage > baseChance)
        {
            nonFallChancePercentage = (nonFallChancePercentage - baseChance) / (1f - baseChance);

            if (Random.Range(0f, 1f) < nonFallChancePercentage)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Without impact the fall is RunOver; with impact, trees on DenseVegetation bend and all
    /// others get Impact.
    /// </summary>
    private FallCategory GetFallCategory(Vec2 treePos, float impact)
    {
        FallCategory fallCategory = FallCategory.RunOver;

        if (impact > 0)
        {
            fallCategory = (GetTerrainType(treePos) != SurfaceTypes.TerrainType.DenseVegetation) ? FallCategory.Impact : FallCategory.Bend;
        }

        return fallCategory;
    }

    /// <summary>
    /// Spawned trees are parented under the game's temporary object store; the result is null when
    /// the prefab has no Tree component, which the caller checks.
    /// </summary>
    private Tree InstantiateTree(GameObject prefab, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        GameObject go = Instantiate<GameObject>(prefab, position, rotation);
        go.transform.localScale = scale;
        go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;

        return go.GetComponent<Tree>();
    }

    /// <summary>
    /// A tree already burning or burnt falls as pre-burnt. The new FallenTree joins the global
    /// update list and the tree is unmarked from the runtime block map.
    /// </summary>
    private FallenTree SetupAsFallenTree(Tree tree, Vector3 tramplePos, FallCategory fall)
    {
        bool preBurnt = (burntTrees.Contains(tree) || burningTrees.FindIndex(bt => bt.tree == tree) >= 0);
        FallenTree fallenTree = new FallenTree(tree, (tree.transform.position - tramplePos), fall, preBurnt);
        fallenTrees.Add(fallenTree);

        surfaceMap.blockMap.UnmarkTreeOnBlockmap(tree);
        return fallenTree;
    }

    /// <summary>
    /// Starts burning only a tree that is neither burnt nor already burning; the return value tells
    /// callers whether it started, so bookkeeping happens once.
    /// </summary>
    public bool BurnTree(Tree tree)
    {
        if (!burntTrees.Contains(tree) && burningTrees.FindIndex((bt) => { return bt.tree == tree; }) == -1)
        {
            burningTrees.Add(new BurningTree(tree));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the terrain's tree prototypes and instances and flushes the active terrain so the
    /// change shows at once.
    /// </summary>
    internal void SetTrees(TreePrototype[] treePrototypes, TreeInstance[] treeInstances)
    {
        terrainData.treePrototypes = treePrototypes;
        terrainData.treeInstances = treeInstances;

        Terrain.activeTerrain.Flush();
    }

    /// <summary>
    /// Incremented at the start of each ServerTrample and IntersectObstacles call, so every
    /// interaction from one call carries the same id and the next call gets a new one.
    /// </summary>
    int interactionID = 0;
    /// <summary>
    /// Equals √2 ≈ 1.414 and is added to the radius when deciding which cells to skip.
    /// </summary>
    static readonly float gridExtent = 2f * Mathf.Sqrt(2f) * 0.5f;

    /// <summary>
    /// Applies an area interaction to props and units in the prop map cells around info.position,
    /// then, when the source is near the ground, changes the surface under it: impacts and ice
    /// breakers use the break table and also record and announce ice trampling, while other classes
    /// change the surface only when fire is enabled. skipThisUnit and skipThisProp exclude the
    /// sender.
    /// </summary>
    internal void ServerTrample(InteractionInfo info, ServerUnit skipThisUnit = null, PropObject skipThisProp = null, bool forceNoSound = false)
    {
        PropMap propMap = surfaceMap.propMap;

        // Get propmap affected area
        Utils.Coordinates min = propMap.PosToCoordinates(info.position);
        // Example: radius 10 gives size 5, so 10 × 10 cells from the centre minus 5 are visited,
        // and cells farther than (10 + 1.414)² ≈ 130.3 squared units from the source are skipped.
        int size = Mathf.CeilToInt(info.radius * 0.5f);
        int xBase = min.x - size;
        int zBase = min.y - size;

        // Now uniform grid = always even
        size *= 2;

        // Check sphere intersects the map
        if (xBase <= 0 || xBase + size >= propMap.gridWidth || zBase <= 0 || zBase + size >= propMap.gridWidth)
        {
            // Areas touching or crossing a prop map edge, xBase of exactly 0 included, are dropped
            // entirely, props and surface alike.
            return;
        }

        interactionID++;

        float skipSqr = info.radius + gridExtent;
        skipSqr *= skipSqr;

        // For all grid cells affected, search for equal or nested grids to do interaction with
        for (int x = 0; x < size; ++x)
        {
            for (int z = 0; z < size; ++z)
            {
                int index = (zBase + z) * propMap.gridWidth + xBase + x;
                Vec2 cellPos = propMap.GridToPos(new Utils.Coordinates() { x = xBase + x, y = zBase + z });

                // Skip tiles that are completely outside of shockwave radius
                float sqrDst = ((Vec2)info.position - cellPos).sqrMagnitude;
                if (sqrDst > skipSqr)
                    continue;

                // Interact with objects in this cell
                for (int h = 0, n = surfaceMap.propMap.propMap[index].propIndices.Count; h < n; ++h)
                {
                    PropObject prop = surfaceMap.propMap.props[surfaceMap.propMap.propMap[index].propIndices[h]];

                    // Skip sender prop
                    if (prop == skipThisProp)
                        continue;

                    // Props with a prototype get the area interaction directly; props without one
                    // forward to their unit when it is set and is not the skipped one.
                    if (prop.prototype != null)
                    {
                        prop.AreaInteract(interactionID, info.interactionClass, info.position, info.radius, info.damage);
                    }
                    else
                    {
                        if (prop.unit != null && prop.unit != skipThisUnit)
                        {
                            prop.unit.AreaInteract(interactionID, info);
                        }
                    }
                }
            }
        }

        // Trample surface but only if position is somewhat near ground
        float distFromGround = Mathf.Abs(info.position.y - AlignToGround(info.position, 0f).y);
        // Near means within twice the radius vertically: radius 3 allows up to 6 units above or
        // below the ground height.
        if (distFromGround > info.radius * 2f)
            return;

        // Actually trample the ground
        // If impact or iceBreaker, always trample surface

        if (info.interactionClass == PropInteractionClass.Impact || info.interactionClass == PropInteractionClass.IceBreaker)
        {
            // Breaking is requested here, but ServerTrampleSurface still uses the trample table
            // while fire is enabled.
            ServerTrampleSurface(info.position, info.radius, true);

            if (enableIce)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceTrampledEvent(info.position, info.radius * 1f, info.interactionClass == PropInteractionClass.Impact, forceNoSound));
                // Each impact or ice-breaker trample on an ice level is kept in iceTrampleEvents
                // so TrampleIceAfterLoad can replay it; entries are only ever added here.
                iceTrampleEvents.Add(new IceTrampleEvent() { position = info.position, radius = info.radius, impact = info.interactionClass == PropInteractionClass.Impact });
            }
        }
        else if (MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled)
        {
            // Non-impact classes change the surface only on fire-enabled levels, and then with the
            // trample table.
            ServerTrampleSurface(info.position, info.radius, false);
        }
    }

    internal struct IceTrampleEvent
    {
        public Vector3 position;
        public float radius;
        public bool impact;
    }

    internal List<IceTrampleEvent> iceTrampleEvents = new List<IceTrampleEvent>();

    /// <summary>
    /// Replays every recorded ice trample, breaking the surface again and re-sending
    /// OnIceTrampledEvent with the last argument true, the slot ServerTrample fills with
    /// forceNoSound.
    /// </summary>
    internal void TrampleIceAfterLoad()
    {
        foreach (var ite in iceTrampleEvents)
        {
            ServerTrampleSurface(ite.position, ite.radius, true);
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceTrampledEvent(ite.position, ite.radius * 1f, ite.impact, true));
        }
    }

    /// <summary>
    /// Cuts a hole in each Ice whose area contains the position, so overlapping ice objects each
    /// get one.
    /// </summary>
    internal void CreateHoleOnIce(Vector3 position, float radius, bool impact, bool forceNoSound = false)
    {
        if (!enableIce || ices == null)
            return;

        foreach (var ice in ices)
        {
            if (ice.IsPositionOnIce(position, true))
            {
                ice.CreateHole(position, radius, impact, forceNoSound);
            }
        }
    }

    /// <summary>
    /// Area variant: each Ice whose bounds overlap the rectangle receives the same point list and
    /// radius.
    /// </summary>
    internal void CreateAreaHoleOnIce(Rect area, List<Vec2> points, float radius)
    {
        if (!enableIce || ices == null)
            return;

        foreach (var ice in ices)
        {
            if (ice.IsOverlappingIce(area))
            {
                ice.CreateHoleInArea(area, points, radius);
            }
        }
    }

    /// <summary>
    /// Replaces substitutable surface cells inside a circle around pos and adds the new surface's
    /// movement flags to the matching block map cell. Example with scale 2: radius 3 gives size 6,
    /// a 12 × 12 square from the centre cell minus 6, of which cells whose corner lies within 3
    /// world units change. The break table applies only when breakSubstitution is set and fire is
    /// off.
    /// </summary>
    internal void ServerTrampleSurface(Vector3 pos, float radius, bool breakSubstitution)
    {
        // Stay within surfacemap
        int x;
        int y;
        if (!WorldToSurface(pos, out x, out y))
        {
            return;
        }

        // Affected area
        int size = ScaleToSurface(radius);
        int xBase = x - size;
        int yBase = y - size;

        // Now uniform grid = always even
        size *= 2;

        float sqrRadius = radius * radius;

        bool substituted = false;
        byte[] substitution = breakSubstitution && !MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled ? surfaceBreakSubstitution : surfaceTrampleSubstitution;

        for (int i = 0; i < size; ++i)
        {
            for (int j = 0; j < size; ++j)
            {
                // Only the centre cell is known to be inside the map. Cells past an edge are
                // skipped so they neither wrap rows nor go past the array.
                if (xBase + i < 0 || xBase + i >= surfaceMapWidth || yBase + j < 0 || yBase + j >= surfaceMapWidth)
                    continue;
                int index = (yBase + j) * surfaceMapWidth + xBase + i;

                // Check if surface is substitutable
                SurfaceTypes.TerrainType terrain = surfaceTypes[surfaceMap.surfaceMap[index]].terrain;
                // The tables have 34 entries and are indexed by the terrain type's numeric value.
                byte sub = substitution[(byte)terrain];

                // 255 = no change allowed
                if (sub == INVALID_SURFACE_SUBSTITUTION)
                    continue;

                // SurfaceMap data coordinate -> to world coordinate
                Vec2 surfaceMapPos = SurfaceToWorld(xBase + i, yBase + j);

                // Check if within circular (sphere inside cube) region
                float sqrDist = (surfaceMapPos - (Vec2)pos).sqrMagnitude;

                // In the circular region, do subtistuting
                if (sqrDist <= sqrRadius)
                {
                    // Substitution = OK
                    surfaceMap.surfaceMap[index] = sub;
                    // The surface cell index doubles as the block map index, so both maps must
                    // share one width; the OR only adds restrictions and never lifts an existing
                    // one.
                    surfaceMap.blockMap.map[index] |= SurfaceTypes.instance.surfaceTypes[sub].movementFlags;

                    substituted = true;
                }
            }
        }

        if (substituted)
        {
            // Wake all units up for paths to refresh
            UnitGrid.Enumerator iter = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(pos, radius);
            // Only units near pos with a server model are kicked, and only when at least one cell
            // changed.
            while (iter.MoveNext())
            {
                if (iter.unit.serverModel != null)
                    iter.unit.serverModel.KickSuspension();
            }
        }
    }

    /// <summary>
    /// Both tables are filled in InitSurfaceTypes; before that every entry is 0, which would
    /// substitute surface index 0.
    /// </summary>
    const byte INVALID_SURFACE_SUBSTITUTION = 255;
    private byte[] surfaceTrampleSubstitution = new byte[34];
    private byte[] surfaceBreakSubstitution = new byte[34];

    [System.FlagsAttribute]
    internal enum IntersectOptions
    {
        None = 0,
        LineOfSight = 1 << 0,
        Impact = 1 << 1,
    }

    /// <summary>
    /// Collects hits of the segment p1 to p2 against units and props in every prop map cell of the
    /// axis-aligned box spanned by the endpoint cells, not only cells on the line. Units are
    /// skipped when they ignore default hits or appear in skipTheseUnits; in line-of-sight mode
    /// only props whose obstruction mode includes line of sight are tested. Hits are appended to
    /// the caller's list in scan order.
    /// </summary>
    internal void IntersectObstacles(Vector3 p1, Vector3 p2, IntersectOptions ops, List<GameLogic.IntersectHit> hits, ServerUnit[] skipTheseUnits)
    {
        bool los = Utils.HasFlag(ops, IntersectOptions.LineOfSight);

        PropMap propMap = surfaceMap.propMap;
        Utils.Coordinates c1 = propMap.PosToCoordinates(p1);
        Utils.Coordinates c2 = propMap.PosToCoordinates(p2);
        interactionID++;

        int x1;
        int x2;
        if (c1.x > c2.x)
        {
            x1 = c2.x;
            x2 = c1.x;
        }
        else
        {
            x1 = c1.x;
            x2 = c2.x;
        }

        int y1;
        int y2;
        if (c1.y > c2.y)
        {
            y1 = c2.y;
            y2 = c1.y;
        }
        else
        {
            y1 = c1.y;
            y2 = c2.y;
        }

        // Example: endpoints in cells (5, 9) and (8, 7) give x 5 to 8 and y 7 to 9, twelve cells.
        for (int x = x1; x <= x2; x++)
        {
            for (int y = y1; y <= y2; y++)
            {
                PropGrid grid = surfaceMap.propMap.GetCell(x, y);
                Vector3 intersection;
                if (grid == null)
                {
                    continue;
                }
                for (int i = 0, n = grid.propIndices.Count; i < n; ++i)
                {
                    PropObject prop = surfaceMap.propMap.props[grid.propIndices[i]];

                    if (prop.unit != null)
                    {
                        if (prop.unit.IgnoreHits(ServerUnit.HitFlags.Default))
                            continue;
                        if (skipTheseUnits != null && System.Array.IndexOf(skipTheseUnits, prop.unit) >= 0)
                            continue;
                        if (prop.unit.IntersectLine(interactionID, p1, p2, out intersection))
                        {
                            hits.Add(new GameLogic.IntersectHit() { hitPoint = intersection, hitUnit = prop.unit });
                        }
                    }
                    else if (prop.prototype != null)
                    {
                        if (los && prop.prototype.obstructionMode != VisualObstructionMode.LineOfSight && prop.prototype.obstructionMode != VisualObstructionMode.HeightMapAndLineOfSight)
                            continue;
                        if (prop.IntersectLine(interactionID, p1, p2, out intersection))
                        {
                            hits.Add(new GameLogic.IntersectHit() { hitPoint = intersection, propObject = prop });
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Client-frame profiler sections for ice crack rendering and the trample paths.
    /// </summary>
    private static Profiler.Section profileRenderIceCracks = new Profiler.Section("TerrainManager.RenderIceCracks", Profiler.Frame.Client);
    private static Profiler.Section profileTrample = new Profiler.Section("TerrainManager.Trample", Profiler.Frame.Client);
    private static Profiler.Section profileTrampleDetails = new Profiler.Section("TerrainManager.TrampleDetails", Profiler.Frame.Client);
    private static Profiler.Section profileTrampleTrees = new Profiler.Section("TerrainManager.TrampleTrees", Profiler.Frame.Client);
    private static Profiler.Section profileTrampleDetailsGetDetailLayer = new Profiler.Section("TerrainManager.TrampleDetails/GetDetailLayer", Profiler.Frame.Client);
    private static Profiler.Section profileTrampleDetailsFilterCalculation = new Profiler.Section("TerrainManager.TrampleDetails/FilterCalculation", Profiler.Frame.Client);
    private static Profiler.Section profileTrampleDetailsSetDetailLayer = new Profiler.Section("TerrainManager.TrampleDetails/SetDetailLayer", Profiler.Frame.Client);
}
