using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel of the selected units. The selection is split into the subtypes of
/// GameParams.UIParams.groupSelectionOrder, one tab each; the commands act on the units of the
/// chosen tab. It also keeps the small unit icons, by prototype name in lower case.
/// </summary>
public class InfoPanelUI : MonoBehaviourSingleton<InfoPanelUI>
{
	public GameObject panel;
	/// <summary>
	/// One tab per subtype of the selection order.
	/// </summary>
	public Toggle[] tabButtonsSelections;
	public Sprite missingIcon;
	public string smallIconsPath = "UI/SmallIcons";

	internal Dictionary<string, Sprite> smallIcons = new Dictionary<string, Sprite>();
	/// <summary>
	/// The chosen tab, an index into the subtype selection order.
	/// </summary>
	internal int selectedSubTypeIndex;

	internal bool isActive { get { return panel && panel.activeSelf; } }

	internal void ClientStart()
	{
		smallIcons.Clear();
		foreach (Sprite sprite in Resources.LoadAll<Sprite>(smallIconsPath))
		{
			smallIcons[sprite.name.ToLower()] = sprite;
		}
		selectedSubTypeIndex = 0;
	}

	bool IsSubtypeSelected(int index)
	{
		Subtype subtype = GameParams.UIParams.groupSelectionOrder[index];
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (unit.prototype.subtype == subtype)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The next subtype that the selection holds, wrapping around.
	/// </summary>
	internal void SelectNextSubGroup()
	{
		Step(1);
	}

	internal void SelectPrevSubGroup()
	{
		Step(-1);
	}

	void Step(int direction)
	{
		int count = GameParams.UIParams.groupSelectionOrder.Length;
		for (int i = 1; i <= count; i++)
		{
			int index = ((selectedSubTypeIndex + direction * i) % count + count) % count;
			if (IsSubtypeSelected(index))
			{
				selectedSubTypeIndex = index;
				return;
			}
		}
	}

	/// <summary>
	/// Shows the panel while units are selected, keeps the chosen tab on a subtype of the
	/// selection, and shows a tab for each selected subtype.
	/// </summary>
	internal void ClientUpdate()
	{
		bool anySelected = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 0;
		if (panel)
		{
			panel.SetActive(anySelected);
		}
		if (anySelected && !IsSubtypeSelected(selectedSubTypeIndex))
		{
			SelectNextSubGroup();
		}
		for (int i = 0; i < tabButtonsSelections.Length; i++)
		{
			bool shown = anySelected && i < GameParams.UIParams.groupSelectionOrder.Length && IsSubtypeSelected(i);
			tabButtonsSelections[i].gameObject.SetActive(shown);
			if (shown)
			{
				tabButtonsSelections[i].isOn = i == selectedSubTypeIndex;
			}
		}
	}
}
