using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A tab of the skirmish debug panel: a table of rows made from a row prototype, one per row id,
/// kept between refreshes and updated in place.
/// </summary>
public class SkirmishDebugTabBase : MonoBehaviour
{
	[Serializable]
	public class RowColoring
	{
		public Color selectionColor = new Color(0.2f, 0.6f, 1f, 0.5f);
	}

	public SkirmishDebugRow rowProto;
	public RowColoring rowColoring = new RowColoring();

	protected Dictionary<string, SkirmishDebugRow> rows = new Dictionary<string, SkirmishDebugRow>();
	protected SkirmishAI team1SkirmishAI;
	protected SkirmishAI team2SkirmishAI;

	protected List<Player> SelectedPlayers
	{
		get { return SkirmishDebugUI.instance.SelectedPlayers; }
	}

	public virtual void Initialize(SkirmishAI team1SkirmishAI, SkirmishAI team2SkirmishAI)
	{
		this.team1SkirmishAI = team1SkirmishAI;
		this.team2SkirmishAI = team2SkirmishAI;
		Reset();
	}

	/// <summary>
	/// With resetBefore every row is removed first and built anew.
	/// </summary>
	public virtual void Refresh(bool resetBefore = false)
	{
		if (resetBefore)
		{
			Reset();
		}
	}

	public virtual void Reset()
	{
		foreach (var row in rows.Values)
		{
			if (row != null)
			{
				Destroy(row.gameObject);
			}
		}
		rows.Clear();
	}

	/// <summary>
	/// The row of the id with the records written into it; a new id gets a copy of the prototype
	/// (the tab's own when none is given) beside it, shown.
	/// </summary>
	protected SkirmishDebugRow AddUpdateRow(string rowID, object[] records, SkirmishDebugRow proto = null)
	{
		SkirmishDebugRow row;
		if (!rows.TryGetValue(rowID, out row) || row == null)
		{
			SkirmishDebugRow source = proto ?? rowProto;
			row = Instantiate(source, source.transform.parent);
			row.gameObject.SetActive(true);
			rows[rowID] = row;
		}
		row.SetData(records);
		return row;
	}

	protected void RemoveRow(SkirmishDebugRow row)
	{
		string rowID = null;
		foreach (var pair in rows)
		{
			if (pair.Value == row)
			{
				rowID = pair.Key;
				break;
			}
		}
		if (rowID != null)
		{
			rows.Remove(rowID);
		}
		Destroy(row.gameObject);
	}
}
