/*
 * Runs the out-of-moves step of a level as a flow state. On entry it shows either a one-time free
 * refill popup or a paid purchase popup, and it leaves through onMovesAdded,
 * onNotEnoughHardCurrency or onGameSurrender. The paid handlers take gold first and call the
 * static Refill only when the subtraction succeeds. Refill then grows the session's extra moves,
 * saves, broadcasts the amount and performs the transition. OnExit removes the popup subscriptions
 * and the application-quit listener that OnEnter added.
 */
namespace ApplicationFlowStates
{
    using Garravel;
    using UnityEngine;
    using UnityEngine.UI;
    using CodeStage.AntiCheat.ObscuredTypes;
    using CaldaDex.Popups;

    public class StateOutOfMoves : State
    {
        public Transition onMovesAdded;
        public Transition onNotEnoughHardCurrency;
        public Transition onGameSurrender;

        DataLibrary dataLibrary;

        public StateOutOfMoves (StateMachine machine, string name, DataLibrary dataLibrary, Garravel.PopupFactory popupFactory) : base (machine, name)
        {
            this.dataLibrary = dataLibrary;
            this.popupFactory = popupFactory;
        }

        PopupFactory popupFactory;

        PurchaseMovesPopup popup;
        GenericPopupWithOneButton popupFree;

        protected override void OnEnter ()
        {
            base.OnEnter ();

            // The free refill is offered until OnFreeClick sets the user flag, and every later
            // entry goes to the paid popup.
            if (dataLibrary.userData.WasFreeMovesRefillGived()) {
                popup = popupFactory.Show("out_of_moves") as PurchaseMovesPopup;
                popup.onPurchaseMovesClick += OnPurchaseMoves;
                popup.onPurchaseMovesClick2 += OnPurchaseMoves2;
                popup.onGameSurrenderClick += OnGameSurrender;
            } else {
                var gameData = dataLibrary.gameData;
                var count = gameData.AdditionalMovesCount;
                var cost = gameData.AdditionalMovesCost;

                popupFree = popupFactory.Show("noMoreMovesFreeRefill") as GenericPopupWithOneButton;
                popupFree.SetTitleLocalizationKey("no_moves_popup_free_refill.title");
                // Count and cost are passed as format arguments to each localized text, so the
                // free popup quotes the same numbers as the paid offer.
                popupFree.SetMessageLocalizationKey("no_moves_popup_free_refill.description", count, cost);
                popupFree.SetHintLocalizationKey("no_moves_popup_free_refill.value", count, cost);
                popupFree.SetButton1LabelLocalizationKey("no_moves_popup_free_refill.button", count, cost);
                popupFree.SetButton1Enabled(true);
                // With the close button off, the only way out of the free popup is its button,
                // which leads to OnFreeClick.
                popupFree.SetCloseButtonEnable(false);
                popupFree.onAnyButtonClick += OnFreeClick;
            }
			// Quitting while this state is active counts as a surrender, so the level is closed
			// out through onGameSurrender.
			Evt.Register ("flowEventApplicationQuits", OnApplicationQuits);
        }

		void OnApplicationQuits()
		{
			onGameSurrender.Perform ();
		}

        protected override void OnExit ()
        {
			Evt.Unregister ("flowEventApplicationQuits", OnApplicationQuits);

            // Each entry creates only one of the two popups. Handlers are removed before Close so
            // that none of them fires during or after closing.
            if (popup) {
                popup.onPurchaseMovesClick -= OnPurchaseMoves;
                popup.onPurchaseMovesClick2 -= OnPurchaseMoves2;
                popup.onGameSurrenderClick -= OnGameSurrender;
                popup.Close ();
                popup = null;
            }

            if (popupFree) {
                popupFree.onAnyButtonClick -= OnFreeClick;
                popupFree.Close ();
                popupFree = null;
            }

            popup = null;
            base.OnExit ();
        }

