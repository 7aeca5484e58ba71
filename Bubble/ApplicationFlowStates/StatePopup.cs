/*
 * Wraps one generic popup as a flow state. The popup named in the constructor is shown on entry,
 * its close and button events are mapped to four optional transitions, and it is closed on exit.
 * The setupPopup hook lets the owner adjust the popup after the state has attached its handlers.
 * Each handler compares the sender with the current popup, so events from a different popup
 * instance are ignored.
 */
namespace ApplicationFlowStates
{
    using UnityEngine;
    using UnityEngine.UI;

    using Garravel;

    public class StatePopup : State
    {
        public Transition onCloseClick;
        public Transition onButton1Click;
        public Transition onButton2Click;
        public Transition onClosed;

        /// <summary>
        /// Called with the shown popup at the end of OnEnter, after the handlers are attached; it
        /// may be left null.
        /// </summary>
        public System.Action<Popup> setupPopup;

        PopupFactory popupFactory;
        string popupName;
        PopupClassType type;
        bool autoCloseOnAnyButtonClick;
        PopupPriority priority;

        Popup popup;

        public StatePopup (StateMachine machine, string name, PopupFactory popupFactory, string popupName, PopupClassType type, bool autoCloseOnAnyButtonClick = true, PopupPriority priority = PopupPriority.Normal) : base (machine, name)
        {
            this.popupFactory = popupFactory;
            this.popupName = popupName;
            this.type = type;
            this.autoCloseOnAnyButtonClick = autoCloseOnAnyButtonClick;
            this.priority = priority;
        }

        protected override void OnEnter ()
        {
            base.OnEnter ();
            popup = popupFactory.Show (popupName);

            if (type == PopupClassType.GenericWithOneButton) {
                // This is a direct cast, so if the shown popup's class does not match the given
                // type, it throws here instead of skipping the wiring.
                var castedPopup = (GenericPopupWithOneButton)popup;
                castedPopup.autoCloseOnAnyButtonClick = autoCloseOnAnyButtonClick;
                castedPopup.priority = priority;

                castedPopup.onClosed += OnClosed;
                castedPopup.onCloseClick += OnCloseClick;
                castedPopup.onButton1Click += OnButton1Click;
            } else if (type == PopupClassType.GenericWithTwoButtons) {
                var castedPopup = (GenericPopupWithTwoButtons)popup;
                castedPopup.autoCloseOnAnyButtonClick = autoCloseOnAnyButtonClick;
                castedPopup.priority = priority;

                castedPopup.onClosed += OnClosed;
                castedPopup.onCloseClick += OnCloseClick;
                castedPopup.onButton1Click += OnButton1Click;
                castedPopup.onButton2Click += OnButton2Click;
            }

            if (setupPopup != null) {
                setupPopup (popup);
            }
        }

        protected override void OnExit ()
        {
            ClosePopup ();
            base.OnExit ();
        }

        public void ClosePopup ()
        {
            // Because the field is cleared afterwards, a second call does nothing.
            if (popup != null) {
                popup.Close ();
            }
            popup = null;
        }

        void OnCloseClick (Popup popup)
        {
            // Once ClosePopup has cleared the field, a late event from the closed popup fails this
            // check and performs nothing.
            if (popup != this.popup) {
                return;
            }
            // Transitions are optional, and a click with no transition set has no effect on the
            // flow.
            if (onCloseClick != null) {
                onCloseClick.Perform ();
            }
        }

        void OnButton1Click (Popup popup)
        {
            if (popup != this.popup) {
                return;
            }
            if (onButton1Click != null) {
                onButton1Click.Perform ();
            }
        }

        void OnButton2Click (Popup popup)
        {
            if (popup != this.popup) {
                return;
            }
            if (onButton2Click != null) {
                onButton2Click.Perform ();
            }
        }

        void OnClosed (Popup popup)
        {
            if (popup != this.popup) {
                return;
            }

            if (onClosed != null) {
                onClosed.Perform ();
            }
        }

        /// <summary>
        /// Selects the concrete popup class that OnEnter casts to, and so whether button 2 gets a
        /// handler.
        /// </summary>
        public enum PopupClassType
        {
            GenericWithOneButton,
            GenericWithTwoButtons,
        }
    }
}
