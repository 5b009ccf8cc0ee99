/*
 * A keybinding list entry that passes left clicks on to the layouts UI and does nothing on hover.
 */
using UnityEngine.EventSystems;

public class LayoutKeybindingListItem : LayoutKeybindingButton
{
	public override void OnPointerClick(PointerEventData eventData)
	{
		// Middle and right clicks are ignored; any other button reports this item to OnClickKey.
		bool flag = eventData.button == PointerEventData.InputButton.Middle || eventData.button == PointerEventData.InputButton.Right;
		if (!flag)
		{
			this.layoutsUI.OnClickKey(this.self);
		}
	}

	public override void OnPointerEnter(PointerEventData eventData)
	{
	}

	public override void OnPointerExit(PointerEventData eventData)
	{
	}
}
