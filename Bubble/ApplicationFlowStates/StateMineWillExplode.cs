/*
 * Handles the moment a mine is about to explode. If the free moves refill has already been given,
 * a purchase popup offers two paid options and surrender. Otherwise a one-button popup grants the
 * free refill. A paid option deducts gold, synchronizes and refills through StateOutOfMoves.Refill
 * with onMovesAdded, or performs onNotEnoughHardCurrency when gold is short. Exit unhooks the
 * handlers and closes whichever popup was shown.
 */
using Garravel;
using CaldaDex;
using CaldaDex.Popups;
using UnityEngine;

namespace ApplicationFlowStates
{
    public class StateMineWillExplode : State
    {
        public Transition onMovesAdded;
        public Transition onNotEnoughHardCurrency;
        public Transition onGameSurrender;

        private DataLibrary dataLibrary;
        private PopupFactory popupFactory;
        private PurchaseMovesPopup popup;
        private GenericPopupWithOneButton popupFree;

        public StateMineWillExplode(StateMachine machine, string name, DataLibrary dataLibrary, PopupFactory popupFactory) : base(machine, name)
        {
            this.dataLibrary = dataLibrary;
            this.popupFactory = popupFactory;
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // The free refill is offered only until OnFreeClick sets this flag; after that, later
            // visits get the paid popup.
            if (dataLibrary.userData.WasFreeMovesRefillGived())
            {
                popup = (PurchaseMovesPopup)popupFactory.Show("out_of_moves", null);
                popup.onPurchaseMovesClick += OnPurchaseMoves;
                popup.onPurchaseMovesClick2 += OnPurchaseMoves2;
                popup.onGameSurrenderClick += OnGameSurrender;
                popup.SetMineWillExplode();
            }
            else
            {
                GameData gameData = dataLibrary.gameData;
                int aMovesCount = gameData.AdditionalMovesCount;
                // Each free-popup text is formatted with the standard moves count and cost. For
                // example, a count of 5 and a cost of 9 put those two numbers into every string.
                int aMovesCost = (gameData.AdditionalMovesCost);

                popupFree = (GenericPopupWithOneButton)popupFactory.Show("noMoreMovesFreeRefill", null);
                popupFree.SetTitleLocalizationKey("no_moves_popup_free_refill.title");
                popupFree.SetMessageLocalizationKey("no_moves_popup_free_refill.description", aMovesCount, aMovesCost);
                popupFree.SetHintLocalizationKey("no_moves_popup_free_refill.value", aMovesCount, aMovesCost);
                popupFree.SetButton1LabelLocalizationKey("no_moves_popup_free_refill.button", aMovesCount, aMovesCost);
                popupFree.SetButton1Enabled(true);
                // With the close button disabled, the only way out of this popup is to take the
                // free refill.
                popupFree.SetCloseButtonEnable(false);
                popupFree.onAnyButtonClick += OnFreeClick;
            }

        }

        protected override void OnExit()
        {
            if (popup)
            {
                popup.onPurchaseMovesClick -= OnPurchaseMoves;
                popup.onPurchaseMovesClick2 -= OnPurchaseMoves2;
                popup.onGameSurrenderClick -= OnGameSurrender;
                popup.Close();
                popup = null;
            }
            if (popupFree)
            {
                popupFree.onAnyButtonClick -= OnFreeClick;
                popupFree.Close();
                popupFree = null;
            }
            popup = null;

            base.OnExit();
        }

        void OnPurchaseMoves(Popup popup)
        {
            GameData gameData = dataLibrary.gameData;

            // Gold is checked before anything is subtracted. With 10 gold and a cost of 9, 1 gold
            // remains. With 8 gold, the currency transition runs and nothing is charged.
            if (dataLibrary.userData.gold.GetValue() >= gameData.AdditionalMovesCost)
            {
                dataLibrary.userData.gold.Substract(gameData.AdditionalMovesCost);
                // Synchronization runs after the deduction, so the spent gold is synchronized
                // before the moves are added.
                dataLibrary.Synchronize(false);
                // Passing false selects the standard refill; OnPurchaseMoves2 passes true for the
                // special-cost variant.
                StateOutOfMoves.Refill(dataLibrary, onMovesAdded, false);
            }
            else
            {
                onNotEnoughHardCurrency.Perform();
            }
        }

        void OnPurchaseMoves2(Popup popup)
        {
            GameData gameData = dataLibrary.gameData;

            if (dataLibrary.userData.gold.GetValue() >= gameData.AdditionalMovesWithSpecialCost)
            {
                dataLibrary.userData.gold.Substract(gameData.AdditionalMovesWithSpecialCost);
                dataLibrary.Synchronize(false);
                StateOutOfMoves.Refill(dataLibrary, onMovesAdded, true);
            }
            else
            {
                onNotEnoughHardCurrency.Perform();
            }
        }

        void OnGameSurrender(Popup popup)
        {
            onGameSurrender.Perform();
        }

        void OnFreeClick(Popup popup)
        {
            UserData data = dataLibrary.userData;
            // The flag is set and synchronized before the refill, so the free offer cannot be
            // taken a second time.
            data.SetFreeMovesRefillGived(true);
            dataLibrary.Synchronize(false);
            StateOutOfMoves.Refill(dataLibrary, onMovesAdded, false);
        }
    }
}
