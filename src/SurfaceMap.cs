/*
 * Holds one map's per-cell grids as a binary-serialized asset: a byte surface layer, terrain and
 * water heights, two visibility layers, a block map and a prop map. Init allocates the arrays and
 * prop map, Clone builds a deep copy through Init, and InitRuntime prepares loaded data for play.
 */
using UnityEngine;
using System;


[System.Serializable]
[PreferBinarySerialization]
public class SurfaceMap : ScriptableObject
{
	[HideInInspector]
	public byte[] surfaceMap;

	[HideInInspector]
	public float[] terrainHeightMap;
	[HideInInspector]
	public float[] waterHeightMap;

	[HideInInspector]
	public BlockMap blockMap;

	[HideInInspector]
	public float[] visHeightMap;

	[HideInInspector]
	public float[] visDensityMap;

	[HideInInspector]
	public PropMap propMap;

	
	/// <summary>
	/// Water heights share heightMapSize and visibility densities share visMapSize; blockMap is not
	/// created here and has to be assigned before Clone or InitRuntime.
	/// </summary>
	public void Init( int surfaceMapSize, int heightMapSize, int visMapSize)
	{
		surfaceMap		= new Byte[surfaceMapSize];

		terrainHeightMap	= new float[heightMapSize];
		waterHeightMap		= new float[heightMapSize];

		visHeightMap	= new float[visMapSize];
		visDensityMap	= new float[visMapSize];

		propMap = new PropMap();
		propMap.Init();
	}

	public SurfaceMap Clone()
	{
		SurfaceMap map = ScriptableObject.CreateInstance<SurfaceMap>();

		// Sizes are taken from three arrays only, so CopyTo throws if waterHeightMap or
		// visDensityMap is longer than its partner.
		map.Init(surfaceMap.Length, terrainHeightMap.Length, visHeightMap.Length);	

		surfaceMap.CopyTo(map.surfaceMap, 0);

		terrainHeightMap.CopyTo(map.terrainHeightMap, 0);
		waterHeightMap.CopyTo(map.waterHeightMap, 0);

		visHeightMap.CopyTo(map.visHeightMap, 0);
		visDensityMap.CopyTo(map.visDensityMap, 0);

		map.blockMap = blockMap.Clone();

		map.propMap = propMap.CloneData();

		return map;
	}

	public void InitRuntime()
	{
		blockMap.InitRuntime();
		propMap.ResolveObjects();
		blockMap.GenerateAreaMap();
	}
}
