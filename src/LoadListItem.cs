using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A row of a menu list (missions, maps, matches). Turning its Toggle on tells the panel that
/// made it, by an "OnSelect" message with the row's index; the mouse over it marks it highlighted.
/// </summary>
public class LoadListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	internal int index;
	internal bool isHighlighted;

	private GameObject panel;
	private Text label;

	private static Color normal = Color.white;
	private static Color highlighted = new Color32(255, 210, 90, 255);

	internal void Init(int index, string text, GameObject panel)
	{
		this.index = index;
		this.panel = panel;
		label = transform.Find("Text").GetComponent<Text>();
		label.text = text;
		GetComponent<Toggle>().onValueChanged.AddListener(OnValueChanged);
	}

	private void OnValueChanged(bool isOn)
	{
		if (isOn)
		{
			panel.SendMessage("OnSelect", index);
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		isHighlighted = true;
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		isHighlighted = false;
	}

	/// <summary>
	/// Called each frame by the panel while the row shows: a highlighted row, or the one the
	/// controller has selected, is drawn in the highlight colour.
	/// </summary>
	internal void ClientUpdate()
	{
		if (label == null)
		{
			return;
		}
		bool selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
		label.color = (isHighlighted || selected) ? highlighted : normal;
	}
}
