/*
 * Shows the shop on its boosters tab while the state is active, and performs onClosed when that
 * shop closes itself. Leaving the state closes the shop without performing the transition, because
 * the handler is removed first.
 */
namespace ApplicationFlowStates
{
    using Garravel;
    using UnityEngine;
    using UnityEngine.UI;
    using CaldaDex.Popups;

    public class StatePurchaseItems : State
    {
        public Transition onClosed;

        Garravel.PopupFactory popupFactory;
        ShopPopup popup;

        public StatePurchaseItems (StateMachine machine, string stateName, PopupFactory popupFactory) : base (machine, stateName)
        {
            this.popupFactory = popupFactory;
        }

        protected override void OnEnter ()
        {
            base.OnEnter ();

            // IsActive is checked after base.OnEnter, so the shop opens only if the state is still
            // active once entry has finished.
            if (IsActive) {
                ShowPopup ();
            }
        }

        protected override void OnExit ()
        {
            ClosePopup ();
            base.OnExit ();
        }

        private void ShowPopup ()
        {
            // The null check keeps a repeated call from opening a second shop.
            if (popup == null) {
                popup = popupFactory.Show ("Shop") as ShopPopup;
                popup.SetActiveTab ("boosters");
                popup.onClosed += OnClosed;
            }
        }

        private void ClosePopup ()
        {
            if (popup) {
                popup.onClosed -= OnClosed;
                popup.Close ();
                popup = null;
            }
        }

        void OnClosed (Garravel.Popup popup)
        {
            if (this.popup != popup) {
                return;
            }
            onClosed.Perform ();
        }
    }
}
