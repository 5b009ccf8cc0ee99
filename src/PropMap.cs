using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every prop of the level with its prototype, and a grid of 2 × 2 world unit cells centred on
/// the map listing the props that reach into each cell. Props whose collision changes (damage,
/// ruin) are queued and moved to their new cells in ClientUpdate.
/// </summary>
[Serializable]
public class PropMap
{
	internal const float cellSize = 2f;

	public int gridWidth;
	public List<PropData> prototypes = new List<PropData>();
	public List<PropObject> props = new List<PropObject>();
	public PropGrid[] propMap = new PropGrid[0];

	[NonSerialized]
	private HashSet<PropObject> pendingUpdates = new HashSet<PropObject>();
	/// <summary>
	/// The cell rectangle each prop was last filed into; a prop filed before the load is looked
	/// for within registerSearchCells around its position.
	/// </summary>
	[NonSerialized]
	private Dictionary<int, int[]> registered = new Dictionary<int, int[]>();
	private const int registerSearchCells = 16;

	internal void Init()
	{
		var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		Init(terrain ? terrain.mapWidth : 0);
	}

	internal void Init(int mapWidth)
	{
		gridWidth = Mathf.Max(0, Mathf.CeilToInt(mapWidth / cellSize));
		propMap = new PropGrid[gridWidth * gridWidth];
		for (int i = 0; i < propMap.Length; ++i)
		{
			propMap[i] = new PropGrid();
		}
		props.Clear();
	}

	internal PropMap CloneData()
	{
		var clone = new PropMap();
		clone.gridWidth = gridWidth;
		clone.prototypes = new List<PropData>(prototypes);
		for (int i = 0; i < props.Count; ++i)
		{
			clone.props.Add(new PropObject(props[i]));
		}
		clone.propMap = new PropGrid[propMap.Length];
		for (int i = 0; i < propMap.Length; ++i)
		{
			clone.propMap[i] = new PropGrid { propIndices = new List<int>(propMap[i].propIndices) };
		}
		return clone;
	}

	internal Utils.Coordinates PosToCoordinates(Vector3 pos)
	{
		float half = gridWidth * cellSize * 0.5f;
		return new Utils.Coordinates { x = Mathf.FloorToInt((pos.x + half) / cellSize), y = Mathf.FloorToInt((pos.z + half) / cellSize) };
	}

	internal Kite.Vec2 GridToPos(Utils.Coordinates c)
	{
		float half = gridWidth * cellSize * 0.5f;
		return new Kite.Vec2((c.x + 0.5f) * cellSize - half, (c.y + 0.5f) * cellSize - half);
	}

	internal PropGrid GetCell(int x, int y)
	{
		if (x < 0 || y < 0 || x >= gridWidth || y >= gridWidth) return null;
		return propMap[y * gridWidth + x];
	}

	/// <summary>
	/// Links the stored props to their models in the scene (matched by position) and their
	/// prototypes, then files every prop with a prototype into the grid again.
	/// </summary>
	internal void ResolveObjects()
	{
		var models = new Dictionary<Vector3, GameObject>();
		foreach (var proxy in UnityEngine.Object.FindObjectsOfType<PropProxy>())
		{
			models[proxy.transform.position] = proxy.gameObject;
		}
		for (int i = 0; i < props.Count; ++i)
		{
			var prop = props[i];
			if (prop.protoIndex < 0 || prop.protoIndex >= prototypes.Count) continue;
			GameObject model;
			models.TryGetValue(prop.position, out model);
			prop.Startup(prototypes[prop.protoIndex], model);
			Register(i);
		}
	}

	/// <summary>
	/// Connects a structure (building, bridge) standing in the prop map to its server unit.
	/// </summary>
	internal void ResolveStructure(GameObject structure, ServerUnit unit)
	{
		Vector3 position = structure.transform.position;
		for (int i = 0; i < props.Count; ++i)
		{
			if (props[i].prototype == null && (props[i].modelObject == structure || props[i].position == position))
			{
				props[i].modelObject = structure;
				props[i].unit = unit;
			}
		}
	}

	internal void RequestUpdate(PropObject prop)
	{
		pendingUpdates.Add(prop);
	}

	internal void RequestUpdateAll()
	{
		for (int i = 0; i < props.Count; ++i)
		{
			pendingUpdates.Add(props[i]);
		}
	}

	internal void ClientUpdate(bool debug)
	{
		for (int i = 0; i < props.Count; ++i)
		{
			props[i].ClientUpdate(debug);
		}
		if (pendingUpdates.Count == 0) return;
		for (int i = 0; i < props.Count; ++i)
		{
			if (pendingUpdates.Contains(props[i]) && props[i].prototype != null) Register(i);
		}
		pendingUpdates.Clear();
	}

	/// <summary>
	/// Props (and, when structuresOnly, only those standing for a unit) near a position.
	/// </summary>
	internal List<PropObject> GetPropsAround(Vector3 position, float radius, bool structuresOnly)
	{
		var result = new List<PropObject>();
		var seen = new HashSet<int>();
		var c = PosToCoordinates(position);
		int size = Mathf.CeilToInt(radius / cellSize);
		float reach = radius + cellSize;
		for (int x = c.x - size; x <= c.x + size; ++x)
		{
			for (int y = c.y - size; y <= c.y + size; ++y)
			{
				var cell = GetCell(x, y);
				if (cell == null) continue;
				foreach (int index in cell.propIndices)
				{
					var prop = props[index];
					if (!seen.Add(index) || (structuresOnly && prop.unit == null)) continue;
					if (Kite.Vec2.Distance((Kite.Vec2)prop.position, (Kite.Vec2)position) <= reach) result.Add(prop);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Files a prop into the cells its current collision covers, or its own cell without one.
	/// </summary>
	private void Register(int index)
	{
		if (gridWidth == 0) return;
		var prop = props[index];
		int[] old;
		if (!registered.TryGetValue(index, out old))
		{
			var p = PosToCoordinates(prop.position);
			old = new int[] { p.x - registerSearchCells, p.y - registerSearchCells, p.x + registerSearchCells, p.y + registerSearchCells };
		}
		for (int x = old[0]; x <= old[2]; ++x)
		{
			for (int y = old[1]; y <= old[3]; ++y)
			{
				var cell = GetCell(x, y);
				if (cell != null) cell.propIndices.Remove(index);
			}
		}
		Vector3 min = prop.position, max = prop.position;
		if (prop.IsCurrentCollisionValid())
		{
			for (int i = 0; i < prop.currentCollision.bounds.Length; ++i)
			{
				Bounds b = prop.ConvertBoundsToWorldSpace(prop.currentCollision.bounds[i]);
				min = Vector3.Min(min, b.min);
				max = Vector3.Max(max, b.max);
			}
		}
		var c1 = PosToCoordinates(min);
		var c2 = PosToCoordinates(max);
		registered[index] = new int[] { c1.x, c1.y, c2.x, c2.y };
		for (int x = c1.x; x <= c2.x; ++x)
		{
			for (int y = c1.y; y <= c2.y; ++y)
			{
				var cell = GetCell(x, y);
				if (cell != null) cell.propIndices.Add(index);
			}
		}
	}
}
