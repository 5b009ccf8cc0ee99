/*
 * Objective, marker and tutorial-popup events that are forwarded to UI singletons. The objective
 * classes share the objective field from ServerObjectiveEvent, which none of their constructors
 * set, so it has to be assigned before Dispatch runs. Creation, success and failure also raise an
 * EventSystemUI notice of the matching kind. Delete, hide, text updates and marker changes raise
 * no notice.
 */
using UnityEngine;

abstract class ServerObjectiveEvent : ServerEvent
{
	/// <summary>
	/// Starts as null. Each subclass's Dispatch passes whatever has been assigned here, so an unset
	/// value reaches ObjectiveUI as null.
	/// </summary>
	internal Objective objective = null;
}	

class OnCreateObjectiveEvent : ServerObjectiveEvent
{
	string text;
	object[] list;

	/// <summary>
	/// Because of params, callers can pass format arguments inline; with no extra arguments, list
	/// is an empty array.
	/// </summary>
	internal OnCreateObjectiveEvent(string text, params object[] list)
	{
		this.text = text;
		this.list = list;
	}

	internal override void Dispatch()
	{
		// The objective is handed to ObjectiveUI before the "added" notice is shown.
		ObjectiveUI.instance.OnCreateObjectiveEvent(objective, text, list);
		EventSystemUI.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveAdded);
	}
}

class OnDeleteObjectiveEvent : ServerObjectiveEvent
{
	public OnDeleteObjectiveEvent()
	{
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.DeleteObjective(objective);
	}
}

class OnHideObjectiveEvent : ServerObjectiveEvent
{
	public OnHideObjectiveEvent()
	{
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.HideObjective(objective);
	}
}

class OnUpdateObjectiveTextEvent : ServerObjectiveEvent
{
	string text;
	object[] list;

	internal OnUpdateObjectiveTextEvent(string text, params object[] list)
	{
		this.text = text;
		this.list = list;
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.UpdateObjectiveText(objective, text, list);
	}
}

class OnSetObjectiveSuccessEvent : ServerObjectiveEvent
{
	public OnSetObjectiveSuccessEvent()
	{
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.SetObjectiveSuccess(objective);
		EventSystemUI.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveCompleted);
	}
}


class OnSetObjectiveFailedEvent : ServerObjectiveEvent
{
	public OnSetObjectiveFailedEvent()
	{
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.SetObjectiveFailed(objective);
		EventSystemUI.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveFailed);
	}
}

class OnAddMarkerEvent : ServerObjectiveEvent
{
	Marker marker;
	Vector3 pos;
	MarkerType type;
	MarkerSize size;
	MarkerMode mode;

	internal OnAddMarkerEvent(Marker marker, Vector3 pos, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		this.marker = marker;
		this.pos = pos;
		this.type = type;
		this.size = size;
		this.mode = mode;
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.OnAddMarkerEvent(objective, marker, pos, type, size, mode);
	}
}


class OnRemoveMarker : ServerObjectiveEvent
{
	Marker marker;

	internal OnRemoveMarker(Marker marker)
	{
		this.marker = marker;
	}

	internal override void Dispatch()
	{
		ObjectiveUI.instance.OnRemoveMarker(objective, marker);
	}
}

/// <summary>
/// Does not derive from ServerObjectiveEvent, so it carries no objective; the text and file name go
/// straight to TutorialSystemUI.
/// </summary>
class OnStartTutorialPopupEvent : ServerEvent
{
	string text;
	string fileName;
	
	public OnStartTutorialPopupEvent(string text, string fileName)
	{
		this.text = text;
		this.fileName = fileName;
	}
	
	internal override void Dispatch()
	{
		TutorialSystemUI.instance.OnStartTutorialPopupEvent(text, fileName);
	}
}
