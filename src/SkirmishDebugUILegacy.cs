/*
 * Draws an in-game debug overlay for the two skirmish AIs, with Unity's immediate-mode GUI,
 * showing one view at a time chosen by the State value. OnGUI draws the background and tab bar,
 * opens a scroll view and sends the chosen team's AI to one Draw method. Every Draw method places
 * rows at currentY and moves down by adding to RowCount, whose setter recomputes currentY, so
 * OnGUI resets it to zero before drawing. Update keeps a growing cache of each team's deliveries,
 * so DrawShopInfo can also list ones no longer pending. The overlay starts hidden and is opened by
 * CycleState or kept by the tab buttons.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class SkirmishDebugUILegacy : MonoBehaviourSingleton<SkirmishDebugUILegacy>
{
	/// <summary>
	/// The order of the values matters: Off is 0, every Team1 value is odd and every Team2 value is
	/// even, and OnGUI picks the team from that parity. CycleState steps through them in this
	/// order.
	/// </summary>
	enum State
	{
		Off,
		Team1_Info,
		Team2_Info,
		Team1_Draw,
		Team2_Draw,
		Team1_RecentEvents,
		Team2_RecentEvents,
		Team1_ShopEvents,
		Team2_ShopEvents,
		Team1_Logs,
		Team2_Logs
	}
	private State state;
	private Texture2D textBackground;
	private const int xMin = 100;
	private const int xMax = 1200;
	/// <summary>
	/// Top edge of the next row in pixels; DrawTabs sets it directly, and the RowCount setter
	/// overwrites it.
	/// </summary>
	private int currentY = 4;
	private int windowWidth = 1100 + 16;
	private Vector2 scrollPosition;
	private SkirmishAI team1SkirmishAI;
	private SkirmishAI team2SkirmishAI;

	/// <summary>
	/// Every delivery seen for a team since the overlay was created; entries are never removed, so
	/// ones that finish stay listed as completed.
	/// </summary>
	private List<ServerUnit.DeliveryInfo> cachedTeam1Deliveries = new List<ServerUnit.DeliveryInfo>();
	private List<ServerUnit.DeliveryInfo> cachedTeam2Deliveries = new List<ServerUnit.DeliveryInfo>();
	private bool showCompletedDeliveries = true;
	private bool showBuyingInfoDetails = true;

	const string separator = "___________________________________________________________________________________________________________________________________________________";
	/// <summary>
	/// Latest pending deliveries, refreshed in Update; a delivery in the cache but not here counts
	/// as completed.
	/// </summary>
	List<ServerUnit.DeliveryInfo> currentTeam1Deliveries;
	List<ServerUnit.DeliveryInfo> currentTeam2Deliveries;

	#region GUIDimension
	private int rowCount = 0;
	/// <summary>
	/// Setting the row also moves the drawing cursor, e.g. RowCount = 3 gives currentY = 60.
	/// </summary>
	public int RowCount { get { return rowCount; } set { rowCount = value; currentY = rowCount * rowHeight; } }
	private const int fullRows = 26;
	private const int rowHeight = 20;
	private const int topMargin = (rowHeight / 10);
	private const int sidePadding = 8;
	private const int topPadding = (rowHeight / 1);
	#endregion

	/// <summary>
	/// Builds the half-transparent black 1x1 texture once, then looks up each team's AI and picks a
	/// first tab for whichever team has one.
	/// </summary>
	void OnEnable()
	{
		if (!textBackground)
		{
			textBackground = new Texture2D(1, 1);
			textBackground.SetPixel(0, 0, new Color(0.0f, 0.0f, 0.0f, 0.5f));
			textBackground.Apply();
		}

		team1SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team1);
		team2SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team2);
		state = team1SkirmishAI != null ? State.Team1_Info : State.Team2_Info;
	}

	/// <summary>
	/// Start runs after the first OnEnable, so the overlay begins hidden even though OnEnable
	/// picked a tab.
	/// </summary>
	void Start()
	{
		state = State.Off;
		enabled = false;
	}

	#region GUIRendering
#pragma warning disable 162
	void Update()
	{
		// Turns the component off once the Close tab sets state to Off; this also stops OnGUI.
		enabled = (state != State.Off);

		if (team1SkirmishAI is NormalSkirmishAI)
		{
			currentTeam1Deliveries = ((NormalSkirmishAI)team1SkirmishAI).GetPendingDeliveries();
			// Adds only deliveries the cache lacks, tested with Contains, so the same delivery is
			// not listed twice.
			cachedTeam1Deliveries.AddRange(currentTeam1Deliveries.Where(d => !cachedTeam1Deliveries.Contains(d)));
		}
		if (team2SkirmishAI is NormalSkirmishAI)
		{
			currentTeam2Deliveries = ((NormalSkirmishAI)team2SkirmishAI).GetPendingDeliveries();
			cachedTeam2Deliveries.AddRange(currentTeam2Deliveries.Where(d => !cachedTeam2Deliveries.Contains(d)));
		}
	}

	/// <summary>
	/// Moves to the next State and wraps, e.g. Team2_Logs (10) plus one, modulo 11 values, becomes
	/// Off (0). Unlike the tabs, it also reaches the Draw states.
	/// </summary>
	public void CycleState()
	{
		this.state = (State)(((int)this.state + 1) % Enum.GetValues(typeof(State)).Length);
		enabled = (this.state != State.Off);
	}

	void OnGUI()
	{
		if (state == State.Off)
			return;

		// Sizes the background from the row count left by the previous pass, between 9 and 28
		// rows; e.g. RowCount 3 gives clamp(5, 9, 28) = 9 rows, 9 * 20 + 2 = 182 pixels.
		int totalGUI = rowHeight * Mathf.Clamp(RowCount + 2, 9, (fullRows + 2)) + topMargin;
		int totalStats = (rowHeight * RowCount) + topMargin;
		int _outerWindow_x = 92;
		Rect texturePosition = new Rect(_outerWindow_x, rowHeight, windowWidth, totalGUI);

		GUI.Box(texturePosition, textBackground);

		// Resets the cursor before the tabs and views lay out this pass's rows.
		RowCount = 0;

		DrawTabs();

		Rect outerWindow = new Rect(texturePosition.x - 80, texturePosition.y, texturePosition.width, texturePosition.height - rowHeight);
		// The scroll content height follows the rows counted last pass, plus 50 pixels of slack.
		Rect DynamicWindow = new Rect(0, 0, outerWindow.width - 20, totalStats + 50);
		scrollPosition = GUI.BeginScrollView(outerWindow, scrollPosition, DynamicWindow);

		// Checked again because the Close tab in DrawTabs can set Off; EndScrollView must still be
		// called to match BeginScrollView.
		if (state == State.Off)
		{
			GUI.EndScrollView();
			return;
		}

		// Odd State values belong to Team 1, so e.g. Team1_Shop (7) picks team1SkirmishAI.
		SkirmishAI skirmishAI = (int)state % 2 == 1 ? team1SkirmishAI : team2SkirmishAI;
		if (skirmishAI == null)
		{
			GUI.EndScrollView();
			return;
		}

		switch (state) {
			case State.Team1_Draw:
			case State.Team2_Draw:
				DrawTeamLines();
				break;
			case State.Team1_Info:
			case State.Team2_Info:
				DrawTeamInfo(skirmishAI);
				break;
			case State.Team1_RecentEvents:
			case State.Team2_RecentEvents:
				DrawRecentEvents(skirmishAI);
				break;
			case State.Team1_ShopEvents:
			case State.Team2_ShopEvents:
				// The shop and log views need NormalSkirmishAI; for other AIs the cast yields null
				// and those methods draw nothing.
				DrawShopInfo(skirmishAI as NormalSkirmishAI);
				break;
			case State.Team1_Logs:
			case State.Team2_Logs:
				DrawSkirmishAILogs(skirmishAI as NormalSkirmishAI);
				break;
		}

		GUI.EndScrollView();
	}

	/// <summary>
	/// Draws one tab per view for each team that has an AI, then a Close tab, in a single row at y
	/// = 4.
	/// </summary>
	private void DrawTabs()
	{
		currentY = 4;
		int columnX = xMin;
		GUI.skin.label.fontStyle = FontStyle.Bold;
		GUI.skin.label.alignment = TextAnchor.UpperLeft;

		bool showTeam1 = team1SkirmishAI != null;
		bool showTeam2 = team2SkirmishAI != null;

		if (showTeam1)
			DrawTabButton("T1 Stats", State.Team1_Info, ref columnX);
		if (showTeam2)
			DrawTabButton("T2 Stats", State.Team2_Info, ref columnX);

		if (showTeam1)
			DrawTabButton("T1 Events", State.Team1_RecentEvents, ref columnX);
		if (showTeam2)
			DrawTabButton("T2 Events", State.Team2_RecentEvents, ref columnX);

		if (showTeam1)
			DrawTabButton("T1 Shop", State.Team1_ShopEvents, ref columnX);
		if (showTeam2)
			DrawTabButton("T2 Shop", State.Team2_ShopEvents, ref columnX);

		if (showTeam1)
			DrawTabButton("T1 Logs", State.Team1_Logs, ref columnX);
		if (showTeam2)
			DrawTabButton("T2 Logs", State.Team2_Logs, ref columnX);

		DrawTabButton("Close", State.Off, ref columnX);

		GUI.skin.label.fontStyle = FontStyle.Normal;
		// Moves the cursor to the second row (y = 20) so the chosen view starts under the tabs.
		RowCount += 1;
	}

	private void DrawTabButton(string text, State state, ref int columnX)
	{
		// Width grows with the label, 10 pixels per character, e.g. "T1 Stats" is 80 pixels, and
		// the next tab starts 2 pixels after it.
		int buttonWidth = text.Length * (rowHeight / 2);
		bool tabIsSelected = this.state == state;
		Color originalBackgroundColor = GUI.backgroundColor;
		// The chosen tab is green and all others black; the old colour is restored afterwards so
		// later controls are not tinted.
		GUI.backgroundColor = !tabIsSelected ? Color.black : Color.green;
		if (GUI.Button(new Rect(columnX, currentY, buttonWidth, rowHeight), text))
		{
			this.state = state;
		}
		GUI.backgroundColor = originalBackgroundColor;
		columnX += buttonWidth + topMargin;
	}

	/// <summary>
	/// Draws debug lines in the world, not in the window, from each unit of each group of the
	/// chosen team's ClassicSkirmishAI to the group centre. AIs of other types are skipped.
	/// </summary>
	private void DrawTeamLines()
	{
		for (int skirmishAIIndex = 0, skirmishAICount = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count; skirmishAIIndex < skirmishAICount; ++skirmishAIIndex)
		{
			SkirmishAI skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs[skirmishAIIndex];
			// An AI passes only if its team matches the chosen Draw state; an AI on neither Team1
			// nor Team2 passes in both.
			if ((skirmishAI.Team != TeamId.Team1 || state == State.Team1_Draw) &&
				(skirmishAI.Team != TeamId.Team2 || state == State.Team2_Draw))
			{
				ClassicSkirmishAI classicSkirmishAI = skirmishAI as ClassicSkirmishAI;
				if (classicSkirmishAI == null)
					continue;

				for (int groupIndex = 0, groupCount = classicSkirmishAI.allGroups.Count; groupIndex < groupCount; ++groupIndex)
				{
					UnitGroup group = classicSkirmishAI.allGroups[groupIndex].unitGroup;
					if (group != null)
					{
						foreach (ServerUnit unit in group.units)
						{
							UnitGroup.UnitJoiningState joiningState = group.GetJoiningState(unit.clientUnit);
							// Green for NotInGroup, yellow for JoiningInGroup, red for any other
							// state.
							var lineColor = (joiningState == UnitGroup.UnitJoiningState.NotInGroup ?
								Color.green :
								Color.red);
							if (joiningState == UnitGroup.UnitJoiningState.JoiningInGroup)
							{
								lineColor = Color.yellow;
							}
							Debug.DrawLine(unit.ServerPosition, group.center, lineColor);
						}

						// Units still joining get the same lines, so a maintainer can compare them
						// with the members above.
						foreach (ServerUnit unit in group.joiningUnits)
						{
							UnitGroup.UnitJoiningState joiningState = group.GetJoiningState(unit.clientUnit);
							var lineColor = (joiningState == UnitGroup.UnitJoiningState.NotInGroup ?
								Color.green :
								Color.red);
							if (joiningState == UnitGroup.UnitJoiningState.JoiningInGroup)
							{
								lineColor = Color.yellow;
							}
							Debug.DrawLine(unit.ServerPosition, group.center, lineColor);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Lists the chosen AI's groups in four columns, 300, 400, 250 and 50 pixels wide, starting at
	/// x = 100, under a bold header row.
	/// </summary>
	private void DrawTeamInfo(SkirmishAI skirmishAI)
	{
		int columnX = xMin;
		const int groupNameWidth = 300;
		const int commandWidth = 400;
		const int groupCountsWidth = 250;
		const int helpWidth = 50;

		GUI.skin.label.fontStyle = FontStyle.Bold;
		GUI.skin.label.alignment = TextAnchor.UpperLeft;
		GUI.Label(new Rect(columnX, currentY, groupNameWidth, rowHeight), "Group name");
		GUI.Label(new Rect(columnX + groupNameWidth, currentY, commandWidth, rowHeight), "Command");
		GUI.Label(new Rect(columnX + groupNameWidth + commandWidth, currentY, groupCountsWidth, rowHeight), "Unit counts");
		GUI.Label(new Rect(columnX + groupNameWidth + commandWidth + groupCountsWidth, currentY, helpWidth, rowHeight), "Helped group");
		RowCount += 1;

		GUI.skin.label.fontStyle = FontStyle.Normal;
		GUI.Label(new Rect(columnX, currentY, groupNameWidth, rowHeight), "Unit Count:");
		GUI.Label(new Rect(columnX + groupNameWidth, currentY, commandWidth, rowHeight),
			MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count.ToString());

		// Also ends the "Unit Count" row, because DrawPlayersInfo adds a row before drawing its
		// own lines.
		DrawPlayersInfo(skirmishAI, columnX, groupNameWidth + commandWidth + groupCountsWidth + helpWidth);

		for (int groupIndex = 0, groupCount = skirmishAI.GetGroupCount(); groupIndex < groupCount; ++groupIndex)
		{
			string groupName;
			string mainOrder;
			string additionalOrder;
			string unitCounts;
			string helpInformation;
			skirmishAI.GetGroupInfoText(groupIndex, out groupName, out mainOrder, out additionalOrder, out unitCounts, out helpInformation);
			GUI.Label(new Rect(columnX, currentY, groupNameWidth, rowHeight), groupName);
			// The additional order is shown in brackets after the main order, e.g. "Attack
			// (Hold)".
			GUI.Label(new Rect(columnX + groupNameWidth, currentY, commandWidth, rowHeight), mainOrder + " (" + additionalOrder + ")");
			GUI.Label(new Rect(columnX + groupNameWidth + commandWidth, currentY, groupCountsWidth, rowHeight), unitCounts);
			GUI.Label(new Rect(columnX + groupNameWidth + commandWidth + groupCountsWidth, currentY, helpWidth, rowHeight), helpInformation);
			RowCount += 1;
		}
	}

	/// <summary>
	/// Writes one bold "AI:" row per non-empty line of the AI's info text, starting one row below
	/// the cursor.
	/// </summary>
	private void DrawPlayersInfo(SkirmishAI skirmishAI, int x, int width)
	{
		GUI.backgroundColor = Color.gray;
		GUI.skin.label.fontStyle = FontStyle.Bold;
		string[] playerInfos = skirmishAI.GetSkirmishInfoText().Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
		RowCount += 1;
		foreach (string playerInfo in playerInfos)
		{
			GUI.Label(new Rect(x, currentY, width, rowHeight), "AI: " + playerInfo);
			RowCount += 1;
		}
		GUI.skin.label.fontStyle = FontStyle.Normal;
	}

	private void DrawRecentEvents(SkirmishAI currentSkirmishAI)
	{
		if (currentSkirmishAI == null)
		{
			return;
		}

		int xEvtTypeStart = xMin;
		// Fixed column edges at 100, 600 and 800 give widths of 500, 200 and 300 pixels.
		int xInterestedStart = 600;
		int xIsHandledStart = 800;
		int xEvtTypeWidth = xInterestedStart - xEvtTypeStart;
		int xInterestedWidth = xIsHandledStart - xInterestedStart;
		int xIsHandledWidth = 300;

		DrawPlayersInfo(currentSkirmishAI, xEvtTypeStart, xEvtTypeWidth + xInterestedWidth + xIsHandledWidth);
		GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth + xInterestedWidth + xIsHandledWidth, rowHeight), separator);
		RowCount += 1;
		// Leaves a blank row between the separator and the event header.
		RowCount += 1;

		GUI.skin.label.fontStyle = FontStyle.Bold;
		GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth, rowHeight), "EVENT TYPE");
		GUI.Label(new Rect(xInterestedStart, currentY, xInterestedWidth, rowHeight), "INTERESTED");
		GUI.Label(new Rect(xIsHandledStart, currentY, xIsHandledWidth, rowHeight), "IS BEING HANDLED");
		GUI.skin.label.fontStyle = FontStyle.Normal;
		RowCount += 1;

		// Shows only recent events the chosen team is interested in, each followed by its
		// reactions indented to the second column.
		foreach (var recentEvent in MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.RecentEvents.Where(re => re.IsTeamInterested(currentSkirmishAI.Team)))
		{
			GUI.skin.label.fontStyle = FontStyle.Bold;
			GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth, rowHeight), recentEvent.EventType.ToString());
			GUI.skin.label.fontStyle = FontStyle.Normal;
			GUI.Label(new Rect(xInterestedStart, currentY, xInterestedWidth, rowHeight), recentEvent.TrackingPlayerCount.ToString());
			GUI.Label(new Rect(xIsHandledStart, currentY, xIsHandledWidth, rowHeight), recentEvent.IsBeingHandled.ToString());
			RowCount += 1;

			foreach (var reaction in recentEvent.Reactions)
			{
				GUI.Label(new Rect(xInterestedStart, currentY, xEvtTypeWidth + xIsHandledWidth, rowHeight), reaction.ToString());
				RowCount += 1;
			}
		}
		RowCount += 1;
		GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth + xInterestedWidth + xIsHandledWidth, rowHeight), separator);
		RowCount += 1;

		GUI.skin.label.fontStyle = FontStyle.Bold;
		GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth / 2, rowHeight), "AIRSTRIKE");
		// The airstrike type and reason share the first column, 250 pixels each.
		GUI.Label(new Rect(xEvtTypeStart + xEvtTypeWidth / 2, currentY, xEvtTypeWidth / 2, rowHeight), "REASON");
		GUI.Label(new Rect(xInterestedStart, currentY, xInterestedWidth, rowHeight), "TARGET POSITION");
		GUI.Label(new Rect(xIsHandledStart, currentY, xIsHandledWidth, rowHeight), "TIME SINCE DISPATCH");
		GUI.skin.label.fontStyle = FontStyle.Normal;
		RowCount += 1;

		GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth + xInterestedWidth + xIsHandledWidth, rowHeight), separator);
		RowCount += 1;

		// Any exception while listing the pending airstrikes is discarded, and the rest of that
		// list is not drawn for this pass.
		try
		{
			foreach (var pe in currentSkirmishAI.pendingAirstrikes)
			{
				GUI.skin.label.fontStyle = FontStyle.Bold;
				GUI.Label(new Rect(xEvtTypeStart, currentY, xEvtTypeWidth, rowHeight), pe.Type.ToString());
				GUI.skin.label.fontStyle = FontStyle.Normal;
				GUI.Label(new Rect(xEvtTypeStart + xEvtTypeWidth / 2, currentY, xEvtTypeWidth / 2, rowHeight), pe.DebugDescription);
				GUI.Label(new Rect(xInterestedStart, currentY, xInterestedWidth, rowHeight), pe.TargetPosition.ToString());
				// Time since dispatch is formatted with "N0", so no decimals are shown.
				GUI.Label(new Rect(xIsHandledStart, currentY, xIsHandledWidth, rowHeight), pe.TimeSinceDispatch.ToString("N0"));
				RowCount += 1;
			}
		}
		catch { }
	}

	/// <summary>
	/// Shows each AI player's prestige, air budget, purchase tier and deliveries; the two toggles
	/// keep their values in fields between passes.
	/// </summary>
	private void DrawShopInfo(NormalSkirmishAI skirmishAI)
	{
		if (skirmishAI == null)
			return;

		int columnX = xMin;
		const int destNameWidth = 300;
		const int unitsWidth = 400;
		const int orderTimeWidth = 150;

		showCompletedDeliveries = GUI.Toggle(new Rect(columnX, currentY, destNameWidth + unitsWidth, rowHeight), showCompletedDeliveries, "Show Completed Orders");
		showBuyingInfoDetails = GUI.Toggle(new Rect(columnX + destNameWidth + unitsWidth, currentY, orderTimeWidth + 150, rowHeight), showBuyingInfoDetails, "Show Buying Details");
		RowCount += 1;

		GUI.skin.label.fontStyle = FontStyle.Bold;
		GUI.skin.label.alignment = TextAnchor.UpperLeft;
		GUI.Label(new Rect(columnX, currentY, destNameWidth, rowHeight), "Dest Group");
		GUI.Label(new Rect(columnX + destNameWidth, currentY, unitsWidth, rowHeight), "Units");
		GUI.Label(new Rect(columnX + destNameWidth + unitsWidth, currentY, orderTimeWidth, rowHeight), "Order Time");
		RowCount += 1;

		bool hasShownTierTooltip = false;
		foreach (var player in skirmishAI.AIPlayers)
		{
			RowCount += 1;
			GUI.skin.label.fontStyle = FontStyle.Bold;
			// Tier index is the position of the player's current tier in their purchase tier list.
			int tierIdx = player.DominationAIBehaviour.purchaseTiers.IndexOf(skirmishAI.GetCurrentTierForPlayer(player));
			int generalIdx = System.Array.FindIndex(MultiplayerPrototype.instance.generals, g => g.GID == player.mpGeneralID);
			MultiplayerGeneral general = MultiplayerPrototype.instance.generals[generalIdx];
			string playerInfo = string.Format("{0}, {1} with Prestige {2}, Air Budget {3}.", player.playerName, general.name, player.PrestigeAvailable, player.dominationAirSupport.CurrentBudget);
			string tierTooltip = skirmishAI.GetCurrentTierCalculationString(player, true);

			// Once the mouse is over a player's tier button, GUI.tooltip is no longer empty; its
			// text is drawn in a box under the button and cleared, and the players after it get no
			// tier button in this pass.
			if (!hasShownTierTooltip)
			{
				GUI.Button(new Rect(columnX + destNameWidth + unitsWidth + orderTimeWidth, currentY, 150, rowHeight), new GUIContent("Tier " + tierIdx, tierTooltip));
				hasShownTierTooltip = !string.IsNullOrEmpty(GUI.tooltip);
				if (hasShownTierTooltip)
				{
					GUI.Box(new Rect(columnX + destNameWidth + unitsWidth + orderTimeWidth, currentY + rowHeight, 150, 100), GUI.tooltip);
					GUI.tooltip = null;
				}
			}

			GUI.Label(new Rect(columnX, currentY, destNameWidth + unitsWidth + orderTimeWidth + 1050, rowHeight), playerInfo);
			RowCount += 1;

			if (showBuyingInfoDetails)
			{
				string buyingInfo = skirmishAI.buyingPreferenceInfos[player].ToString();
				GUI.Label(new Rect(columnX + rowHeight, currentY, destNameWidth + unitsWidth + orderTimeWidth + 1050, rowHeight), buyingInfo);
				RowCount += 1;
			}

			List<ServerUnit.DeliveryInfo> deliveries = (skirmishAI.Team == TeamId.Team1 ? currentTeam1Deliveries : currentTeam2Deliveries);
			List<ServerUnit.DeliveryInfo> cache = (skirmishAI.Team == TeamId.Team1 ? cachedTeam1Deliveries : cachedTeam2Deliveries);
			// Merges the pending and cached deliveries without duplicates and keeps those for this
			// player. Pending ones come first, because false sorts before true, then those with
			// the latest earliest order time.
			var playerDeliveries = deliveries.Union(cache).Where(d => d.HasDeliveryForPlayer(player)).OrderBy(d => !deliveries.Contains(d)).ThenByDescending(d => d.deliveries.Min(del => del.OrderTime));
			if (playerDeliveries.Count() == 0)
			{
				Debug.Log("There are no deliveries for player " + player.ident);
			}
			foreach (var pendingDelivery in playerDeliveries)
			{
				bool isPending = deliveries.Contains(pendingDelivery);
				// A delivery missing from the current list is treated as completed and is hidden
				// when the toggle is off.
				if (!showCompletedDeliveries && !isPending)
					continue;

				foreach (var deliveryGroup in pendingDelivery.deliveries.Where(del => del.OrderingPlayer == player))
				{
					GUI.skin.label.fontStyle = FontStyle.Normal;
					// Completed deliveries are drawn in gray; the colour is reset to white after
					// each player.
					GUI.contentColor = !isPending ? Color.gray : Color.white;
					GUI.Label(new Rect(columnX, currentY, destNameWidth, rowHeight), deliveryGroup.groupToAddAfterUnload.name);
					GUI.Label(new Rect(columnX + destNameWidth, currentY, unitsWidth, rowHeight), deliveryGroup.ToString());
					// Shows order time as minutes:seconds, e.g. 125.7 gives 125 / 60 = 2 and 125 %
					// 60 = 5, so "2:05".
					GUI.Label(new Rect(columnX + destNameWidth + unitsWidth, currentY, orderTimeWidth, rowHeight), string.Format("{0}:{1:00}", (int)deliveryGroup.OrderTime / 60, (int)deliveryGroup.OrderTime % 60));
					RowCount += 1;
				}
			}
			GUI.contentColor = Color.white;
		}
	}

	/// <summary>
	/// Writes each log entry of the AI on its own 300 pixel row, in list order.
	/// </summary>
	private void DrawSkirmishAILogs(NormalSkirmishAI skirmishAI)
	{
		if (skirmishAI == null)
			return;

		int columnX = xMin;
		const int destNameWidth = 300;

		foreach(string log in skirmishAI.logEntries)
		{
			GUI.Label(new Rect(columnX, currentY, destNameWidth, rowHeight), log);
			RowCount += 1;
		}
	}
#pragma warning restore 162
	#endregion
}
