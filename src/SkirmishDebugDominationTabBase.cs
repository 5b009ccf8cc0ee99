/*
 * Base class for debug tabs that list one row per player, grouped under team headers. Subclasses
 * register rows with UpdatePlayerRow. SortRowsByPlayer then orders the rows by team and places
 * each header just before its team's first row. A row label maps back to its player to show a tier
 * tooltip in skirmish games. The label that opened the tooltip is remembered, so only leaving that
 * same label hides it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SkirmishDebugDominationTabBase : SkirmishDebugTabBase
{
	public Vector2 tooltipOffset;
	public RectTransform team1Header;
	public RectTransform team2Header;

	/// <summary>
	/// One row per player. Reset empties it.
	/// </summary>
	protected Dictionary<Player, SkirmishDebugRow> playerRows = new Dictionary<Player, SkirmishDebugRow>();
	protected GameObject labelWithTooltip;

	public override void Reset()
	{
		base.Reset();

		playerRows.Clear();
		labelWithTooltip = null;
	}

	protected void UpdatePlayerRow( Player player, SkirmishDebugRow row )
	{
		if (playerRows.ContainsKey(player))
		{
			playerRows[player] = row;
		}
		else
		{
			playerRows.Add(player, row);
		}
	}

	/// <summary>
	/// Both headers are hidden first, so ActivateTeamHeader places each header once, before that
	/// team's first row. For example, with two Team1 players and one Team2 player: header 0, rows 1
	/// and 2, header 3, row 4.
	/// </summary>
	protected virtual void SortRowsByPlayer()
	{
		team1Header.gameObject.SetActive( false );
		team2Header.gameObject.SetActive( false );

		int siblingIndex = 0;

		foreach (Player player in playerRows.OrderBy(p => p.Key.team).Select(p => p.Key))
		{
			ActivateTeamHeader( player, ref siblingIndex );

			if (playerRows.ContainsKey( player ))
			{
				playerRows[player].GetComponent<RectTransform>().SetSiblingIndex(siblingIndex++);
			}
		}
	}

	protected void ActivateTeamHeader( Player player, ref int siblingIndex )
	{
		// Any team other than Team1 uses the team 2 header.
		GameObject header = (player.team == TeamId.Team1) ? team1Header.gameObject : team2Header.gameObject;

		if (header.activeSelf)
		{
			return;
		}

		header.SetActive( true );
		header.transform.SetSiblingIndex(siblingIndex++);

	}

	protected Player GetPlayerByRowLabel( GameObject label )
	{
		SkirmishDebugRow selectedRow = label.transform.parent.gameObject.GetComponent<SkirmishDebugRow>();

		if( playerRows.ContainsValue(selectedRow) )
		{
			// Reverse lookup by scanning the entries. The first player with that row wins.
			return playerRows.Where(pr => pr.Value == selectedRow).Select(pr => pr.Key).FirstOrDefault();
		}
		return null;
	}

	protected Vector2 GetTooltipPositionByRowLabel( GameObject label )
	{
		RectTransform labelRect = label.GetComponent<RectTransform>();
		Vector3 labelPosition = labelRect.position;
		return new Vector2(labelPosition.x + tooltipOffset.x, labelRect.position.y + tooltipOffset.y);
	}

	public void OnTierLabel_MouseEnter( GameObject label )
	{
		Player player = GetPlayerByRowLabel( label );
		if (player == null)
		{
			return;
		}
		
		// Tier tooltips are shown only in Skirmish games, where the player's AI is cast to
		// NormalSkirmishAI.
		if (Multiplayer.instance.lobbySettings.gameType == GameType.Skirmish)
		{ 
			string tierText = (player.SkirmishAI as NormalSkirmishAI).GetCurrentTierCalculationString( player, true );
			MonoBehaviourSingleton<SkirmishDebugUI>.instance.tooltip.ShowTooltip(tierText, GetTooltipPositionByRowLabel(label));
			labelWithTooltip = label;
		}
	}

	public void OnTooltipTrigger_MouseExit( GameObject label )
	{
		if (labelWithTooltip == label)
		{
			MonoBehaviourSingleton<SkirmishDebugUI>.instance.tooltip.HideTooltip();
		}
	}
}
