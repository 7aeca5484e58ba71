/*
 * Opens the shop on its hard-currency tab and turns the outcome into a transition: a successful
 * purchase performs onPurchaseSuccess, while closing the shop or a failed purchase performs
 * onPurchaseFail. OnExit removes the handlers before closing the shop.
 */
namespace ApplicationFlowStates
{
    using Quaravel;
    using CaldaDex.Popups;
    using UnityEngine;
    using UnityEngine.UI;
    using Garravel;

    public class StatePurchaseHardCurrency : State
    {
        public Transition onPurchaseSuccess;
        public Transition onPurchaseFail;

        private PopupFactory popupFactory;
        private ShopPopup popup;

        public StatePurchaseHardCurrency (StateMachine machine, string name, DataLibrary dataLibrary, PopupFactory popupFactory) : base (machine, name)
        {
            this.popupFactory = popupFactory;
        }

        protected override void OnEnter ()
        {
            popup = popupFactory.Show ("Shop") as ShopPopup;
            popup.SetActiveTab ("hc");
            // Cancel and failure share one handler, so the transition taken does not tell them
            // apart.
            popup.onClosed += OnCancel;
            popup.onPurchaseFail += OnCancel;
            popup.onPurchaseSuccess += OnPurchaseSuccess;

            base.OnEnter ();
        }

        protected override void OnExit ()
        {
            if (popup) {
                popup.onClosed -= OnCancel;
                popup.onPurchaseFail -= OnCancel;
                popup.onPurchaseSuccess -= OnPurchaseSuccess;
                popup.Close ();
                popup = null;
            }

            base.OnExit ();
        }

        void OnCancel (Garravel.Popup popup)
        {
            onPurchaseFail.Perform ();
        }

        void OnPurchaseSuccess (Garravel.Popup popup)
        {
            onPurchaseSuccess.Perform ();
        }
    }
}
