/*
 * Debug tab that lists the recent skirmish events one team is interested in, plus that team AI's
 * pending airstrikes. Each Refresh advances a timer and redraws once it reaches refreshFrequency.
 * Switching team forces an immediate redraw. Rows are keyed by each item's hash code, so existing
 * rows update in place, and rows whose items have gone are removed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SkirmishDebugEventTab : SkirmishDebugTabBase
{
	public SkirmishDebugRow eventRowProto;
	public SkirmishDebugRow airstrikeRowProto;
	public RectTransform eventHeader;
	public RectTransform airstrikeHeader;
	public Text teamSelectorLabel;
	/// <summary>
	/// Seconds between redraws.
	/// </summary>
	public float refreshFrequency = 1f;

	private TeamId selectedTeam;
	private float timeSinceLastRefresh;

	public TeamId SelectedTeam
	{
		get { return selectedTeam; }
		// Setting the same team does nothing. A new team updates the label and forces a redraw.
		private set 
		{
			if( selectedTeam == value )
			{
				return;
			}
			selectedTeam = value;
			teamSelectorLabel.text = selectedTeam.ToString();
			Refresh( true );
		}
	}

	private void OnEnable()
	{
		eventRowProto.gameObject.SetActive(false);
		airstrikeRowProto.gameObject.SetActive( false );
		// Starting the timer at the frequency makes the first Refresh redraw immediately.
		timeSinceLastRefresh = refreshFrequency;
		teamSelectorLabel.text = selectedTeam.ToString();
	}

	public override void Refresh( bool resetBefore = false )
	{
		if (resetBefore)
		{
			// A forced refresh bypasses the throttle.
			timeSinceLastRefresh = refreshFrequency;
		}

		base.Refresh( resetBefore );

		// Each call adds one frame's delta. For example, with a frequency of 1 and frames of 1/60
		// s, the tab redraws about every 60 calls.
		timeSinceLastRefresh += Time.deltaTime;
		if (timeSinceLastRefresh >= refreshFrequency)
		{
			// Any team other than Team1 reads the team 2 AI.
			SkirmishAI currentSkirmishAI = (selectedTeam == TeamId.Team1) ? team1SkirmishAI : team2SkirmishAI;
			DrawRecentEvents( currentSkirmishAI );
			timeSinceLastRefresh = 0f;
		}
	}

	private void DrawRecentEvents( SkirmishAI currentSkirmishAI )
	{
		if (currentSkirmishAI == null || MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager == null)
		{
			return;
		}

		Dictionary<SkirmishDebugRow, SkirmishEvent> currentEventRows = new Dictionary<SkirmishDebugRow, SkirmishEvent>();
		foreach (var eventData in MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager
			.RecentEvents
			.Where(re => re.IsTeamInterested(currentSkirmishAI.Team)))
		{
			// Shows only the first reaction, or "-" when there is none.
			string firstReaction = (eventData.Reactions.Count > 0) ? eventData.Reactions.FirstOrDefault().ToString() : "-";
			object[] cols = { eventData.EventType, eventData.TrackingPlayerCount, firstReaction };
			// The hash code string is the row key, so the same event keeps its row across redraws.
			SkirmishDebugRow row = AddUpdateRow( eventData.GetHashCode().ToString(), cols, eventRowProto);
			currentEventRows.Add(row, eventData);
		}

		eventHeader.gameObject.SetActive( currentEventRows.Count > 0 );

		Dictionary<SkirmishDebugRow, SkirmishAI.AirstrikeInfo> currentAirstrikeRows = new Dictionary<SkirmishDebugRow, SkirmishAI.AirstrikeInfo>();
		foreach (var airstrike in currentSkirmishAI.pendingAirstrikes)
		{
			object[] cols = { airstrike.Type, airstrike.DebugDescription, airstrike.TargetPosition.ToString(), airstrike.TimeSinceDispatch.ToString("N0") };
			SkirmishDebugRow row = AddUpdateRow( airstrike.GetHashCode().ToString(), cols, airstrikeRowProto);
			currentAirstrikeRows.Add(row, airstrike);
		}
		airstrikeHeader.gameObject.SetActive( currentAirstrikeRows.Count > 0 );

		DisposeOfDeprecatedEvents(currentEventRows, currentAirstrikeRows);
	}

	private void DisposeOfDeprecatedEvents(Dictionary<SkirmishDebugRow, SkirmishEvent> currentEventRows, Dictionary<SkirmishDebugRow, SkirmishAI.AirstrikeInfo> currentAirstrikeRows)
	{
		// Collects first, then removes, so rows is not changed while it is being enumerated. A row
		// survives only if this redraw produced it.
		List<SkirmishDebugRow> rowsToRemove = rows.Values.Where(r => (!currentEventRows.ContainsKey(r)) && (!currentAirstrikeRows.ContainsKey(r))).ToList();

		foreach (var row in rowsToRemove)
		{
			RemoveRow( row );
		}
	}

	public void OnTeamSelectorButton()
	{
		// Flips between the two teams. The setter then redraws.
		SelectedTeam = (SelectedTeam == TeamId.Team1) ? TeamId.Team2 : TeamId.Team1;
	}
}
