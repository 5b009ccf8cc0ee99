/*
 * Drives a debug popup where the user picks which players, and optionally which unit group types,
 * the skirmish debug tabs show. Either Show overload seeds the MultiSelectors from the current
 * players, and the longer one also seeds them from a UnitGroupFilter. OnCloseButton reads the
 * selections back, stores them on SkirmishDebugUI.instance, runs the caller's callback and hides
 * the popup. UnitGroupFilter keeps the chosen group types as enum lists, one per game type. It
 * answers membership queries by comparing enum names as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class SkirmishDebugFilter : MonoBehaviour
{
	/// <summary>
	/// Holds the group types that pass: one list for Normal and one for Classic. Only the list that
	/// matches gameType is read or written.
	/// </summary>
	public class UnitGroupFilter
	{
		/// <summary>
		/// Fixed at construction; it picks which list SetFilters fills and the IsTypeFilterOn
		/// overloads consult.
		/// </summary>
		GameType gameType;

		public List<UnitGroup.UnitGroupType> filteredUnitGroupTypes = new List<UnitGroup.UnitGroupType>();
		internal List<ClassicSkirmishAI.SkirmishGroupType> filteredClassicGroupTypes = new List<ClassicSkirmishAI.SkirmishGroupType>();

		
		/// <summary>
		/// Normal starts with four types selected; Defender is offered by GetSupportedGroupTypes
		/// but starts unselected. Classic starts with every SkirmishGroupType value selected. Any
		/// other game type leaves both lists empty, so nothing passes.
		/// </summary>
		public UnitGroupFilter(GameType gameType)
		{
			this.gameType = gameType;

			switch (gameType)
			{
				case GameType.Normal:
					filteredUnitGroupTypes = new List<UnitGroup.UnitGroupType>
					{ 
						UnitGroup.UnitGroupType.Freelancer,
						UnitGroup.UnitGroupType.Scout,
						UnitGroup.UnitGroupType.Support,
						UnitGroup.UnitGroupType.Helper
					};
					break;
				case GameType.Classic:
					foreach (var groupType in Enum.GetValues(typeof(ClassicSkirmishAI.SkirmishGroupType)))
					{
						filteredClassicGroupTypes.Add((ClassicSkirmishAI.SkirmishGroupType)groupType);
					}
					break;
				default:
					break;
			}
		}
		
		/// <summary>
		/// Replaces the selection wholesale: both lists are emptied first, so an empty input leaves
		/// every type filtered out. Each record must be an exact enum member name for the current
		/// game type, or Enum.Parse throws and leaves the lists partly filled.
		/// </summary>
		public void SetFilters(List<string> selectedRecords)
		{
			filteredUnitGroupTypes.Clear();
			filteredClassicGroupTypes.Clear(); ;

			foreach (string record in selectedRecords)
			{
				switch (gameType)
				{
					case GameType.Normal:
							UnitGroup.UnitGroupType normalGT = (UnitGroup.UnitGroupType)Enum.Parse(typeof(UnitGroup.UnitGroupType), record);
							filteredUnitGroupTypes.Add(normalGT);
						break;
					case GameType.Classic:
							ClassicSkirmishAI.SkirmishGroupType classicGT = (ClassicSkirmishAI.SkirmishGroupType)Enum.Parse(typeof(ClassicSkirmishAI.SkirmishGroupType), record);
							filteredClassicGroupTypes.Add(classicGT);
						break;
					default:
						break;
				}
			}
		}

		public List<string> GetSupportedGroupTypes()
		{
			List<string> results = new List<string>();

			// The offered list follows the lobby's current game type, not the gameType this filter
			// was built with.
			GameType gameType = Multiplayer.instance.lobbySettings.gameType;

			switch (gameType)
			{
				case GameType.Normal:
					results = new List<string>
					{
						UnitGroup.UnitGroupType.Freelancer.ToString(),
						UnitGroup.UnitGroupType.Scout.ToString(),
						UnitGroup.UnitGroupType.Defender.ToString(),
						UnitGroup.UnitGroupType.Support.ToString(),
						UnitGroup.UnitGroupType.Helper.ToString()
					};
					break;
				case GameType.Classic:
					foreach (var type in Enum.GetValues(typeof(ClassicSkirmishAI.SkirmishGroupType)))
					{
						results.Add(type.ToString());
					}
					break;
				default:
					break;
			}

			return results;
		}
		
		/// <summary>
		/// In Classic mode groupInfo must be a ClassicSkirmishAI.GroupInfo; otherwise the as cast
		/// yields null and the member access throws.
		/// </summary>
		public bool IsTypeFilterOn(SkirmishAI.GroupInfoBase groupInfo)
		{
			switch (gameType)
			{
				case GameType.Normal:
					return IsTypeFilterOn(groupInfo.unitGroup.type.ToString());
				case GameType.Classic:
					return IsTypeFilterOn((groupInfo as ClassicSkirmishAI.GroupInfo).groupType.ToString());
				default:
					return false;
			}
		}

		public bool IsTypeFilterOn(string typeFilter)
		{
			switch (gameType)
			{
				case GameType.Normal:
					// Matches by name: for example, "Scout" is on only if UnitGroupType.Scout is
					// in the list. An empty list gives false for every name.
					return filteredUnitGroupTypes.Any(g => g.ToString().Equals(typeFilter));
				case GameType.Classic:
					return filteredClassicGroupTypes.Any(g => g.ToString().Equals(typeFilter));
				default:
					return false;
			}
		}
	}

	public MultiSelector team1PlayerSelector;
	public MultiSelector team2PlayerSelector;

	public MultiSelector unitGroupSelector;

	public bool ShowingUnitGroupFilter { get; private set; }

	Action filterSelected;
	
	/// <summary>
	/// Clears all three selectors and hides the group selector and the whole popup; both Show
	/// overloads call this first and then reactivate only what they need.
	/// </summary>
	void Reset()
	{
		team1PlayerSelector.Reset();
		team2PlayerSelector.Reset();

		unitGroupSelector.Reset();
		unitGroupSelector.gameObject.SetActive(false);
		ShowingUnitGroupFilter = false;

		gameObject.SetActive(false);
	}

	/// <summary>
	/// Each supported group type becomes a selector record, checked when the filter currently
	/// passes it.
	/// </summary>
	public void Show(List<Player> allPlayers, List<Player> selectedPlayers, UnitGroupFilter unitGroupFilter, Action filterSelected)
	{
		this.filterSelected = filterSelected;

		Reset();

		Dictionary<string, bool> availableGroupTypes = new Dictionary<string, bool>();
		foreach (var groupType in unitGroupFilter.GetSupportedGroupTypes())
		{
			availableGroupTypes.Add(groupType, unitGroupFilter.IsTypeFilterOn(groupType));
		}
		unitGroupSelector.Initialize("Group Types", availableGroupTypes);
		ShowingUnitGroupFilter = true;
		unitGroupSelector.gameObject.SetActive(true);

		InitTeamPlayers(allPlayers, selectedPlayers);

		gameObject.SetActive(true);
	}

	/// <summary>
	/// ShowingUnitGroupFilter stays false from Reset, so closing applies only the player selection.
	/// </summary>
	public void Show(List<Player> allPlayers, List<Player> selectedPlayers, Action filterSelected)
	{
		this.filterSelected = filterSelected;

		Reset();

		InitTeamPlayers(allPlayers, selectedPlayers);

		gameObject.SetActive(true);
	}
	
	public void Hide()
	{
		Reset();

		gameObject.SetActive(false);
	}

	/// <summary>
	/// Records are keyed by the ident's string form so GetSelectedPlayers can parse them back into
	/// PlayerId. A repeated ident keeps its first entry, and players on neither team get no record.
	/// </summary>
	void InitTeamPlayers(List<Player> allPlayers, List<Player> selectedPlayers)
	{
		Dictionary<string, bool> team1PlayerRecords = new Dictionary<string, bool>();
		Dictionary<string, bool> team2PlayerRecords = new Dictionary<string, bool>();
		
		foreach (var player in allPlayers)
		{
			var playerID = player.ident.ToString();
			switch (player.team)
			{
				case TeamId.Team1:
					if (!team1PlayerRecords.ContainsKey(playerID))
					{
						team1PlayerRecords.Add(playerID, selectedPlayers.Contains(player));
					}
					break;
				case TeamId.Team2:
					if (!team2PlayerRecords.ContainsKey(playerID))
					{
						team2PlayerRecords.Add(playerID, selectedPlayers.Contains(player));
					}
					break;
				default:
					break;
			}
		}
		team1PlayerSelector.Initialize("Team 1", team1PlayerRecords);
		team2PlayerSelector.Initialize("Team 2", team2PlayerRecords);
	}

	List<Player> GetSelectedPlayers()
	{
		List<Player> results = new List<Player>();
		
		// Union drops an ID selected in both team lists, so each player is looked up once.
		var selectedPlayerIDs = team1PlayerSelector.GetSelectedRecords().Union(team2PlayerSelector.GetSelectedRecords());
		foreach (var playerID in selectedPlayerIDs)
		{
			var ident = (PlayerId)Enum.Parse(typeof(PlayerId), playerID);
			results.Add(GameLogic.instance.GetPlayer(ident));
		}

		return results;
	}

	List<UnitGroup.UnitGroupType> GetSelectedUnitGroupTypes()
	{
		List<UnitGroup.UnitGroupType> results = new List<UnitGroup.UnitGroupType>();

		var selectedGroupTypes = unitGroupSelector.GetSelectedRecords();
		foreach (var groupType in selectedGroupTypes)
		{
			var type = (UnitGroup.UnitGroupType)Enum.Parse(typeof(UnitGroup.UnitGroupType), groupType);
			results.Add(type);
		}

		return results;
	}
	
	/// <summary>
	/// The group filter written here is the one held by SkirmishDebugUI, and the callback runs
	/// before Reset hides the popup.
	/// </summary>
	public void OnCloseButton()
	{
		SkirmishDebugUI.instance.SelectedPlayers = GetSelectedPlayers();
		if (ShowingUnitGroupFilter)
		{
			SkirmishDebugUI.instance.unitGroupFilter.SetFilters(unitGroupSelector.GetSelectedRecords());
		}
		if (filterSelected != null) filterSelected();
		Reset();
	}
}
