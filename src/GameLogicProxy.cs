/*
 * Spawns the GameLogic prefab as a child of this proxy, feeds it the level limits and mission
 * name, and hands the stored terrain data to its TerrainManager. Surface and effect maps are
 * converted with CloneToGame, while the height map, splat proxies and alphamaps are passed by
 * reference. Awake supplies a default playfield when no usable limits were stored.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class GameLogicProxy: AssetProxy
{
	public LevelLimits.LevelRect[] limits;

	[HideInInspector] 
	public SurfaceMapMod surfaceMapAsset;

	[HideInInspector] 
	public EffectMapAssetMod effectMapAsset;

    [HideInInspector] 
    public Texture2D terrainHeightMapAsset;

	[HideInInspector] 
	public List<TerrainManager.SplatPrototypeProxy> splatPrototypeProxies;

    [HideInInspector]
    public List<Texture2D> alphamapTextureAssets;


	private GameObject instance;

    public string missionName;

	GameLogicProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.GameData; 
	}
		
	void Awake()
	{
		// An empty array, or a first rect with minX of 0, replaces the whole array with one rect
		// from -500 to 500 on X and Z, a 1000 by 1000 area; any further rects are dropped.
		if (limits == null || limits.Length == 0 || limits [0].minX == 0) 
		{
			limits = new LevelLimits.LevelRect[1];
			limits[0] = new LevelLimits.LevelRect();
			limits [0].minX = -500;
			limits [0].maxX = 500;
			limits [0].minZ = -500;
			limits [0].maxZ = 500;
		}
	}

	public override void DestroyAssetInstance()
	{
		if (instance) 
		{
			DestroyImmediate (instance);
			instance = null;
		}
	}

	public override void CreateAssetInstance()
	{
		if (this == null)
		{
			return;
		}

		GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Scripts/GameLogic.prefab");
		if (!prefab)
		{
			Debug.Log("Could not load GameLogic.prefab");
			return;
		}

		instance = GameObject.Instantiate<GameObject>(prefab);
		if (instance)
		{
			instance.name = "GameLogic";

			GameLogic gameLogic = instance.GetComponent<GameLogic>();
			LevelLimits levelLimits = instance.GetComponent<LevelLimits> ();
			if(!gameLogic || !levelLimits)
			{
				Debug.LogError("Failed to spawn GameLogic");
			}

			// The proxy's array itself is assigned, not a copy, so both sides share the same rect
			// objects.
			levelLimits.limits = limits;

            gameLogic.InitializeMod(missionName);
			instance.AddComponent<EmptyLevelMusicContainer>();

			TerrainManager terrainManager = instance.GetComponent<TerrainManager>();
			if (terrainManager) 
			{
				// PrepareTerrain runs before the terrain assets are assigned.
				terrainManager.PrepareTerrain ();

                terrainManager.surfaceMapAsset = (surfaceMapAsset == null) ? null : surfaceMapAsset.CloneToGame();

                // Each non-null map asset is turned into its game form through CloneToGame; for
                // the effect map this is a fresh EffectMapAsset with its own byte copy, while a
                // null map stays null.
                terrainManager.effectMapAsset = (effectMapAsset == null) ? null : effectMapAsset.CloneToGame();

                terrainManager.terrainHeightMapAsset = terrainHeightMapAsset;

				terrainManager.splatPrototypeProxies = splatPrototypeProxies;

                terrainManager.alphamapTextureAssets = alphamapTextureAssets;
            }

            // Local values are saved and restored around parenting, so the prefab's own placement
            // becomes relative to the proxy.
            Vector3 p = instance.transform.localPosition;
            Quaternion q = instance.transform.localRotation;
            Vector3 s = instance.transform.localScale;

            instance.transform.parent = transform;

            instance.transform.localPosition = p;
            instance.transform.localRotation = q;
            instance.transform.localScale = s;

			SetHideFlags (instance, HideFlags.DontSave);
		}
	}

	public GameLogic GetGameLogicObject()
	{
		// Valid only after CreateAssetInstance has produced an instance; with instance null, this
		// call throws.
		return instance.GetComponent<GameLogic> ();
	}
}
