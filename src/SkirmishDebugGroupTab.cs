/*
 * Lists the skirmish AI unit groups of the selected players as rows, one per group that passes the
 * shared UnitGroupFilter. Clicking a row highlights and tracks its group in the world. Initialize
 * creates that filter on SkirmishDebugUI only if none exists yet. Refresh adds or updates rows and
 * sets their visibility, and the empty-group toggle only changes a flag that the next Refresh
 * applies.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

public class SkirmishDebugGroupTab : SkirmishDebugTabBase
{
	public Toggle HideEmptyUnitGroupsToggle;

	/// <summary>
	/// Lets selection find the group to track from its row; a row already present keeps the first
	/// group mapped to it.
	/// </summary>
	Dictionary<SkirmishDebugRow, UnitGroup> groupRows = new Dictionary<SkirmishDebugRow, UnitGroup>();
	SkirmishDebugRow selectedRow;
	UnitGroup TrackedUnitGroup { get => trackedUnitGroup; set => trackedUnitGroup = value; }
	UnitGroup trackedUnitGroup;

	bool showEmptyGroups = false;
	
	public override void Initialize(SkirmishAI team1SkirmishAI, SkirmishAI team2SkirmishAI)
	{
		if (SkirmishDebugUI.instance.unitGroupFilter == null)
		{
			SkirmishDebugUI.instance.unitGroupFilter = new SkirmishDebugFilter.UnitGroupFilter(SkirmishDebugUI.instance.GameType);
		}
		
		base.Initialize(team1SkirmishAI, team2SkirmishAI);
	}

	private void OnEnable()
	{
		HideEmptyUnitGroupsToggle.gameObject.SetActive(true);
	}

	private void OnDisable()
	{
		HideEmptyUnitGroupsToggle.gameObject.SetActive(false);
	}
	
	public override void Refresh(bool resetBefore = false)
	{
		// Clear and load new UnitGroups //
		base.Refresh(resetBefore);

		foreach (Player player in SelectedPlayers)
		{
			// Only group infos owned by this player, and whose type the shared filter passes,
			// become rows.
			List<UnitGroup> currentUnitGroups = player.SkirmishAI.GroupInfoBases
				.Where(g => g.playerId == player.ident && SkirmishDebugUI.instance.unitGroupFilter.IsTypeFilterOn(g))
				.Select(g => g.unitGroup).ToList();

			foreach (UnitGroup group in currentUnitGroups)
			{
				SkirmishDebugRow row = AddUpdateRow(group.name, group.GetSkirmishSummary());
				row.onSelected = OnRowSelected;
				if (!groupRows.ContainsKey(row))
				{
					groupRows.Add(row, group);
				}

				// Toggle Unit Group if its [empty] AND [HideEmptyUnitGroups] is turned on //
				bool activeRow = showEmptyGroups || group.GetActiveUnitCount() > 0;
				// With empty groups hidden, a group with 0 active units has its row deactivated,
				// but the row stays in groupRows.
				row.gameObject.SetActive(activeRow);
			}
		}
	}

	/// <summary>
	/// Clicking the selected row again clears the selection, and clicking another row moves it. In
	/// both cases the previously tracked group loses its debug highlight before any new group is
	/// tracked.
	/// </summary>
	public void OnRowSelected(SkirmishDebugRow row)
	{
		if (selectedRow != null)
		{
			selectedRow.Deselect();
		}
		// Tracking Logic // 
		if (TrackedUnitGroup != null)
		{
			TrackedUnitGroup.UnsetHighlightAndTracking(UnitState.OutlineHighlightState.Debug);
		}

		if (selectedRow == row) // Clicked the currently selected row
		{
			selectedRow = null;
		}
		else // A diferent row was clicked
		{
			selectedRow = row;   
			selectedRow.Select(rowColoring.selectionColor);

			// Tracking Logic //
			if (groupRows.ContainsKey(selectedRow))
			{
				TrackedUnitGroup = groupRows[selectedRow];
				TrackedUnitGroup.SetHighlightAndTracking(UnitState.OutlineHighlightState.Debug);
			}
		}
	}

	public void OnHideEmptyUnitGroupsToggleValueChanged()
	{
		// The toggle means "hide", so its state is inverted into showEmptyGroups.
		showEmptyGroups = !HideEmptyUnitGroupsToggle.isOn;
	}
}
