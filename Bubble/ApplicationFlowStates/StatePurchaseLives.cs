/*
 * Handles buying or earning lives as a flow state, either in a no-more-lives mode or as a plain
 * shop. In no-more-lives mode it first offers a one-time free full refill, shows the paid popup on
 * later entries, and watches the lives counter so that any rise above zero ends the state with
 * onPurchaseSuccess. The paid handlers take gold and call Refill only on success; Refill adds
 * lives, saves, logs a transaction and performs onPurchaseSuccess. A rewarded video grants one
 * life the same way. OnExit removes the subscriptions made on entry and closes any open popups.
 */
namespace ApplicationFlowStates
{
    using Garravel;
    using UnityEngine;
    using UnityEngine.UI;
    using CaldaDex.Popups;
    using CodeStage.AntiCheat.ObscuredTypes;

    public class StatePurchaseLives : State
    {
        public Transition onPurchaseSuccess;
        public Transition onPurchaseFail;
        public Transition onNotEnoughHardCurrency;

        DataLibrary dataLibrary;
        Garravel.PopupFactory popupFactory;

        PurchaseLivesPopup popup;
        MessageCenterMessagesPopup messageCenterPopup;
        GenericPopupWithOneButton popupFree;

        /// <summary>
        /// Set per instance in the constructor. It selects the free-refill branch and decides
        /// whether the lives listener is added.
        /// </summary>
        bool noMoreLives;
        /// <summary>
        /// When set, transactions record the moves left in the current level; otherwise they record
        /// -1.
        /// </summary>
        bool inGameplay;

        Quaravel.Connect quaravelConnect;

        public StatePurchaseLives (StateMachine machine, string name, DataLibrary dataLibrary, PopupFactory popupFactory, bool noMoreLives, Quaravel.Connect quaravelConnect, bool inGameplay) : base (machine, name)
        {
            this.dataLibrary = dataLibrary;
            this.popupFactory = popupFactory;
            this.noMoreLives = noMoreLives;
            this.inGameplay = inGameplay;
            this.quaravelConnect = quaravelConnect;
        }

        protected override void OnEnter ()
        {
            base.OnEnter ();

            if (noMoreLives) {
                var userData = dataLibrary.userData;
                // Subscribed only in this mode and removed under the same condition in OnExit, so
                // the subscription ends with the state.
                userData.lives.onChange += OnLivesChange;
            }

            // The paid popup is used outside no-more-lives mode, or once the free refill has been
            // used.
            if (noMoreLives == false || dataLibrary.userData.WasFreeLivesRefillGived ()) {
                popup = popupFactory.Show ("purchase_lives") as PurchaseLivesPopup;
                popup.onOpenMessageCenter += OnOpenMessageCenter;
                popup.onPurchaseSingleLife += OnPurchaseSingleLife;
                popup.onPurchaseLifesPack += OnPurchaseLifesPack;
                popup.onWatchVideoClick += OnWatchVideo;
                popup.onCloseClick += OnClose;
                popup.SetDecorationNoMoreLives (noMoreLives);

		      	// The popup starts from the current availability estimate, and
		      	// OnRewardedVideoAvailable switches it on after the fetch completes.
		      	popup.rewardedVideoAvailable = HeyzapController.IsVideoProbablyAvailable();
                HeyzapController.onRewardedVideoAvailable += OnRewardedVideoAvailable;
                HeyzapController.FetchRewardedVideo ();
            } else {
                var gameData = dataLibrary.gameData;
                var userData = dataLibrary.userData;

                // The free offer refills to the maximum, and its text also quotes the paid
                // full-refill cost.
                var lifesAmount = userData.lives.GetMaxValue ();
                var fullLifesCost = gameData.FullLivesRefillCost;

                popupFree = popupFactory.Show ("noMoreLivesFreeRefill") as GenericPopupWithOneButton;
                popupFree.SetTitleLocalizationKey ("no_lives_free_refill.title");
                popupFree.SetMessageLocalizationKey ("no_lives_free_refill.description", lifesAmount, fullLifesCost);
                popupFree.SetButton1LabelLocalizationKey ("no_lives_free_refill.button", lifesAmount, fullLifesCost);
                popupFree.SetButton1Enabled (true);
                // With no close button, the free popup can only be left through its button, which
                // runs OnFreeClick.
                popupFree.SetCloseButtonEnable (false);
                popupFree.onAnyButtonClick += OnFreeClick;
            }
        }

