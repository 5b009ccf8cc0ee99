using System;

/// <summary>
/// Block map cells that a prop's state closes: the cells' indices and the flags laid on them.
/// </summary>
[Serializable]
public struct Restriction
{
	public int[] restrictions;
	public BlockMap.EBlockFlag restrictionFlags;
}
