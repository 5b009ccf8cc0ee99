/*
 * Shows, for each selected player run by a NormalSkirmishAI, a summary row with general, prestige,
 * purchase tier and current buying target, followed by that player's unit deliveries. Each Refresh
 * pulls each team's pending deliveries into the current lists and adds new ones to per-team
 * caches. A delivery that stops being pending therefore stays listed, in grey, as completed while
 * the completed toggle is on. Two row maps record which rows are player rows and which delivery
 * rows belong to whom, and SortRowsByPlayer uses them to lay rows out team by team.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SkirmishDebugShopInfoTab : SkirmishDebugDominationTabBase
{
	/// <summary>
	/// Chooses which map the five-argument AddUpdateRow files a row in.
	/// </summary>
	public enum RowType
	{
		PlayerInfo,
		DeliveryInfo,
	}
	
	public SkirmishDebugRow playerSummaryRowProto;
	public Toggle completedDeliveriesToggle;

	/// <summary>
	/// Replaced on each UpdateDeliveries with the team's currently pending deliveries.
	/// </summary>
	List<ServerUnit.DeliveryInfo> currentTeam1Deliveries;
	List<ServerUnit.DeliveryInfo> currentTeam2Deliveries;
	/// <summary>
	/// Accumulate every delivery seen pending since the last Reset.
	/// </summary>
	List<ServerUnit.DeliveryInfo> cachedTeam1Deliveries = new List<ServerUnit.DeliveryInfo>();
	List<ServerUnit.DeliveryInfo> cachedTeam2Deliveries = new List<ServerUnit.DeliveryInfo>();
	
	bool showCompletedDeliveries = true;

	Dictionary<PlayerId, SkirmishDebugRow> playerInfoRows = new Dictionary<PlayerId, SkirmishDebugRow>();
	Dictionary<SkirmishDebugRow, PlayerId> deliveryInfoRows = new Dictionary<SkirmishDebugRow, PlayerId>();
	
	private void OnEnable()
	{
		completedDeliveriesToggle.gameObject.SetActive(true);
	}

	private void OnDisable()
	{
		completedDeliveriesToggle.gameObject.SetActive(false);
	}
	
	public override void Refresh(bool resetBefore = false)
	{
		base.Refresh(resetBefore);

		UpdateDeliveries();

		NormalSkirmishAI skirmishAI = null;

		foreach (Player player in SelectedPlayers)
		{
			skirmishAI = player.SkirmishAI as NormalSkirmishAI;
			// A selected player without a NormalSkirmishAI ends the whole refresh here, so later
			// players and SortRowsByPlayer are skipped.
			if (skirmishAI == null) return;

			// Player Info // 
			int currentTierIndexForPlayer = player.DominationAIBehaviour.purchaseTiers.IndexOf(skirmishAI.GetCurrentTierForPlayer(player));

			int generalIndex = System.Array.FindIndex(MultiplayerPrototype.instance.generals, g => g.GID == player.mpGeneralID);
			MultiplayerGeneral general = MultiplayerPrototype.instance.generals[generalIndex];
      
			string currentTargetGroupName = "-";
			string currentTarget = "-";

			// Without a current candidate, both target columns stay "-".
			if (skirmishAI.buyingPreferenceInfos.ContainsKey(player) && skirmishAI.buyingPreferenceInfos[player].CurrentCandidate != null)
			{
				currentTarget = skirmishAI.buyingPreferenceInfos[player].CurrentCandidate.unitPreference.type.ToString() + " (" + 
					skirmishAI.buyingPreferenceInfos[player].CurrentCandidate.unitPreference.quality + ")";
				currentTargetGroupName = skirmishAI.buyingPreferenceInfos[player].CurrentCandidateTargetGroupName;
			}

			object[] playerInfoRecords = new object[]
			{
				player.playerName,
				general.name,
				player.PrestigeAvailable,
				currentTierIndexForPlayer,
				currentTargetGroupName,
				currentTarget
			};

			SkirmishDebugRow row = AddUpdateRow(player.ident.ToString(), playerInfoRecords, player, RowType.PlayerInfo, playerSummaryRowProto);

			var color = UIColorPalettes.GetUnitColorNineCMP(player.ident);
			// Keeps the player's colour but sets alpha to 0.15 for the background tint.
			color = new Color(color.r, color.g, color.b, .15f);
			row.SetBackgroundColor(color);

			UpdatePlayerRow(player, row);

			// Delivery Info // 
			var deliveries = skirmishAI.Team == TeamId.Team1 ? currentTeam1Deliveries : currentTeam2Deliveries;
			var cachedDeliveries = skirmishAI.Team == TeamId.Team1 ? cachedTeam1Deliveries : cachedTeam2Deliveries;

			if (deliveries.Count == 0 && cachedDeliveries.Count == 0) continue; // There are no deliveries for this player //
			
			// UpdateDeliveries has already added every current delivery to the cache, so the union
			// equals the cache. OrderBy on a bool puts false first, so still-pending deliveries
			// come before completed ones. Within each group, the delivery whose earliest order is
			// latest comes first.
			var allDeliveries = deliveries.Union(cachedDeliveries)
				.Where(d => d.HasDeliveryForPlayer(player)) // filter by player deliveries //
				.OrderBy(d => !deliveries.Contains(d)) // cached deliveries BEFORE current ones //
				.ThenByDescending(d => d.deliveries.Min(del => del.OrderTime)); // order by time descending //

			if (allDeliveries.Count() == 0)
				Debug.Log("There are no deliveries for player " + player.ident);

			foreach (ServerUnit.DeliveryInfo deliveriesForPlayer in allDeliveries)
			{
				bool deliveryStillPending = deliveries.Contains(deliveriesForPlayer); // as opossed to "cached deliveries"

				System.Func<ServerUnit.DeliveredUnitInfo, bool> playerDeliveryCondition = del => del.OrderingPlayer == player;
				// A DeliveryInfo can hold units ordered by several players; only this player's
				// units become rows.
				foreach (ServerUnit.DeliveredUnitInfo deliveryForPlayer in deliveriesForPlayer.deliveries.Where(playerDeliveryCondition))
				{
					// The order time column shows minutes and two-digit seconds of the whole part
					// of OrderTime; for example, 125.7 becomes 125 and shows as 2:05.
					object[] deliveryInfoRecords = new object[] 
					{
						deliveryForPlayer.ToString(),
						deliveryForPlayer.groupToAddAfterUnload, 
						string.Format("{0}:{1:00}", (int)deliveryForPlayer.OrderTime / 60, (int) deliveryForPlayer.OrderTime % 60),
					};
					// Delivery rows use the default row prototype and pass the order time text as
					// the row ID.
					SkirmishDebugRow deliveryInfoRow = AddUpdateRow(deliveryForPlayer.OrderTime.ToString(), deliveryInfoRecords, player, RowType.DeliveryInfo, rowProto);
					
					// Pending rows always show, in white; completed rows show, in grey, only while
					// the completed toggle is on.
					bool toggleDeliveryRow = deliveryStillPending || showCompletedDeliveries;
					deliveryInfoRow.gameObject.SetActive(toggleDeliveryRow);
					if (toggleDeliveryRow)
						deliveryInfoRow.SetLabelColor(deliveryStillPending ? Color.white : Color.gray);
				}
			}
		}

		SortRowsByPlayer();
	}

	/// <summary>
	/// Clearing the caches drops the completed-delivery history, so only deliveries pending from
	/// then on reappear.
	/// </summary>
	public override void Reset()
	{
		base.Reset();
		deliveryInfoRows.Clear();
		playerInfoRows.Clear();
		cachedTeam1Deliveries.Clear();
		cachedTeam2Deliveries.Clear();
	}

	/// <summary>
	/// Wraps the base AddUpdateRow and records the row by type. A player keeps the first info row
	/// registered for it, and each delivery row is tagged with its player.
	/// </summary>
	protected virtual SkirmishDebugRow AddUpdateRow(string rowID, object[] records, Player player, RowType type, SkirmishDebugRow rowProto = null)
	{
		var row = AddUpdateRow(rowID, records, rowProto);

		switch (type)
		{
			case RowType.PlayerInfo:
				if (!playerInfoRows.ContainsKey(player.ident))
					playerInfoRows.Add(player.ident, row);
				break;
			case RowType.DeliveryInfo:
				if (!deliveryInfoRows.ContainsKey(row))
					deliveryInfoRows.Add(row, player.ident);
				break;
		}

		return row;
	}

	/// <summary>
	/// Headers are hidden first, and ActivateTeamHeader decides which to show as players are walked
	/// in team order. Each player's info row and then its delivery rows take consecutive sibling
	/// indices. The delivery rows go in reverse of the map's enumeration order.
	/// </summary>
	protected override void SortRowsByPlayer()
	{
		int index = 0;

		team1Header.gameObject.SetActive(false);
		team2Header.gameObject.SetActive(false);

		foreach (var playerRow in playerRows.OrderBy(p => p.Key.team).Select(p => p.Key))
		{
			ActivateTeamHeader(playerRow, ref index);

			var playerID = playerRow.ident;
			if (playerInfoRows.ContainsKey(playerID) && playerInfoRows[playerID] != null)
				playerInfoRows[playerID].GetComponent<RectTransform>().SetSiblingIndex(index++);

			System.Func<KeyValuePair<SkirmishDebugRow, PlayerId>, bool> match = dr => dr.Value == playerID;
			foreach (var deliveryRow in deliveryInfoRows.Where(match).Reverse().Select(dr => dr.Key))
			{
				// Destroyed Unity objects compare equal to null, so such a row is logged and
				// skipped instead of moved.
				if (deliveryRow == null)
				{
					Debug.LogError("The delivery row is null. Why?");
					continue;
				}
				deliveryRow.GetComponent<RectTransform>().SetSiblingIndex(index++);
			}
		}
	}
	
	/// <summary>
	/// A team's current list is set only when its AI is a NormalSkirmishAI. Deliveries already
	/// cached are not added again, so the cache grows only by new ones.
	/// </summary>
	void UpdateDeliveries()
	{
		if (team1SkirmishAI is NormalSkirmishAI)
		{
			currentTeam1Deliveries = ((NormalSkirmishAI)team1SkirmishAI).GetPendingDeliveries();
			cachedTeam1Deliveries.AddRange(currentTeam1Deliveries.Where(d => !cachedTeam1Deliveries.Contains(d)));
		}

		if (team2SkirmishAI is NormalSkirmishAI)
		{
			currentTeam2Deliveries = ((NormalSkirmishAI)team2SkirmishAI).GetPendingDeliveries();
			cachedTeam2Deliveries.AddRange(currentTeam2Deliveries.Where(d => !cachedTeam2Deliveries.Contains(d)));
		}
	}

	public void OnCompositionLabel_MouseEnter(GameObject label)
	{
		Player player = GetPlayerByRowLabel(label);
		if (player == null) return;

		// The cast and the lookup assume a NormalSkirmishAI that holds an entry for this player;
		// otherwise this line throws.
		var candidatePreferences = (player.SkirmishAI as NormalSkirmishAI).buyingPreferenceInfos[player];
		
		var tooltipText = candidatePreferences.ToString();
	
		SkirmishDebugUI.instance.tooltip.ShowTooltip(tooltipText, GetTooltipPositionByRowLabel(label));

		// Records which label the tooltip was opened for.
		labelWithTooltip = label;
	}


	public void OnCompletedDeliveryToggleValueChanged()
	{
		// Only the flag changes; delivery rows are shown or hidden on the next Refresh.
		showCompletedDeliveries = completedDeliveriesToggle.isOn;
	}
}
