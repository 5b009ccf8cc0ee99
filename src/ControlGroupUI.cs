using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The ten control groups: Ctrl with a click on a group's button puts the selected units into that
/// group; the button or the group's number key selects the group again. A button shows while its
/// group has units.
/// </summary>
public class ControlGroupUI : MonoBehaviourSingleton<ControlGroupUI>
{
	/// <summary>
	/// One button per group, Group1 first.
	/// </summary>
	public Toggle[] buttons;

	internal void SelectUnitGroup(ControlGroupID group)
	{
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		foreach (Unit unit in new System.Collections.Generic.List<Unit>(logic.selectedClientUnits))
		{
			unit.isSelected = false;
		}
		foreach (Unit unit in logic.controllableClientUnits)
		{
			if (unit.state.controlGroupID == group && !unit.isDead)
			{
				unit.isSelected = true;
			}
		}
	}

	/// <summary>
	/// Puts the selected units into the group; units of the group that are not selected leave it.
	/// The server state of a unit keeps its group, so it outlives the client's state copies.
	/// </summary>
	internal void AssignUnitGroup(ControlGroupID group)
	{
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
		{
			if (unit.isSelected)
			{
				unit.serverUnit.state.controlGroupID = group;
			}
			else if (unit.serverUnit.state.controlGroupID == group)
			{
				unit.serverUnit.state.controlGroupID = ControlGroupID.None;
			}
		}
	}

	/// <summary>
	/// The button of a group calls this with the group's number from 0.
	/// </summary>
	public void OnButtonClick(int group)
	{
		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
		{
			AssignUnitGroup((ControlGroupID)group);
		}
		else
		{
			SelectUnitGroup((ControlGroupID)group);
		}
	}

	internal void ClientUpdate()
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			bool used = false;
			foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
			{
				if ((int)unit.state.controlGroupID == i && !unit.isDead)
				{
					used = true;
					break;
				}
			}
			buttons[i].gameObject.SetActive(used);
		}
	}
}
