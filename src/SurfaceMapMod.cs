/*
 * Asset that holds a copy of a SurfaceMap's surface, height, vis, block and prop data, and can
 * convert it back. CopyFrom fills this object from a SurfaceMap, and CloneToGame builds a new
 * SurfaceMap from this one. In both directions the arrays are reallocated to the source sizes and
 * copied element by element, and the block and prop maps are cloned.
 */
using UnityEngine;
using System;

[Serializable]
public class SurfaceMapMod : ScriptableObject
{
    [HideInInspector()]
    public byte[] surfaceMap = null;
    [HideInInspector()]
    public float[] terrainHeightMap = null;
    [HideInInspector()]
    public float[] waterHeightMap = null;
    [HideInInspector()]
    public BlockMap blockMap = null;
    [HideInInspector()]
    public float[] visHeightMap = null;
    [HideInInspector()]
    public float[] visDensityMap = null;
    [HideInInspector()]
    public PropMap propMap = null;

    /// <summary>
    /// Replaces every array with a new zeroed one and creates a fresh PropMap; blockMap is left as
    /// it was.
    /// </summary>
    public void Init(int surfaceMapSize, int heightMapSize, int visMapSize)
    {
        surfaceMap = new byte[surfaceMapSize];
        terrainHeightMap = new float[heightMapSize];
        waterHeightMap = new float[heightMapSize];
        visHeightMap = new float[visMapSize]; // vis map
        visDensityMap = new float[visMapSize]; // vis map
        propMap = new PropMap();
        propMap.Init();
    }

    public void CopyFrom(SurfaceMap source)
    {
        // Water is sized from the terrain length and density from the vis length, so CopyTo throws
        // if a source water or density array is longer than those.
        Init(source.surfaceMap.Length, source.terrainHeightMap.Length, source.visHeightMap.Length);
        source.surfaceMap.CopyTo(surfaceMap, 0);
        source.terrainHeightMap.CopyTo(terrainHeightMap, 0);
        source.waterHeightMap.CopyTo(waterHeightMap, 0);
        source.visHeightMap.CopyTo(visHeightMap, 0);
        source.visDensityMap.CopyTo(visDensityMap, 0);
        blockMap = source.blockMap.Clone();
        propMap = source.propMap.CloneData();
    }

    public SurfaceMap CloneToGame()
    {
        SurfaceMap clonedSurfaceMap = ScriptableObject.CreateInstance<SurfaceMap>();
        clonedSurfaceMap.Init(surfaceMap.Length, terrainHeightMap.Length, visHeightMap.Length);
        surfaceMap.CopyTo(clonedSurfaceMap.surfaceMap, 0);
        terrainHeightMap.CopyTo(clonedSurfaceMap.terrainHeightMap, 0);
        waterHeightMap.CopyTo(clonedSurfaceMap.waterHeightMap, 0);
        visHeightMap.CopyTo(clonedSurfaceMap.visHeightMap, 0);
        visDensityMap.CopyTo(clonedSurfaceMap.visDensityMap, 0);
        clonedSurfaceMap.blockMap = blockMap.Clone();
        clonedSurfaceMap.propMap = propMap.CloneData();
        return clonedSurfaceMap;
    }
}
