using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The developers' skirmish AI panel: tabs of tables about the teams' AIs, for the players and
/// group types chosen in the filter popup, redrawn every refreshInterval seconds while open.
/// </summary>
public class SkirmishDebugUI : MonoBehaviourSingleton<SkirmishDebugUI>
{
	public SkirmishDebugTabBase[] tabs = new SkirmishDebugTabBase[0];
	public SkirmishDebugFilter filter;
	public SkirmishDebugTooltip tooltip;
	public float refreshInterval = 0.5f;

	internal SkirmishDebugFilter.UnitGroupFilter unitGroupFilter;

	private int selectedTabIndex;
	private float timeSinceRefresh;

	public List<Player> SelectedPlayers { get; set; }

	public GameType GameType
	{
		get { return Multiplayer.instance.lobbySettings.gameType; }
	}

	private SkirmishDebugTabBase SelectedTab
	{
		get { return selectedTabIndex < tabs.Length ? tabs[selectedTabIndex] : null; }
	}

	/// <summary>
	/// Opening starts with every computer player selected and the first tab shown.
	/// </summary>
	private void OnEnable()
	{
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		if (SelectedPlayers == null)
		{
			SelectedPlayers = logic.players.Where(p => p.SkirmishAI != null).ToList();
		}
		SkirmishAI team1SkirmishAI = logic.skirmishAIs.Find(s => s.Team == TeamId.Team1);
		SkirmishAI team2SkirmishAI = logic.skirmishAIs.Find(s => s.Team == TeamId.Team2);
		foreach (SkirmishDebugTabBase tab in tabs)
		{
			tab.Initialize(team1SkirmishAI, team2SkirmishAI);
		}
		SelectTab(selectedTabIndex);
	}

	private void Update()
	{
		timeSinceRefresh += Time.deltaTime;
		if (timeSinceRefresh < refreshInterval || SelectedTab == null)
		{
			return;
		}
		timeSinceRefresh = 0f;
		SelectedTab.Refresh();
	}

	/// <summary>
	/// Shows only the tab of the index and redraws it from scratch.
	/// </summary>
	public void SelectTab(int tabIndex)
	{
		selectedTabIndex = Mathf.Clamp(tabIndex, 0, Mathf.Max(tabs.Length - 1, 0));
		for (int i = 0; i < tabs.Length; i++)
		{
			tabs[i].gameObject.SetActive(i == selectedTabIndex);
		}
		if (SelectedTab != null)
		{
			SelectedTab.Refresh(true);
		}
		timeSinceRefresh = 0f;
	}

	/// <summary>
	/// The group tab's filter also offers group types; closing the popup redraws the tab.
	/// </summary>
	public void OnFilterButton()
	{
		List<Player> allPlayers = MonoBehaviourSingleton<GameLogic>.instance.players.Where(p => p.SkirmishAI != null).ToList();
		if (SelectedTab is SkirmishDebugGroupTab && unitGroupFilter != null)
		{
			filter.Show(allPlayers, SelectedPlayers, unitGroupFilter, () => SelectedTab.Refresh(true));
		}
		else
		{
			filter.Show(allPlayers, SelectedPlayers, () => SelectedTab.Refresh(true));
		}
	}

	public void OnCloseButton()
	{
		filter.Hide();
		tooltip.HideTooltip();
		gameObject.SetActive(false);
	}
}
