using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The ten control groups: a group's number key selects its units. A button shows while its group
/// has units.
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
