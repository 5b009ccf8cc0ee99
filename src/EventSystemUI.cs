using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// On-screen notices of game events (objectives added, completed or failed, reinforcements, badges
/// earned): queued and shown one after another, each for displayTime seconds.
/// </summary>
public class EventSystemUI : MonoBehaviourSingleton<EventSystemUI>
{
	internal enum ObjectiveEventType
	{
		ObjectiveAdded,
		ObjectiveCompleted,
		ObjectiveFailed,
		ObjectiveReinforcements
	}

	public GameObject panel;
	public Text messageText;
	public float displayTime = 3f;

	internal class Notice
	{
		internal string text;
		internal Unit unit;
	}

	internal readonly Queue<Notice> queue = new Queue<Notice>();
	internal Notice current;
	float shownTime;

	internal void Show(ObjectiveEventType type)
	{
		queue.Enqueue(new Notice { text = Localize("EventSystem_" + type) });
	}

	// A badge the unit earned.
	internal void Show(BadgeType type, Unit unit)
	{
		queue.Enqueue(new Notice { text = Localize("Badge_" + type), unit = unit });
	}

	static string Localize(string key)
	{
		return MonoBehaviourSingleton<Localization>.instance ? MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key) : key;
	}

	void Update()
	{
		if (current != null && Time.unscaledTime - shownTime >= displayTime)
		{
			current = null;
		}
		if (current == null && queue.Count > 0)
		{
			current = queue.Dequeue();
			shownTime = Time.unscaledTime;
			if (messageText)
				messageText.text = current.text;
		}
		if (panel)
			panel.SetActive(current != null);
	}
}
