using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Colours the label of a menu button: grey at rest, white while pointed at or selected, dark when
/// the button cannot be used. A button that cannot be used keeps its dark label on hover.
/// </summary>
public class MenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
	internal bool interactable = true;

	private static Color normal = new Color32(140, 140, 140, 255);
	private static Color hl = new Color32(255, 255, 255, 255);
	private static Color disabledColor = new Color32(64, 64, 64, 255);

	private void SetColor(Color color)
	{
		var text = GetComponentInChildren<Text>(true);
		if (text != null)
		{
			text.color = color;
		}
	}

	internal void SetNormal()
	{
		if (interactable)
		{
			SetColor(normal);
		}
	}

	private void SetHighlight()
	{
		if (interactable)
		{
			SetColor(hl);
		}
	}

	internal void SetInteractable(bool state)
	{
		interactable = state;
		var button = GetComponent<Button>();
		if (button != null)
		{
			button.interactable = state;
		}
		UpdateButton();
	}

	/// <summary>
	/// Shows the resting colour of the current state, also on buttons of hidden panels.
	/// </summary>
	internal void UpdateButton()
	{
		SetColor(interactable ? normal : disabledColor);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		SetHighlight();
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		SetNormal();
	}

	public void OnSelect(BaseEventData eventData)
	{
		SetHighlight();
	}

	public void OnDeselect(BaseEventData eventData)
	{
		SetNormal();
	}
}
