/*
 * A popup for getting more lives, offering three options: buy a single life, buy a full pack, or
 * watch a rewarded video. It also shows one of two containers depending on whether the social
 * service reports the user as authorized. Awake caches the data library and social service and
 * spawns the connect-buttons object. OnEnable wires button clicks and data, social and lives
 * events, then refreshes every visual state; OnDisable undoes that wiring. Clicks do no work
 * themselves: each is forwarded to a PopupAction set by the owner, and only while the popup is
 * fully shown and not ignoring input.
 */
using Garravel;
using Garravel.Social;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaldaDex.Popups {
    public class PurchaseLivesPopup : Match3Popup {
    	[NotEmptyReference]
    	public GameObject containerAuthorized;
    	[NotEmptyReference]
    	public GameObject containerNotAuthorized;
    	[NotEmptyReference]
    	public GameObject containerNoMoreMoves;

    	// connect buttons
    	[NotEmptyReference]
    	public GameObject connectButtonsPrefab;
    	[NotEmptyReference]
    	public Transform connectButtonsContainer;

    	// close button
    	[NotEmptyReference]
    	public UIButton closeButton;

    	// message center button
    	[NotEmptyReference]
    	public UIButton messageCenterButton;

    	// title
    	[NotEmptyReference]
    	public UILabel titleLabel;

    	// purchase a single life
    	public UnityEditorSpacer purchaseSingleLife;

    	[NotEmptyReference]
    	public UIButton purchaseSingleLifeButton;

    	[NotEmptyReference]
    	public UILabel purchaseSingleLifeValue;

    	[NotEmptyReference]
    	public UILabel purchaseSingleLifePrice;

    	// purchase pack of lives
    	public UnityEditorSpacer purchaseLifesPack;

    	[NotEmptyReference]
    	public UIButton purchaseLifesPackButton;

    	[NotEmptyReference]
    	public UILabel purchaseLifesPackValue;

    	[NotEmptyReference]
    	public UILabel purchaseLifesPackPrice;

    	// watch video button
    	public UnityEditorSpacer watchVideo;

    	[NotEmptyReference]
    	public UIButton watchVideoButton;

    	[NotEmptyReference]
    	public GameObject watchVideoButtonLimitReached;
    	[NotEmptyReference]
    	public GameObject watchVideoButtonFullLives;
    	[NotEmptyReference]
    	public GameObject watchVideoButtonNotAvailable;

    	[NotEmptyReference]
    	public UILabel watchVideoValue;

    	// callbacks
    	public PopupAction onPurchaseSingleLife;
    	public PopupAction onPurchaseLifesPack;
    	public PopupAction onOpenMessageCenter;
    	public PopupAction onWatchVideoClick;
    	public PopupAction onCloseClick;

    	// locals
    	private DataLibrary dataLibrary;
    	private ISocialService socialService;
    	private GameObject connectButtons;
    	/// <summary>
    	/// Lets a SetDecorationNoMoreLives call made before Awake survive, because Awake applies
    	/// the default (false) only when this is still unset.
    	/// </summary>
    	private bool isDecorationSet = false;
    	/// <summary>
    	/// Tracks whether OnLivesChange is attached to the lives scalar, so repeated register or
    	/// unregister calls never attach the handler twice or detach one that was never added.
    	/// </summary>
    	private bool isRegisteredForLivesChange = false;

    	// rewarded videos
    	private bool _rewardedVideoAvailable = false;
    	/// <summary>
    	/// The setter refreshes the video button only when the value actually changes, so assigning
    	/// the same value again does nothing.
    	/// </summary>
    	public bool rewardedVideoAvailable {
    		get { return _rewardedVideoAvailable; }
    		set {
    			if (_rewardedVideoAvailable != value) {
    				_rewardedVideoAvailable = value;
    				UpdateWatchVideoButtonState();
    			}
    		}
    	}

    #region PopupOverride
    	/// <summary>
    	/// Raises when this popup is about to be shown.
    	/// </summary>
    	public override void OnPrepareToShow () {
    		base.OnPrepareToShow ();

    		// update the hud
    		Evt.Dispatch ("showGoldCounter");
    		// Refreshes the authorized and not-authorized containers just before the popup
    		// appears, in case authorization changed while it was hidden.
    		UpdateContainersState ();
    	}

    	/// <summary>
    	/// Raises when this popup is hiden.
    	/// </summary>
    	public override void OnHiden () {

    		// update the hud
    		Evt.Dispatch ("hideGoldCounter");

    		base.OnHiden ();
    	}
    #endregion

    	/// <summary>
    	/// set title translation key
    	/// </summary>
    	public void SetDecorationNoMoreLives(bool value) {
    		// Set before the null checks, so even without a title label the Awake default will not
    		// override this call.
    		isDecorationSet = true;

    		// title
    		if (titleLabel) {
    			titleLabel.SetLocalizationKey(
    				value ? "no_lives_popup.no_more.title" : "no_lives_popup.add_additional.title"
    			);
    		}

    		// containers
    		if (containerNoMoreMoves) {
    			// The no-more-moves container is visible only in the "no more lives" variant.
    			containerNoMoreMoves.SetActive(value);
    		}
    	}

    	/// <summary>
    	/// Awake this instance.
    	/// </summary>
    	protected override void Awake() {
    		base.Awake ();

    		// grab libraries
    		ApplicationManager root = ApplicationManager.instance;
    		// OnEnable subscribes through both of these without a null check, so
    		// ApplicationManager.instance must already provide them when Awake runs.
    		dataLibrary = root.dataLibrary;
    		socialService = root.socialService;

    		// set default decorations
    		if (!isDecorationSet) {
    			SetDecorationNoMoreLives(false);
    		}

    		// instantiate a connect buttons objects
    		if (connectButtonsContainer && connectButtonsPrefab && connectButtons == null) {
    			connectButtons = (GameObject)GameObject.Instantiate (connectButtonsPrefab);
    			// Passing false keeps the prefab's local position, rotation and scale relative to
    			// the container instead of preserving its world placement.
    			connectButtons.transform.SetParent (connectButtonsContainer, false);
    			// Unity's SendMessage calls SetParentPopup on every component of the instance that
    			// defines it, passing this popup so the buttons know their owner.
    			connectButtons.SendMessage ("SetParentPopup", this);
    		}
    	}

    	public override void OnShowed() {
    		base.OnShowed ();

    		// update connect buttons object
    		if (connectButtons) {
    			// Forwards the shown event to the connect buttons, which cannot hear this popup's
    			// lifecycle directly.
    			connectButtons.SendMessage ("OnShowed");
    		}
    	}

    	/// <summary>
    	/// Raises the enable event.
    	/// </summary>
    	protected override void OnEnable() {
    		base.OnEnable ();

    		// add listeners
    		if (closeButton) {
    			EventDelegate.Add (closeButton.onClick, OnCloseClick);
    		}

    		if (watchVideoButton) {
    			EventDelegate.Add (watchVideoButton.onClick, OnWatchVideoClick);
    		}

    		if (purchaseSingleLifeButton) {
    			EventDelegate.Add (purchaseSingleLifeButton.onClick, OnPurchaseSingleLife);
    		}

    		if (purchaseLifesPackButton) {
    			EventDelegate.Add (purchaseLifesPackButton.onClick, OnPurchaseLifesPack);
    		}

    		if (messageCenterButton) {
    			EventDelegate.Add (messageCenterButton.onClick, OnMessageCenterClick);
    		}

    		// add internal listeners
    		DataLibrary dlib = dataLibrary;
    		// Each subscription here is paired with a removal in OnDisable. Otherwise the
    		// long-lived data library and social service would keep calling a disabled popup.
    		dlib.onUserWillSwitch += OnUserWillSwitch;
    		dlib.onUserWasSwitched += OnUserWasSwitched;

    		ISocialService ss = socialService;
    		ss.onAuthorizationChange += OnAuthorizationChange;

    		// update state
    		UpdateContainersState ();
    		// Guarded by isRegisteredForLivesChange, so re-enabling the popup attaches the lives
    		// handler only once.
    		RegisterForLivesChange (true);

    		// Costs and the maximum lives are read fresh on every enable, so labels follow the
    		// current game data and user.
    		UpdateTranslations ();
    		UpdatePurchaseButtonState ();
    		UpdateWatchVideoButtonState ();
    	}

    	/// <summary>
    	/// Raises the disable event.
    	/// </summary>
    	protected override void OnDisable () {

    		// remove listeners
    		if (closeButton) {
    			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
    		}

    		if (watchVideoButton) {
    			EventDelegate.Remove(watchVideoButton.onClick, OnWatchVideoClick);
    		}

    		if (purchaseSingleLifeButton) {
    			EventDelegate.Remove(purchaseSingleLifeButton.onClick, OnPurchaseSingleLife);
    		}

    		if (purchaseLifesPackButton) {
    			EventDelegate.Remove(purchaseLifesPackButton.onClick, OnPurchaseLifesPack);
    		}

    		if (messageCenterButton) {
    			EventDelegate.Remove(messageCenterButton.onClick, OnMessageCenterClick);
    		}

    		// remove internal listeners
    		DataLibrary dlib = dataLibrary;
    		if (dlib != null) {
    			// The null checks allow OnDisable to run safely even if Awake never assigned these
    			// fields.
    			dlib.onUserWillSwitch -= OnUserWillSwitch;
    			dlib.onUserWasSwitched -= OnUserWasSwitched;
    		}

    		ISocialService ss = socialService;
    		if (ss != null) {
    			ss.onAuthorizationChange -= OnAuthorizationChange;
    		}

    		// remove other listeneres
    		RegisterForLivesChange (false);

    		// call base
    		base.OnDisable ();
    	}

    	protected override void OnDestroy() {
    		if (connectButtons) {
    			GameObject.Destroy (connectButtons);
    		}
    		// Dropping the owner's callbacks releases references to whatever the handlers captured
    		// once the popup is destroyed.
    		connectButtons = null;

    		// destroy all actions
    		onWatchVideoClick = null;
    		onCloseClick = null;
    		onPurchaseSingleLife = null;
    		onPurchaseLifesPack = null;
    		onOpenMessageCenter = null;

    		base.OnDestroy ();
    	}
    #region Inputs
    	protected override void OnEscapeButton() {
    		// Escape goes through the same ignore-input check as the close button, so it does
    		// nothing during show or hide transitions.
    		OnCloseClick ();
    	}

    	private void OnCloseClick() {
    		// Each click handler returns early unless the popup is fully shown and input is
    		// allowed. The assigned action then receives this popup as its argument.
    		if (ShouldIgnoreInput) {
    			return;
    		}

    		if (onCloseClick != null) {
    			onCloseClick (this);
    		}
    	}

    	private void OnWatchVideoClick() {
    		if (ShouldIgnoreInput) {
    			return;
    		}

    		if (onWatchVideoClick != null) {
    			onWatchVideoClick (this);
    		}
    	}

    	private void OnPurchaseSingleLife() {
    		if (ShouldIgnoreInput) {
    			return;
    		}

    		if (onPurchaseSingleLife != null) {
    			onPurchaseSingleLife (this);
    		}
    	}

    	private void OnPurchaseLifesPack() {
    		if (ShouldIgnoreInput) {
    			return;
    		}

    		if (onPurchaseLifesPack != null) {
    			onPurchaseLifesPack (this);
    		}
    	}

    	private void OnMessageCenterClick() {
    		if (ShouldIgnoreInput) {
    			return;
    		}

    		if (onOpenMessageCenter != null) {
    			onOpenMessageCenter (this);
    		}
    	}
    #endregion

    #region InternalCallbacks
    	/// <summary>
    	/// raise when userData will switch
    	/// </summary>
    	private void OnUserWillSwitch() {
    		// Detaches from the lives scalar of the user about to be replaced, so the old user's
    		// scalar stops calling this popup.
    		RegisterForLivesChange (false);
    	}

    	private void OnUserWasSwitched() {
    		// Re-attaches to whatever lives scalar userData holds after the switch. This succeeds
    		// because OnUserWillSwitch cleared the flag.
    		RegisterForLivesChange (true);
    		UpdateContainersState ();
    	}

    	/// <summary>
    	/// raise when authorization status change
    	/// </summary>
    	private void OnAuthorizationChange() {
    		UpdateContainersState ();
    	}

    	/// <summary>
    	/// raise when lives value is change
    	/// </summary>
    	private void OnLivesChange(int previousValue, int newValue, int diff) {
    		// Any change, whatever its size or direction, re-evaluates both the purchase buttons
    		// and the video button.
    		UpdatePurchaseButtonState ();
    		UpdateWatchVideoButtonState ();
    	}
    #endregion

    	/// <summary>
    	/// Registers for lives change.
    	/// </summary>
    	/// <param name="register">If set to <c>true</c> register.</param>
    	private void RegisterForLivesChange(bool register) {
    		// For example, calling with true twice returns at this point the second time, so the
    		// handler is added only once.
    		if (isRegisteredForLivesChange == register) {
    			return;
    		}
    		isRegisteredForLivesChange = register;

    		DataLibrary dlib = dataLibrary;
    		if (dlib == null) {
    			return;
    		}

    		// Both subscribe and unsubscribe use the scalar that is current at call time, which is
    		// why user switches must unregister before the swap.
    		Scalar lives = dlib.userData.lives;
    		if (lives != null) {
    			if (register) {
    				lives.onChange += OnLivesChange;

    			}
    			else {
    				lives.onChange -= OnLivesChange;
    			}
    		}
    	}

    	/// <summary>
    	/// Updates the translations.
    	/// </summary>
    	private void UpdateTranslations() {
    		DataLibrary dlib = dataLibrary;

    		if (dlib == null) {
    			return;
    		}

    		GameData gameData = dlib.gameData;
    		UserData userData = dlib.userData;

    		// set translation to purchase a single life
    		if (purchaseSingleLifePrice) {
    			// The single-life price comes from AdditionalLiveCost. Its value label is always
    			// 1.
    			purchaseSingleLifePrice.SetLocalizationKey("no_lives_popup.buy.single_life.price", gameData.AdditionalLiveCost);
    		}

    		if (purchaseSingleLifeValue) {
    			purchaseSingleLifeValue.SetLocalizationKey("no_lives_popup.buy.single_life.value", 1);
    		}

    		// set translation to purchase a lives pack
    		if (purchaseLifesPackPrice) {
    			purchaseLifesPackPrice.SetLocalizationKey("no_lives_popup.buy.lifesPack.price", gameData.FullLivesRefillCost);
    		}

    		if (purchaseLifesPackValue) {
    			// The pack label shows the lives maximum. With a maximum of 5 it displays 5,
    			// matching a full refill priced at FullLivesRefillCost.
    			purchaseLifesPackValue.SetLocalizationKey("no_lives_popup.buy.lifesPack.value", userData.lives.GetMaxValue());
    		}

    		// set translation to watch video
    		if (watchVideoValue) {
    			watchVideoValue.SetLocalizationKey("no_lives_popup.watch_video.value", 1);
    		}
    	}

    	/// <summary>
    	/// Updates the purchase button state.
    	/// </summary>
    	private void UpdatePurchaseButtonState() {
    		// get lives from dlib
    		Scalar lives = dataLibrary.userData.lives;

    		// setup purchase buttons
    		bool isMinLives = lives.IsMin();
    		// The pack can be bought only at minimum lives, and a single life whenever lives are
    		// not full. With a range of 0 to 5: at 0 both are enabled, at 3 only the single life,
    		// and at 5 neither.
    		bool isNotMaxLives = !lives.IsMax();

    		if (purchaseLifesPackButton) {
    			purchaseLifesPackButton.isEnabled = isMinLives;
    		}

    		if (purchaseSingleLifeButton) {
    			purchaseSingleLifeButton.isEnabled = isNotMaxLives;
    		}
    	}

    	/// <summary>
    	/// Updates the watch video button state.
    	/// </summary>
    	private void UpdateWatchVideoButtonState() {
    		// get lives from dlib
    		if (dataLibrary == null) {
    			return;
    		}
    		Scalar lives = dataLibrary.userData.lives;

    		// setup watch video button state
    		bool isExtraCase = lives.IsMax();
    		// The video button is offered only when lives are not full, a rewarded video is
    		// available, and the daily ad limit for lives has not been reached.
    		bool isEnabled = !isExtraCase && rewardedVideoAvailable && !DailyAdLimitReached();

    		// hide all
    		if (watchVideoButton) {
    			// Every variant is hidden first, so at most one of the four objects ends up
    			// active.
    			watchVideoButton.gameObject.SetActive(false);
    		}

    		if (watchVideoButtonLimitReached) {
    			watchVideoButtonLimitReached.SetActive(false);
    		}

    		if (watchVideoButtonFullLives) {
    			watchVideoButtonFullLives.SetActive(false);
    		}

    		if (watchVideoButtonNotAvailable) {
    			watchVideoButtonNotAvailable.SetActive(false);
    		}

    		// show a button
    		if (isEnabled) {
    			// When the button is not offered, the fallback shown follows a fixed priority:
    			// full lives, then video unavailable, then daily limit reached. For example, full
    			// lives with no video shows the full-lives object.
    			if (watchVideoButton) {
    				watchVideoButton.gameObject.SetActive(true);
    			}
    		}
    		else if (isExtraCase) {
    			if (watchVideoButtonFullLives) {
    				watchVideoButtonFullLives.SetActive(true);
    			}
    		}
    		else if (!rewardedVideoAvailable) {
    			if (watchVideoButtonNotAvailable) {
    				watchVideoButtonNotAvailable.SetActive(true);
    			}
    		}
    		else if (DailyAdLimitReached()) {
    			if (watchVideoButtonLimitReached) {
    				watchVideoButtonLimitReached.SetActive(true);
    			}
    		}
    	}

    	/// <summary>
    	/// Updates the state of the containers.
    	/// </summary>
    	private void UpdateContainersState() {
    		// get authorization status
    		bool isAuthorized = socialService != null ? socialService.isUserAuthorized : false;

    		// setup objects
    		if (containerAuthorized) {
    			// Without a social service the user counts as not authorized. Exactly one of the
    			// two containers is active whenever both are assigned.
    			containerAuthorized.SetActive(isAuthorized);
    		}

    		if (containerNotAuthorized) {
    			containerNotAuthorized.SetActive(!isAuthorized);
    		}
    	}

    	private bool DailyAdLimitReached() {
    		// Asks HeyzapController whether the daily rewarded-video limit under the "lives" key
    		// is reached. UpdateWatchVideoButtonState may call this twice in one update.
    		return HeyzapController.DailyRewardedVideoLimitReached ("lives");
    	}

    #region Accessors
    	private bool ShouldIgnoreInput {
    		get {
    			// ignoreInput and popupState come from the base popup. Input is accepted only in
    			// the Showed state, not while preparing, animating in, or hiding.
    			return ignoreInput || popupState != PopupState.Showed;
    		}
    	}
    #endregion
    }
}
