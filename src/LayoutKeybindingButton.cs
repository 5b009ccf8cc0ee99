/*
 * One key binding row in the layouts screen: it shows the localized name of the key bound to its
 * command and forwards clicks and hovers to LayoutsUI. Init must run before any other member,
 * since it sets the command, owner and caption that they all use.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LayoutKeybindingButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    protected Text caption;
    protected LayoutsUI layoutsUI;
    protected GameObject self;
    internal KeyboardCommand KeyboardCommand { get; private set; }

    internal void Init(KeyboardCommand keyboardCommand, LayoutsUI layoutsUI, GameObject self)
    {
        KeyboardCommand = keyboardCommand;
        this.layoutsUI = layoutsUI;
        this.self = self;
        // Searches the hierarchy recursively for a child named "Key"; its Text shows the key name.
        caption = Utils.FindChildRecursive(this.transform, "Key").GetComponent<Text>();
        UpdateVisualisation();
    }

    public void UpdateVisualisation()
    {
        KeyCode keyCode = KeyboardLayoutSchemes.GetKeyCodeByCommand(KeyboardCommand);
        string keyName = KeyboardLayoutSchemes.keyCodesAndLocalisationKeys[keyCode];
        caption.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(keyName);

        // Highlights the row for the command selected in LayoutsUI in white; every other row's
        // background is made fully transparent.
        Utils.GetComponentInChildren_NoParent<Image>(self).color = (KeyboardCommand == layoutsUI.SelectedKeyboardCommand ? Color.white :  new Color(1f, 1f, 1f, 0f));
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        // Only the left button selects a row; middle and right clicks are ignored.
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Middle ||
            eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            return;

        layoutsUI.OnClickKey(self);
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        // Hover previews are suppressed while LayoutsUI waits for a new key, and leaving a row
        // clears the preview by passing KeyboardCommand.None.
        if (!layoutsUI.ListeningForInput)
        {
            layoutsUI.UpdateExamples(KeyboardCommand);
        }
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        if (!layoutsUI.ListeningForInput)
        {
            layoutsUI.UpdateExamples(KeyboardCommand.None);
        }
    }
}
