using System;
using System.Collections.Generic;

/// <summary>
/// One cell of the prop map: the indices of the props whose collision reaches into the cell.
/// </summary>
[Serializable]
public class PropGrid
{
	public List<int> propIndices = new List<int>();
}
