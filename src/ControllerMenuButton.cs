/*
 * Shows a gamepad hint icon on a menu button and hides the button outside controller mode, using
 * the icon chosen by its ButtonType. Controller.InvokeButton clicks the button when a matching pad
 * button is pressed, and Controller.InitButtons calls UpdateButton to refresh it on mode changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ControllerMenuButton : MonoBehaviour
{
    public Controller.ButtonType type;
    /// <summary>
    /// Extra pad buttons that also trigger this button in Controller.InvokeButton.
    /// </summary>
    public List<Controller.ButtonType> secondaryTypes;

    public bool keepOriginalIconInJapanese;

    internal Image image;
    internal Button button;
    Text text;
    Color originalColor;
    bool interactable = true;
    static Color disabledColor = new Color32(100, 100, 100, 255);

    private void Awake()
    {
        image = gameObject.GetComponent<Image>();
        // Falls back to the first Image on a child, in hierarchy order, when the object itself has
        // none.
        if (image == null)
        {
            foreach (var t in gameObject.GetComponentsInChildren<Transform>(true))
            {
                if (t == gameObject.transform) { continue; }

                var i = t.GetComponent<Image>();
                if (i)
                {
                    image = i;
                    break;
                }
            }
        }

        // No break, so the last Text found among the children is kept, and its colour becomes the
        // one restored on enable.
        foreach (var t in gameObject.GetComponentsInChildren<Transform>(true))
        {
            if (t == gameObject.transform) { continue; }

            var te = t.GetComponent<Text>();
            if (te)
            {
                text = te;
                originalColor = text.color;
            }
        }

        button = GetComponent<Button>();

        UpdateButton();
    }

    internal void SetInteractable(bool state)
    {
        if (interactable == state) return;
        interactable = state;

        // With no Text the state is still stored, but neither the colour nor the icon changes.
        if (!text) return;

        if (state)
        {
            text.color = originalColor;
            image.enabled = true;
        }
        else
        {
            text.color = disabledColor;
            image.enabled = false;
        }
    }

    internal void UpdateButton()
    {
        if (!MonoBehaviourSingleton<Controller>.instance) return;

        if (image && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            var actualType = type;

            image.sprite = MonoBehaviourSingleton<Controller>.instance.xboxIcons[(int)actualType];
        }

        // Deactivates the whole object outside controller mode, which also hides it from
        // Controller.InvokeButton.
        gameObject.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        SetInteractable(true);
    }

}