        protected override void OnExit ()
        {
            if (noMoreLives && dataLibrary != null) {
                var userData = dataLibrary.userData;
                userData.lives.onChange -= OnLivesChange;
            }

            // The video listener is removed inside this check because only the paid-popup branch
            // of OnEnter adds it.
            if (popup) {
                HeyzapController.onRewardedVideoAvailable -= OnRewardedVideoAvailable;
                popup.onOpenMessageCenter -= OnOpenMessageCenter;
                popup.onPurchaseSingleLife -= OnPurchaseSingleLife;
                popup.onPurchaseLifesPack -= OnPurchaseLifesPack;
                popup.onWatchVideoClick -= OnWatchVideo;
                popup.onCloseClick -= OnClose;
                popup.Close ();
                popup = null;
            }

            if (popupFree) {
                popupFree.onAnyButtonClick -= OnFreeClick;
                popupFree.Close ();
                popupFree = null;
            }

            if (messageCenterPopup) {
                messageCenterPopup.onClosed -= OnMessageCenterClosed;
                messageCenterPopup.Close ();
                messageCenterPopup = null;
            }

            base.OnExit ();
        }

        void OnPurchaseSingleLife (Garravel.Popup popup)
        {
            var userData = dataLibrary.userData;

            // At full lives nothing is charged, and the flow still exits as a success.
            if (userData.lives.IsMax ()) {
                onPurchaseSuccess.Perform ();
                return;
            }

            var gameData = dataLibrary.gameData;

            var totalGold = userData.gold;
            var oneLifeCost = System.Math.Abs (gameData.AdditionalLiveCost);

            // One life is bought for the absolute configured cost. If the subtraction fails, the
            // attempt is reported with the current balance.
            if (totalGold.TrySubstract (oneLifeCost)) {
                Refill (false, oneLifeCost, 1);
            } else {
                MetricsBroker.TransactionFailed ("single_life_refill", oneLifeCost, totalGold.GetValue(), MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency);
                onNotEnoughHardCurrency.Perform ();
            }
        }

        void OnPurchaseLifesPack (Garravel.Popup popup)
        {
            if (dataLibrary == null) {
                return;
            }

            var gameData = dataLibrary.gameData;
            var userData = dataLibrary.userData;

            // guarding invalid round of calls
            if (userData.lives.GetValue () > 0) {
                onPurchaseSuccess.Perform ();
                return;
            }

            var totalGold = userData.gold;
            var fullLifesCost = System.Math.Abs (gameData.FullLivesRefillCost);

            if (totalGold.TrySubstract (fullLifesCost)) {
                // The pack is only sold at zero lives, so adding the maximum fills the counter:
                // with a maximum of 5, lives go from 0 to 5.
                Refill (false, fullLifesCost, userData.lives.GetMaxValue ());
            } else {
                MetricsBroker.TransactionFailed ("all_lifes_refill", fullLifesCost, totalGold.GetValue(),  MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency);
                onNotEnoughHardCurrency.Perform ();
            }
        }