        void OnPurchaseMoves (Garravel.Popup popup)
        {
            var gameData = dataLibrary.gameData;
            var userData = dataLibrary.userData;

            // Math.Abs makes the charge independent of the configured sign, so a cost of 50 or -50
            // takes 50 gold either way.
            var cost = System.Math.Abs (gameData.AdditionalMovesCost);

            // Saving and refilling happen only when the subtraction succeeds. Otherwise the failed
            // transaction is reported with the current balance and the flow goes to
            // onNotEnoughHardCurrency.
            if (userData.gold.TrySubstract (cost)) {
                dataLibrary.Synchronize (false);
                Refill(dataLibrary, onMovesAdded);
            } else {
                MetricsBroker.TransactionFailed("more_moves", cost, userData.gold.GetValue(), MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency);
                onNotEnoughHardCurrency.Perform ();
            }
        }

        void OnPurchaseMoves2 (Garravel.Popup popup)
        {
            var gameData = dataLibrary.gameData;
            var userData = dataLibrary.userData;

            // Same path as OnPurchaseMoves, but priced from AdditionalMovesWithSpecialCost and
            // refilled through the special branch of Refill.
            var cost = System.Math.Abs (gameData.AdditionalMovesWithSpecialCost);

            if (userData.gold.TrySubstract (cost)) {
                dataLibrary.Synchronize (false);
                Refill(dataLibrary, onMovesAdded, true);
            } else {
                MetricsBroker.TransactionFailed("more_moves_with_special", cost, userData.gold.GetValue(), MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency);
                onNotEnoughHardCurrency.Perform ();
            }
        }

        void OnGameSurrender (Garravel.Popup popup)
        {
            onGameSurrender.Perform ();
        }

        void OnFreeClick (Garravel.Popup popup)
        {
            var userData = dataLibrary.userData;

            // The flag is set before the Synchronize call that follows, so the one-time grant is
            // recorded together with the save.
            userData.SetFreeMovesRefillGived(true);
            dataLibrary.Synchronize (false);
            Refill(dataLibrary, onMovesAdded);
        }

        /// <summary>
        /// Public and static so other code can grant moves with the same sequence. It charges
        /// nothing itself, so callers must take any gold first.
        /// </summary>
        public static void Refill (DataLibrary dataLibrary, Transition onMovesAdded, bool withSpecial = false)
        {
            var gameData = dataLibrary.gameData;

            int cost, amount;

            // The special branch also stores retrySpecial and the configured special type in user
            // custom data, and it dispatches "sgoe trigger" after the transition.
            if (withSpecial) {
                cost = gameData.AdditionalMovesWithSpecialCost;
                amount = gameData.AdditionalMovesWithSpecialCount; 
                dataLibrary.sessionData.additionalMoves += amount;
                dataLibrary.userData.SetCustomData ("retrySpecial", true);
                dataLibrary.userData.SetCustomData ("retrySpecial_custom", gameData.AdditionalMovesSpecialType);
                dataLibrary.Synchronize (false);
                // Listeners receive only the amount just added, not the session total.
                Evt<int>.Dispatch ("flowEventAddMoves", amount);
                onMovesAdded.Perform ();
                Evt.Dispatch ("sgoe trigger");
            } else {
                cost = gameData.AdditionalMovesCost;
                amount = gameData.AdditionalMovesCount;
                dataLibrary.sessionData.additionalMoves += amount;
                dataLibrary.Synchronize (false);
                Evt<int>.Dispatch ("flowEventAddMoves", amount);
                onMovesAdded.Perform ();
            }

            // The metric is sent only when a connect client exists, and it reports the session
            // total: with 5 extra moves already granted and a count of 5, it records 10.
            if (ApplicationManager.instance.quaravelConnect != null) {
                MetricsBroker.Transaction("extraMoves", ApplicationManager.instance.quaravelConnect.ClientId,
                    dataLibrary.sessionData.additionalMoves, 
                    cost, 
                    dataLibrary.userData.unlockedLevel.GetValue(),
                    -1);
            }
        }
    }
}
