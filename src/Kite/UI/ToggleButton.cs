/*
 * Turns a UI Button into a one-way toggle. A click while untoggled, with toggleUponClick set,
 * marks it toggled, activates the listed objects and fires onActivated. onClicked fires on every
 * click. Setting IsToggled from code, including back to false, shows or hides the activate objects
 * and refreshes the visuals. Visual state is disabled when not interactable, otherwise toggled or
 * normal; hover appears only on an untoggled, interactable button. Only the SpriteSwap mode
 * changes anything.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace Kite.UI
{
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class ToggleButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Serializable so listeners can be wired in the Inspector. The toggle passes itself as the
        /// argument.
        /// </summary>
        [Serializable]
        public class ToggleEvent : UnityEvent< ToggleButton > {}

        public enum TransitionState
        {
            None,
            Normal,
            Hovered,
            Toggled,
            Disabled
        }

        public enum Transitions
        {
            None,
            Color,
            SpriteSwap
        }

        [System.Serializable]
        public class Transition
        {
            public Transitions transition;
            public Color toggledColor;
            public Color normalColor;
            public Color disabledColor;
            public Image swapImage;
            public Sprite normalSprite;
            public Sprite hoveredSprite;
            public Sprite toggledSprite;
            public Sprite disabledSprite;

            /// <summary>
            /// In Color and None modes the visuals are left unchanged, and the button argument is
            /// not read.
            /// </summary>
            public void DoTransition(UnityEngine.UI.Button button, TransitionState state)
            {
                switch(transition)
                {
                case Transitions.SpriteSwap:
                    switch(state)
                    {
                    // The normal sprite is assigned even when null. The other states keep the
                    // current sprite when their own sprite is null.
                    case TransitionState.Normal:
                        swapImage.sprite = normalSprite;
                        break;
                    case TransitionState.Hovered:
                        if(hoveredSprite != null)
                            swapImage.sprite = hoveredSprite;
                        break;
                    case TransitionState.Toggled:
                        if(toggledSprite != null)
                            swapImage.sprite = toggledSprite;
                        break;
                    case TransitionState.Disabled:
                        if(disabledSprite != null)
                            swapImage.sprite = disabledSprite;
                        break;
                    }
                    break;
                }
            }
        }

        private UnityEngine.UI.Button button = null;
        public UnityEngine.UI.Button Button
        {
            get
            {
                // Lazily cached. Unity's bool conversion also treats a destroyed component as
                // missing, so it is fetched again.
                if(!button)
                {
                    button = GetComponent< UnityEngine.UI.Button >();
                }

                return button;
            }
        }

        [Tooltip("Game objects to activate upon toggling.")]
        public GameObject[] activate = null;

        [Tooltip("Whether the transitions of the normal button component should be ignored.")]
        public bool ignoreButtonTransitions = false;

        [Tooltip("Whether the button can be toggled by clicking. If false, you'll need to toggle it externally.")]
        public bool toggleUponClick = true;

        public ToggleEvent onActivated;
        public ToggleEvent onClicked;

        public Transition transition = new Transition();

        private bool isToggled = false;
        public bool Interactable
        {
            // Reports false when no Button component exists.
            get { return Button && Button.interactable; }
            set { if(Button) Button.interactable = value; }
        }

        public  bool IsToggled
        {
            get { return isToggled; }
            // The setter always calls SetValue, even for an unchanged value, so activation and
            // visuals are reapplied.
            set { isToggled = value; SetValue(value); }
        }

        // ________ Unity callbacks ________
        private void Start()
        {
            if(ignoreButtonTransitions)
            {
                // Turning off the built-in transition stops it from competing with the custom
                // sprite swap.
                Button.transition = Selectable.Transition.None;
            }
        }

        private void OnEnable()
        {
            // Add OnActivated() as a listener for onClick Event
            Button.onClick.AddListener(OnActivated);
        }

        private void OnDisable()
        {
            // Remove OnActivated() as a listener for onClick Event
            Button.onClick.RemoveListener(OnActivated);
        }

        // ________ Methods ________
        protected virtual void SetValue(bool toggled)
        {
            // Set the activateion of all activators
            foreach(var obj in activate)
            {
                // The activate array must be assigned; an empty array is fine.
                obj.SetActive(toggled);
            }

            // The field is already set before this call, so SetTransitionByState sees the new
            // IsToggled value.
            SetTransitionByState();
        }

        private void SetTransitionByState()
        {
            // Do the correct transition
            TransitionState state = TransitionState.None;
            // Disabled takes priority over toggled, so a toggled but non-interactable button shows
            // the disabled sprite.
            if(!Interactable)
                state = TransitionState.Disabled;
            else if(IsToggled)
                state = TransitionState.Toggled;
            else
                state = TransitionState.Normal;
            transition.DoTransition(Button, state);
        }

        public virtual void OnActivated()
        {
            // A click never untoggles. onActivated fires only on the change from untoggled to
            // toggled.
            if(!IsToggled && toggleUponClick)
            {
                IsToggled = true;
                onActivated.Invoke(this);
            }
            // Fires on every click, including when already toggled or when toggleUponClick is
            // false.
            onClicked.Invoke(this);
        }

        // ________ Unity callbacks ________
        public void OnPointerEnter(PointerEventData eventData)
        {
            if(!IsToggled && Interactable)
            {
                // Do the correct transition
                transition.DoTransition(button, TransitionState.Hovered);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Restores whichever of disabled, toggled or normal applies, undoing the hover sprite.
            SetTransitionByState();
        }
    }
}
