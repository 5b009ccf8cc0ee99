using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The in-game objective list: one line per objective the server created, its text localized and
/// formatted with the objective's arguments, coloured by state, hidden or removed on request, and
/// the markers each objective shows. Also keeps the reinforcement requests and zeppelin captures
/// announced to the local team.
/// </summary>
public class ObjectiveUI : MonoBehaviourSingleton<ObjectiveUI>
{
	// The button that opens the list; clicks on it do not reach the map.
	public GameObject button;
	// Parent of the objective lines, and the line that is copied for each objective.
	public RectTransform objectiveList;
	public Text objectiveTextPrefab;
	public Color activeColor = Color.white;
	public Color successColor = Color.green;
	public Color failedColor = Color.red;

	internal class ClientMarker
	{
		internal Marker marker;
		internal Vector3 position;
		internal MarkerType type;
		internal MarkerSize size;
		internal MarkerMode mode;
	}

	internal class ClientObjective
	{
		internal Objective objective;
		internal string text;
		internal object[] list;
		internal Objective.ObjectiveState state;
		internal bool hidden;
		internal bool dirty = true;
		internal Text label;
		internal readonly List<ClientMarker> markers = new List<ClientMarker>();

		internal void OnAddMarkerEvent(Marker marker, Vector3 position, MarkerType type, MarkerSize size, MarkerMode mode)
		{
			markers.Add(new ClientMarker { marker = marker, position = position, type = type, size = size, mode = mode });
		}

		internal void OnRemoveMarker(Marker marker)
		{
			markers.RemoveAll(m => m.marker == marker);
		}

		// The localized text with the objective's arguments filled in.
		internal string GetDisplayText()
		{
			string localized = MonoBehaviourSingleton<Localization>.instance ? MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text) : text;
			return list != null && list.Length > 0 ? string.Format(localized, list) : localized;
		}
	}

	internal class ReinforcementRequest
	{
		internal UnitGroup group;
		internal TeamId team;
	}

	internal readonly List<ClientObjective> objectives = new List<ClientObjective>();
	internal readonly List<ReinforcementRequest> reinforcementRequests = new List<ReinforcementRequest>();
	// Zeppelin groups being captured, with the team that captures them.
	internal readonly Dictionary<UnitGroup, TeamId> capturedZeppelinGroups = new Dictionary<UnitGroup, TeamId>();

	internal ClientObjective GetClientObjective(Objective objective)
	{
		return objectives.Find(o => o.objective == objective);
	}

	internal ClientObjective OnCreateObjectiveEvent(Objective objective, string text, object[] list)
	{
		ClientObjective clientObjective = new ClientObjective { objective = objective, text = text, list = list };
		if (objectiveTextPrefab != null && objectiveList != null)
		{
			clientObjective.label = Instantiate(objectiveTextPrefab, objectiveList);
		}
		objectives.Add(clientObjective);
		return clientObjective;
	}

	internal void UpdateObjectiveText(Objective objective, string text, object[] list)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective == null)
			return;
		clientObjective.text = text;
		clientObjective.list = list;
		clientObjective.dirty = true;
	}

	internal void SetObjectiveSuccess(Objective objective)
	{
		SetState(objective, Objective.ObjectiveState.Success);
	}

	internal void SetObjectiveFailed(Objective objective)
	{
		SetState(objective, Objective.ObjectiveState.Failed);
	}

	void SetState(Objective objective, Objective.ObjectiveState state)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective == null)
			return;
		clientObjective.state = state;
		clientObjective.dirty = true;
	}

	internal void HideObjective(Objective objective)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective == null)
			return;
		clientObjective.hidden = true;
		clientObjective.dirty = true;
	}

	// Removes the objective's line and its markers.
	internal void DeleteObjective(Objective objective)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective == null)
			return;
		if (clientObjective.label)
			Destroy(clientObjective.label.gameObject);
		objectives.Remove(clientObjective);
	}

	internal void OnAddMarkerEvent(Objective objective, Marker marker, Vector3 position, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective != null)
			clientObjective.OnAddMarkerEvent(marker, position, type, size, mode);
	}

	internal void OnRemoveMarker(Objective objective, Marker marker)
	{
		ClientObjective clientObjective = GetClientObjective(objective);
		if (clientObjective != null)
			clientObjective.OnRemoveMarker(marker);
	}

	// Reinforcements called for the local team are listed and announced.
	internal void RequestClientReinforcement(UnitGroup group, TeamId team)
	{
		if (team != MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayerTeam())
			return;
		reinforcementRequests.Add(new ReinforcementRequest { group = group, team = team });
		if (EventSystemUI.instance)
			EventSystemUI.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveReinforcements);
	}

	// state: the capture of the zeppelin group by team started (true) or ended (false).
	internal void CaptureZeppelinGroupEvent(UnitGroup group, TeamId team, bool state)
	{
		if (state)
			capturedZeppelinGroups[group] = team;
		else
			capturedZeppelinGroups.Remove(group);
	}

	// Refreshes the lines whose objective changed.
	internal void ClientUpdate()
	{
		for (int i = 0; i < objectives.Count; i++)
		{
			ClientObjective clientObjective = objectives[i];
			if (!clientObjective.dirty)
				continue;
			clientObjective.dirty = false;
			if (!clientObjective.label)
				continue;
			clientObjective.label.gameObject.SetActive(!clientObjective.hidden);
			clientObjective.label.text = clientObjective.GetDisplayText();
			clientObjective.label.color = clientObjective.state == Objective.ObjectiveState.Success ? successColor
				: clientObjective.state == Objective.ObjectiveState.Failed ? failedColor : activeColor;
		}
	}

	// Leaving the level clears the list.
	internal void LevelExit()
	{
		for (int i = objectives.Count - 1; i >= 0; i--)
		{
			DeleteObjective(objectives[i].objective);
		}
		reinforcementRequests.Clear();
		capturedZeppelinGroups.Clear();
	}
}