        void OnWatchVideo (Garravel.Popup popup)
        {
            if (dataLibrary.userData.lives.IsMax ()) {
                onPurchaseSuccess.Perform ();
                return;
            }
            // The first callback grants one life and logs a transaction with cost 0. The other two
            // callbacks are both logged as cancelled and show the not-available notice.
            HeyzapController.ShowRewardedVideo (
                () => {
                    var userData = dataLibrary.userData;

                    var one = 1;
                    userData.lives.Add (one);
                    dataLibrary.Synchronize (false);

                    // Moves left are only queried during gameplay, in the same way as Refill.
                    var movesRemaining = inGameplay ? Querry<int>.Ask ("getRemainingMoves") : -1;

                    MetricsBroker.Transaction ("live", quaravelConnect.ClientId, one, 0, userData.unlockedLevel.GetValue(), movesRemaining);
                    MetricsBroker.AdUse("Live", MetricsBroker.AdUseResult.Success);

                    onPurchaseSuccess.Perform ();
                    return;
                },
                () => {
                    MetricsBroker.AdUse("Live", MetricsBroker.AdUseResult.Cancelled);
                    OnRewardedVideoFailed ();
                    return;
                },
                () => {
                    MetricsBroker.AdUse("Live", MetricsBroker.AdUseResult.Cancelled);
                    OnRewardedVideoFailed ();
                    return;
                },
                true,
                true,
                "lives");
        }

        void OnRewardedVideoAvailable ()
        {
            // Does nothing when no purchase popup is shown.
            if (popup != null) {
                popup.rewardedVideoAvailable = true;
            }
        }

        void OnRewardedVideoFailed ()
        {
            // The purchase popup is passed to Show, and the notice closes itself on any button, so
            // the state keeps no reference to it.
            var popup = popupFactory.Show ("generic_1_button_without_hint", this.popup) as GenericPopupWithOneButton;
            popup.SetTitleLocalizationKey ("watch_video.not_available.title");
            popup.SetMessageLocalizationKey ("watch_video.not_available.message");
            popup.button1Label.SetLocalizationKey ("common.ok_button");
            popup.autoCloseOnAnyButtonClick = true;
        }

        void OnOpenMessageCenter (Garravel.Popup popup)
        {
            // Only one message center is opened at a time.
            if (messageCenterPopup != null) {
                return;
            }
            messageCenterPopup = popupFactory.Show ("message_center_messages", popup) as MessageCenterMessagesPopup;
            messageCenterPopup.onClosed += OnMessageCenterClosed;
        }

        void OnMessageCenterClosed (Garravel.Popup popup)
        {
            // A close that arrives after the state has been left does nothing.
            if (dataLibrary == null || !IsActive) {
                return;
            }

            var userData = dataLibrary.userData;

            // is we found alive message
            if (userData.lives.GetValue () > 0) {
                // The parameter is the message center that raised onClosed. It is closed and the
                // state ends as a success only if lives are now above zero.
                popup.Close ();
                onPurchaseSuccess.Perform ();
            }
        }

        void OnClose (Garravel.Popup popup)
        {
            onPurchaseFail.Perform ();
        }

        void OnFreeClick (Garravel.Popup popup)
        {
            var userData = dataLibrary.userData;
            userData.SetFreeLivesRefillGived (true);
            // The free refill is logged with cost 0 and fills lives to the maximum.
            Refill (true, 0, userData.lives.GetMaxValue ());
        }

        void Refill (bool free, int cost, int amount)
        {
            var userData = dataLibrary.userData;

            userData.lives.Add (amount);
            dataLibrary.Synchronize (false);
            var movesRemaining = inGameplay ? Querry<int>.Ask ("getRemainingMoves") : -1;
            // When free is set, the logged cost is 0 whatever cost was passed.
            MetricsBroker.Transaction ("live", quaravelConnect.ClientId, amount, free ? 0 : cost, dataLibrary.userData.unlockedLevel.GetValue(), movesRemaining);

            onPurchaseSuccess.Perform ();
        }

        void OnLivesChange (int prevValue, int newValue, int diff)
        {
            // Reacts to any change while the state is active, so lives gained from any source end
            // the state as a success.
            if (newValue > 0 && IsActive) {
                onPurchaseSuccess.Perform ();
            }
        }
    }
}
