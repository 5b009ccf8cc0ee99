using System;

/// <summary>
/// The part of the level a prop changes when it is damaged or ruined: a terrain height patch per
/// destruction level, the block map cells it covers (with the surface they had before), the extra
/// movement restrictions it sets, and the visibility map cells with their intact and ruin heights.
/// </summary>
[Serializable]
public class PropDynamics
{
	[Serializable]
	public class LevelHeightMap
	{
		public float[] heightMap;
	}

	[Serializable]
	public struct VisMapCell
	{
		public int index;
		public float intactValue;
		public float ruinValue;
	}

	public LevelHeightMap[] heightMaps = new LevelHeightMap[0];
	public int heightMapMinX;
	public int heightMapMaxX;
	public int heightMapMinZ;
	public int heightMapMaxZ;

	public int[] affectedBlocks;
	public byte[] surfaceBackup;
	public Restriction[] restrictions;

	public VisMapCell[] affectedHeightmap;
}
