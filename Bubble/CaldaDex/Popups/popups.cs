/*
 * Popup windows for a match-3 game: a message-center base popup, a system-message list item,
 * level-end and objective banners, account-connect, pause, booster locked/unlocked and buff-info
 * dialogs. Each popup subscribes its button handlers in OnEnable and removes them in OnDisable, so
 * callbacks are live only while the popup is active. Most dialogs do not close themselves; they
 * raise a PopupAction or event and let the owner decide, while the message-center popups,
 * PopupBuffActive and the auto-closing objective banner call Close directly. Game data and
 * services come from the ApplicationManager singleton, cached on demand.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using CaldaDex;
using CaldaDex.Popups;

namespace CaldaDex.Popups
{
/// <summary>
/// Base for message-center popups: it shows exactly one of three containers depending on network
/// reachability and social-login state, and closes itself when the active user changes.
/// </summary>
public abstract class MessageCenterBasePopup : Match3Popup
{
	public Garravel.UnityEditorSpacer common;

	[Garravel.NotEmptyReference] public UIButton          closeButton            = null;
	[Garravel.NotEmptyReference] public UISpriteDictionarySerializableObject sharedSpriteDictionary = null;
	[Garravel.NotEmptyReference] public GameObject        containerNoInternetConnection   = null;
	[Garravel.NotEmptyReference] public GameObject        containerAuthorized             = null;
	[Garravel.NotEmptyReference] public GameObject        containerUnauthorized           = null;

	protected QuaravelHelpers         quaravelHelpers;
	protected AchievementsController  achievementsController;
	protected Garravel.Social.ISocialService socialService;
	protected Garravel.Social.FacebookService facebookService;
	protected Garravel.GameObjectPool objectPool;
	protected DataLibrary             dataLibrary;
	protected NotificationsController notificationsController;
	protected NotificationsController  notificationsControllerForFacebook;
	protected Garravel.IServerTimeManager serverTimeManager;
	protected Garravel.PopupFactory popupFactory;

	/// <summary>
	/// Set from ApplicationUtils.NetworkReachability on enable and then kept current by the
	/// reachability event; any value other than NotReachable counts as connected.
	/// </summary>
	protected bool internetConnectionAvailable = false;

	/// <summary>
	/// Created once by the first CacheReferences call and kept until OnDestroy, so the user-switch
	/// baseline survives disable and enable cycles.
	/// </summary>
	protected UserSwitchDetector userSwitchDetector;


	#region MonoBehaviour
	protected override void Awake()
	{
		base.Awake();

		// Done here so userSwitchDetector and socialService exist before the first OnEnable reads
		// them.
		CacheReferences();
	}

	protected override void OnDestroy()
	{
		// Relies on userSwitchDetector having been created by CacheReferences in Awake.
		userSwitchDetector.Cleanup();
		userSwitchDetector = null;

		base.OnDestroy();
	}
	#endregion

	public override void OnPrepareToShow()
	{
		base.OnPrepareToShow();

		UpdateContainersVisibility();

		CacheReferences();
	}

	public override bool DeatachOnParentClose { get { return true; } }

	protected override void Start()
	{
		base.Start();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(closeButton)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}

		// Reads the current reachability before subscribing, so the containers are correct even if
		// no change event ever fires.
		internetConnectionAvailable = (Garravel.ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable) ? false : true;
		Garravel.ApplicationUtils.onInternetReachabilityChange += OnInternetReachabilityChange;

		UpdateContainersVisibility();
		CacheReferences();

		// If the user switched while the popup was inactive, the popup closes at once instead of
		// waiting for the switch event.
		if(userSwitchDetector.UserWasChanged)
		{
			Close();
		}
		else
		{
			userSwitchDetector.onUserSwitched += OnUserSwitched;
		}

		// The authorization handler only refreshes the containers, so login or logout while the
		// popup is open swaps the authorized and unauthorized views.
		if(socialService != null)
		{
			socialService.onAuthorizationChange += CommonOnAuthorizationChange;
		}
	}

	protected override void OnDisable()
	{
		if(socialService != null)
		{
			socialService.onAuthorizationChange -= CommonOnAuthorizationChange;
		}

		Garravel.ApplicationUtils.onInternetReachabilityChange -= OnInternetReachabilityChange;

		if(closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}

		userSwitchDetector.onUserSwitched -= OnUserSwitched;

		// Drops the service references taken from ApplicationManager, but socialService,
		// facebookService, objectPool and userSwitchDetector stay set.
		CleanReferences();

		base.OnDisable();
	}

	protected virtual void OnInternetReachabilityChange(NetworkReachability status)
	{
		internetConnectionAvailable = (status == NetworkReachability.NotReachable) ? false : true;
		UpdateContainersVisibility();
	}

	protected override void OnEscapeButton()
	{
		OnCloseClick();
	}

	/// <summary>
	/// Pulls shared services from ApplicationManager.instance; derived popups can override it to
	/// cache more, and it runs from Awake, OnPrepareToShow and OnEnable. Each call creates a new
	/// GameObject named "Pool" with a GameObjectPool and parents it under this popup.
	/// </summary>
	protected virtual void CacheReferences()
	{
		ApplicationManager appManager     = ApplicationManager.instance;
		quaravelHelpers         = appManager.quaravelHelpers;
		achievementsController  = appManager.achievementsController;
		socialService           = appManager.socialService;
		facebookService         = appManager.facebookService;
		objectPool = new GameObject("Pool", typeof(Garravel.GameObjectPool)).GetComponent<Garravel.GameObjectPool>();
		Garravel.TransformExtension.SetParentWithoutLoosingLocalTransforms(objectPool.transform, this.transform);
		dataLibrary             = appManager.dataLibrary;
		notificationsController = appManager.notificationsController;
		notificationsControllerForFacebook = appManager.notificationsControllerForFacebook;
		serverTimeManager       = appManager.backendController;
		popupFactory            = appManager.popupFactory;

		// The detector is built only once, from the DataLibrary present at that moment.
		if(userSwitchDetector == null)
		{
			userSwitchDetector = new UserSwitchDetector(dataLibrary);
		}
	}

	protected virtual void CleanReferences()
	{
		quaravelHelpers         = null;
		achievementsController  = null;
		dataLibrary             = null;
		notificationsController = null;
		notificationsControllerForFacebook = null;
		serverTimeManager       = null;
		popupFactory            = null;
	}

	private void OnUserSwitched()
	{
		Close();
	}

	private void CommonOnAuthorizationChange()
	{
		UpdateContainersVisibility();
	}

	private void OnCloseClick()
	{
		Close();
	}

	private void OnConnectClick()
	{
		ApplicationManager appManager = ApplicationManager.instance;
		if(appManager && appManager.quaravelHelpers != null)
		{
			// Asks the helper to start authorization with null arguments, then closes the popup
			// whether or not the helper exists.
			appManager.quaravelHelpers.Authorize(null, null);
		}

		Close();
	}

	/// <summary>
	/// Truth table: offline shows only the no-internet container; online and authorized shows only
	/// the authorized one; online and not authorized shows only the unauthorized one. A null
	/// socialService counts as not authorized.
	/// </summary>
	private void UpdateContainersVisibility()
	{
		bool connectionAvailable = internetConnectionAvailable;
		bool userAuthorized      = (socialService != null) ? socialService.isUserAuthorized : false;

		if(containerNoInternetConnection)
		{
			containerNoInternetConnection.SetActive(!connectionAvailable);
		}

		if(containerAuthorized)
		{
			containerAuthorized.SetActive(connectionAvailable && userAuthorized);
		}

		if(containerUnauthorized)
		{
			containerUnauthorized.SetActive(connectionAvailable && !userAuthorized);
		}
	}
}

} // namespace CaldaDex.Popups

/// <summary>
/// List entry for a system message: the sender ID selects the avatar sprite and the localization
/// keys for the text and title.
/// </summary>
public class MessageCenterSystemMessageItem : MessageCenterMessageItem
{
	[Garravel.NotEmptyReference] public UISprite avatarSprite = null;
	[Garravel.NotEmptyReference] public UILabel messageLabel = null;
	[Garravel.NotEmptyReference] public UISpriteDictionarySerializableObject avatarIconDictionary = null;

	/// <summary>
	/// Keys are built by appending the sender ID, e.g. sender "support" gives
	/// "message_center.title.support".
	/// </summary>
	private string TitleLocaKey(string senderId) { return "message_center.title." + senderId; }
	private string MessageLocaKey(string senderId) { return "message_center.message." + senderId; }

        
	public override void Setup(
		GiftData giftData,
		DataLibrary dataLibrary,
		NotificationsController notificationsController,
		Garravel.IServerTimeManager serverTimeManager,
		NotificationsControllerInternals.NotificationData notification
	)
	{
		base.Setup(giftData, dataLibrary, notificationsController, serverTimeManager, notification);
		if (notification.isSystemMessage)
		{
			string senderId = notification.senderID;
			avatarIconDictionary.SetupSprite(senderId, avatarSprite);
			messageLabel.SetLocalizationKey(MessageLocaKey(senderId));
			// The expiration label is reused to show the sender's title rather than an expiry
			// time.
			expirationLabel.SetLocalizationKey(TitleLocaKey(senderId));
		}
		else
		{
			// For a non-system notification only an error is logged; the base Setup has already
			// run and the sender-specific fields stay unchanged.
			Debug.LogError("MessageCenterSystemMessageItem is used for non-system message !"); 
		}
	}

	public override void Cleanup()
	{
		base.Cleanup();
	}

	/// <summary>
	/// Replaces the base expiration refresh so that periodic updates rewrite the title instead of a
	/// countdown.
	/// </summary>
	protected override void UpdateExpirationDate()
	{
		UpdateTopLabel();
	}

	private void UpdateTopLabel()
	{
		// notificationData can be null before Setup, in which case the label is left alone.
		if (notificationData != null)
		{
			expirationLabel.SetLocalizationKey(TitleLocaKey(notificationData.senderID));
		}
	}
}

namespace CaldaDex.Popups
{

/// <summary>
/// Shown when no further level exists; any close button or the retry button reports back once
/// through its callback, and the owner must close the popup.
/// </summary>
public class NoMoreLevelsPopup : Match3Popup
{
	/// <summary>
	/// Several close buttons can share the one handler; the array itself may be null.
	/// </summary>
	[Garravel.NotEmptyReference] public UIButton[] closeButton = null;
	[Garravel.NotEmptyReference] public UIButton retryButton = null; 

	public Garravel.Popup.PopupAction onCloseClick = null;
	public Garravel.Popup.PopupAction onRetryClick = null; 

	protected override void OnEnable()
	{
		base.OnEnable();

		if (closeButton != null)
		{
			foreach (UIButton button in closeButton)
			{
				EventDelegate.Add(button.onClick, OnCloseClick);
			}
		}

		if (retryButton != null)
		{
			EventDelegate.Add(retryButton.onClick, OnRetryClick);
		}

	}

	protected override void OnDisable()
	{
		if (closeButton != null)
		{
			foreach (UIButton button in closeButton)
			{
				EventDelegate.Remove(button.onClick, OnCloseClick);
			}
		}

		if (retryButton != null)
		{
			EventDelegate.Remove(retryButton.onClick, OnRetryClick);
		}
		base.OnDisable();
	}


	private void OnCloseClick()
	{
		if(ignoreInput) return;
		// Set before invoking the callback, so further clicks on either button are ignored until
		// something clears ignoreInput.
		ignoreInput = true;

		if(onCloseClick != null)  
		{
			onCloseClick(this);
		}
	}
	private void OnRetryClick()
	{
		if (ignoreInput) return;
		ignoreInput = true;
		if (onRetryClick != null)
		{
			onRetryClick(this);
		}
	}

}


/// <summary>
/// Pairs a sprite with a count label for one color objective; each setter skips a missing
/// component, so a half-wired icon does not throw.
/// </summary>
[System.Serializable]
public class ObjectiveColorIcon
{
	public UISprite   icon;
	public UILabel    count;

	public void SetActive(bool value)
	{
		if(icon)
		{
			icon.gameObject.SetActive(value);
		}

		if(count)
		{
			count.gameObject.SetActive(value);
		}
	}

	public void SetCount(int value)
	{
		if(count)
		{
			count.text = value.ToString();
		}
	}

	public void SetSpriteName(string spriteName)
	{
		if(icon)
		{
			icon.spriteName = spriteName;
		}
	}
}

/// <summary>
/// Level-objective banner shown at level start or end; Fill configures it from a LevelData and a
/// mode, and when the banner has animations it closes itself after playing them.
/// </summary>
public class ObjectiveMessage : Match3Popup
{
	/// <summary>
	/// JSON text mapping objective names to sprite names, read lazily through
	/// objectiveToSpriteName.
	/// </summary>
	[Garravel.NotEmptyReference] public TextAsset         objectiveIcons = null;

	[Garravel.NotEmptyReference] public UILabel           descriptionLabel              = null;
	/// <summary>
	/// Animated objects shown only when the level is being closed; their Animation components drive
	/// the auto-close in OnShowed.
	/// </summary>
	[Garravel.NotEmptyReference] public GameObject[]      virko                         = null;
	[Garravel.NotEmptyReference] public GameObject[]      successGameObjects            = null;
	[Garravel.NotEmptyReference] public GameObject[]      failGameObjects               = null;

	/// <summary>
	/// Every set is filled the same way, so the same objective can be shown in several layouts at
	/// once.
	/// </summary>
	public Set[] iconSets;

	[System.Serializable]
	public class Set
	{
		[Garravel.NotEmptyReference] public UISprite   objectiveIcon                     = null;
		[Garravel.NotEmptyReference] public GameObject colorObjectiveContainer           = null;
		public ObjectiveColorIcon[]   colorObjective;
		public GameObject[]       colorObjectiveLayout;
	}

	public EvtDelegate onClose;

	private Dictionary<string, string> _objectiveToSpriteName;
	/// <summary>
	/// Deserializes the JSON once on first use and reuses the dictionary afterwards; lookups are by
	/// exact key.
	/// </summary>
	private Dictionary<string, string> objectiveToSpriteName
	{
		get
		{
			if(_objectiveToSpriteName == null)
			{
				_objectiveToSpriteName = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, string>>(objectiveIcons.text);
			}

			return _objectiveToSpriteName;
		}
	}

	private string 						     objective;
	private ApplicationFlowStates.StateShowObjective.Mode mode;
	

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Locks the view while the banner is up; the matching "UnlockView" is dispatched only by
		// the scheduled auto-close.
		Evt.Dispatch("LockView");
	}

	public void Fill(LevelData levelData, ApplicationFlowStates.StateShowObjective.Mode mode)
	{
		this.mode = mode;
		// Lowercased only for the localization key; SetupIconSet looks up sprites with the
		// unmodified objective string.
		this.objective = levelData.objective.ToLower();

		foreach(Set iconSet in iconSets)
		{
			SetupIconSet(levelData, iconSet);
		}

		bool success     = mode == ApplicationFlowStates.StateShowObjective.Mode.Completed;
		// Completed and the three fail modes mark an ending level; any other mode, such as Info,
		// hides both the success and fail groups and the animated objects.
		bool needToCloseLevel = (success || 
			(mode == ApplicationFlowStates.StateShowObjective.Mode.Fail || 
				mode == ApplicationFlowStates.StateShowObjective.Mode.FailBecauseMine ||
				mode == ApplicationFlowStates.StateShowObjective.Mode.FailOutOfMatches)
		);

		SetActive(successGameObjects,  success && needToCloseLevel);
		SetActive(failGameObjects,    !success && needToCloseLevel);

		if (virko != null)
		{
			foreach(GameObject virkoObject in virko)
			{
				if(virkoObject)
				{
					virkoObject.SetActive(needToCloseLevel);
				}
			}
		}
		if (success)
		{
			// The 1.1 s delay lets the popup appear before the solved sound plays.
			SoundManager.instance.PlaySoundAfterDelay(1.1f, SoundType.effect_objective_solved);
		}
		UpdateTranslations();
	}

	/// <summary>
	/// Chooses between color mode, one icon per color objective, and single-icon mode, where the
	/// whole objective maps to one sprite.
	/// </summary>
	private void SetupIconSet(LevelData levelData, ObjectiveMessage.Set set)
	{
		bool needSetupColorMode = levelData.isColorMode;
		string objective = levelData.objective;


		ObjectiveColorIcon[] objectiveIcons = set.colorObjective;
		GameObject colorSet  = set.colorObjectiveContainer;
		GameObject[] layouts = set.colorObjectiveLayout;
		UISprite objectiveIcon = set.objectiveIcon;

		colorSet.SetActive(needSetupColorMode);
		objectiveIcon.gameObject.SetActive(!needSetupColorMode);

		if(needSetupColorMode)
		{
			// After the loop i is the index of the last filled icon, i.e. the number of color
			// objectives minus one.
			int i = -1;

			foreach(KeyValuePair<string, CodeStage.AntiCheat.ObscuredTypes.ObscuredInt> colorObjective in levelData.objectiveColor)
			{
				i++;

				string objectiveName = colorObjective.Key;
				int    count         = colorObjective.Value;

				// Colors beyond the available icon slots are counted in i but get no icon.
				if(i < objectiveIcons.Length)
				{
					ObjectiveColorIcon colorObjectiveIcon = objectiveIcons[i];

					colorObjectiveIcon.SetActive(true);
					colorObjectiveIcon.SetCount(count);

					if(objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(objectiveName))
					{
						colorObjectiveIcon.SetSpriteName(objectiveToSpriteName[objectiveName]);
					}
				}
			}

			// Hides unused slots, e.g. two colors with four icons hides icons 2 and 3.
			for(int index = i + 1, count = objectiveIcons.Length; index < count; index++)
			{
				objectiveIcons[index].SetActive(false);
			}

			for(int index = 0, count = layouts.Length; index < count; index++)
			{
				layouts[index].SetActive(false);
			}

			// Shows one layout matching the number of colors, with min(i, layouts.Length - 1) as
			// the upper bound; three colors and four layouts gives i = 2 and layouts[2].
			layouts[Garravel.MathUtils.Clamp(i, 0, Math.Min(i, layouts.Length - 1))].SetActive(true);
		}
		else
		{
			if(objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(objective))
			{
				objectiveIcon.SetSprite(objectiveToSpriteName[objective]);
			}
		}
	}





	public void UpdateTranslations()
	{
		if(!string.IsNullOrEmpty(objective))
		{
			// Key combines the mode name and the lowercased objective, e.g. mode Info and
			// objective "score" gives "objectiveMessageInfo.score".
			descriptionLabel.SetLocalizationKey("objectiveMessage" + mode + "." + objective);
		}
	}

	#region Animations and sounds
	public override SoundType GetInSound()      { return SoundType.ui_little_popup_enter;  }
	public override SoundType GetOutSound()     { return SoundType.ui_little_popup_exit;   }
	public override float    GetInSoundDelay()  { return 0.2f;                             }

	public override void OnPrepareToShow()
	{
		base.OnPrepareToShow();

		if (virko != null)
		{
			foreach(GameObject virkoObject in virko)
			{
				// Stopping and rewinding makes a reused popup replay its animations from the first
				// frame.
				if (virkoObject != null && virkoObject.GetComponent<Animation>() != null)
				{
					Animation a = virkoObject.GetComponent<Animation>();
					a.Stop();
					a.Rewind();
				}
			}
		}
	}

	public override void OnShowed()
	{
		base.OnShowed();
		// Only the Info mode, shown at level start, plays the start sound here.
		if (mode == ApplicationFlowStates.StateShowObjective.Mode.Info)
		{
			SoundManager.instance.PlaySound(SoundType.effect_level_Start);
		}
		bool animated = false;

		if (virko != null)
		{
			foreach (GameObject virkoObject in virko)
			{
				if (virkoObject != null && virkoObject.GetComponent<Animation>() != null)
				{
					virkoObject.GetComponent<Animation>().Play();
					animated = true;
				}
			}
		}		
		// Without any animated object the banner neither closes itself nor dispatches
		// "UnlockView"; the caller must handle both.
		if(animated)
		{
			ScheduleAutoClose(1.5f);
		}
	}

	private void ScheduleAutoClose(float time)
	{
		// The delayed callback can outlive the popup; the Unity null check stops it from touching
		// a destroyed object.
		Garravel.Delayed.Call(time, () =>
		{
			if(this == null) return;
			Close();
			Evt.Dispatch("UnlockView");
			if(onClose != null)
			{
				onClose();
				// Cleared after the call so the close callback fires at most once per Fill cycle.
				onClose = null;
			}
		});
	}

	/// <summary>
	/// Null entries are skipped; a null array would throw.
	/// </summary>
	private static void SetActive(GameObject[] objects, bool active)
	{
		for (int index = 0; index < objects.Length; index++)
		{
			GameObject go = objects[index];
			if (go != null) go.SetActive(active);
		}
	}
	#endregion
}

} // namespace CaldaDex.Popups

/// <summary>
/// Prompts the player to connect an account, advertising a reward of extra lives from GameData;
/// both buttons report through events and the owner closes the popup.
/// </summary>
public class QuaravelConnectPopup : Garravel.Popup
{
	[Garravel.NotEmptyReference] public UILabel descriptionLabel      = null;
	[Garravel.NotEmptyReference] public UILabel rewardValueLabel      = null;
	[Garravel.NotEmptyReference] public UIButton closeButton         = null;
	[Garravel.NotEmptyReference] public UIButton connectButton        = null;
	public event Garravel.Popup.PopupAction onCloseClick;

	public event Garravel.Popup.PopupAction onConnectClick;

	protected override void Awake()
	{
		base.Awake();

		ApplicationManager appManager = ApplicationManager.instance;
		DataLibrary dataLibrary = appManager.dataLibrary;
		GameData gameData = dataLibrary.gameData;

		// Read once in Awake, so the labels keep this value for the lifetime of this popup
		// instance.
		int extraLives = gameData.ExtraLivesForQuaravelConnect;

		if(rewardValueLabel)
		{
			rewardValueLabel.SetLocalizationKey(
				"quaravel_connect_info.reward_value",
				extraLives
			);
		}

		if(descriptionLabel)
		{
			descriptionLabel.SetLocalizationKey(
				"quaravel_connect_info.message_v2",
				extraLives	
			);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(closeButton)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}

		if(connectButton)
		{
			EventDelegate.Add(connectButton.onClick, OnConnectClick);
		}
	}

	protected override void OnDisable()
	{
		if(closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}

		if(connectButton)
		{
			EventDelegate.Remove(connectButton.onClick, OnConnectClick);
		}

		base.OnDisable();
	}

	// Garravel.Popup implementation

	protected override void OnEscapeButton()
	{
		OnCloseClick();
	}

	private void OnCloseClick()
	{
		// Checked but not set here, so repeated clicks each raise the event while input is
		// allowed.
		if(ignoreInput) return;

		if(onCloseClick != null)
		{
			onCloseClick(this);
		}
	}

	private void OnConnectClick()
	{
		if(ignoreInput) return;

		if(onConnectClick != null)
		{
			onConnectClick(this);
		}
	}

	public override bool DeatachOnParentClose { get { return true; } }
}

namespace CaldaDex.Popups
{

/// <summary>
/// In-game pause dialog; it only raises events and leaves resuming or surrendering to the
/// subscriber.
/// </summary>
public class PausePopup : Match3Popup
{
	[Garravel.NotEmptyReference] public UIButton resumeButton  = null;
	[Garravel.NotEmptyReference] public UIButton exitButton    = null;

	public event Garravel.Popup.PopupAction onResumeClick;

	public event Garravel.Popup.PopupAction onSurrenderClick;

	protected override void OnEnable()
	{
		base.OnEnable();

		if(resumeButton)
		{
			EventDelegate.Add(resumeButton.onClick, OnResumeClick);
		}

		if(exitButton)
		{
			EventDelegate.Add(exitButton.onClick, OnExitClick);
		}
	}

	protected override void OnDisable()
	{
		if(resumeButton)
		{
			EventDelegate.Remove(resumeButton.onClick, OnResumeClick);
		}

		if(exitButton)
		{
			EventDelegate.Remove(exitButton.onClick, OnExitClick);
		}

		base.OnDisable();
	}

	// Garravel.Popup implementation

	protected override void OnEscapeButton()
	{
		// Back or escape behaves like resume, never like surrender.
		OnResumeClick();
	}

	private void OnResumeClick()
	{
		if(onResumeClick != null)
		{
			onResumeClick(this);
		}
	}

	private void OnExitClick()
	{
		if(onSurrenderClick != null)
		{
			onSurrenderClick(this);
		}
	}
}

/// <summary>
/// Explains that a booster is locked until a required level, showing its icon and description; both
/// buttons trigger onCanceled.
/// </summary>
public class PopupBoostLocked : Match3Popup
{
	[Garravel.NotEmptyReference] public UIButton closeButton       = null;
	[Garravel.NotEmptyReference] public UIButton continueButton    = null;

	[Garravel.NotEmptyReference] public UILabel  descriptionLabel  = null;
	[Garravel.NotEmptyReference] public UISprite boosterIcon       = null;

	[Garravel.NotEmptyReference] public UIQuaravelLocalizedLabel title = null;

	public BoosterIconInfo[] boosterInfos;

	public Garravel.Popup.PopupAction onCanceled   = null;

	private DataLibrary dataLibrary;

	/// <summary>
	/// Set when UpdateTranslations ran with no booster name yet, so the boosterName setter knows to
	/// retry once a name arrives.
	/// </summary>
	private bool updateTRanslationsRequest = false;
	private BoosterData boosterData = null;
	private string _boosterName = string.Empty;
	/// <summary>
	/// Assigning a name triggers the deferred translation update if one is pending.
	/// </summary>
	private string boosterName
	{
		get
		{
			return _boosterName;
		}
		set
		{
			_boosterName = value;

			if(updateTRanslationsRequest)
			{
				UpdateTranslations();
			}
		}
	}


	/// <summary>
	/// Inspector-filled lookup from booster name to atlas and sprite.
	/// </summary>
	[System.Serializable]
	public class BoosterIconInfo
	{
		public string   boosterName;
		[Garravel.NotEmptyReference] public UIAtlas  atlas;
		public string   spriteName;
	}


	#region MonoBehaviour

	protected override void Awake()
	{
		base.Awake();

		CacheReferences();
	}

	#endregion

	public void SetupForBoostType(string boosterName)
	{
		CacheReferences();

		// Fetched before boosterName is assigned because the setter may call UpdateTranslations,
		// which reads boosterData.requiredPassLevel.
		boosterData = dataLibrary.gameData.GetBooster(boosterName);

		this.boosterName = boosterName;
		// Clears old text and icon so a reused popup shows nothing stale if setup ends early.
		descriptionLabel.text = string.Empty;

		boosterIcon.atlas      = null;
		boosterIcon.spriteName = null;

		BoosterIconInfo boosterIconInfo = null;
		foreach(BoosterIconInfo info in boosterInfos)
		{
			// string.Equals is ordinal and case-sensitive; the first matching entry wins.
			if(string.Equals(info.boosterName, boosterName))
			{
				boosterIconInfo = info;
				break;
			}
		}

		if(boosterIconInfo == null)
		{
			// A booster without icon info closes the popup instead of showing an empty icon.
			Close();
			return;
		}

		boosterIcon.atlas = boosterIconInfo.atlas;
		boosterIcon.spriteName = boosterIconInfo.spriteName;
		boosterIcon.MakePixelPerfect();

		UpdateTranslations();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(closeButton)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}

		if(continueButton)
		{
			EventDelegate.Add(continueButton.onClick, OnCloseClick);
		}

		UpdateTranslations();
	}

	protected override void OnDisable()
	{
		if(closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}

		if(continueButton)
		{
			EventDelegate.Remove(continueButton.onClick, OnCloseClick);
		}

		base.OnDisable();
	}

	// Garravel.Popup implementation

	protected override void OnEscapeButton()
	{
		OnCloseClick();
	}

	private void OnCloseClick()
	{
		if(onCanceled != null)
		{
			onCanceled(this);
		}
	}

	private void UpdateTranslations()
	{
		if(!string.IsNullOrEmpty(boosterName))
		{
			updateTRanslationsRequest = false;

			descriptionLabel.SetLocalizationKey("purchase_booster.booster_" + boosterName + ".description");

			// The required level is passed as the argument of the title key.
			title.SetLocalizationKey("booster_locked.title", boosterData.requiredPassLevel);
		}
		else
		{
			updateTRanslationsRequest = true;
		}
	}

	#region DataModel data manipulation wrapping functions

	private void CacheReferences()
	{
		// Caches only once; later calls keep the first DataLibrary.
		if(dataLibrary != null) return;

		dataLibrary = ApplicationManager.instance.dataLibrary;
	}

	#endregion
}

/// <summary>
/// Announces a newly unlocked booster with its icon and starting amount; closing raises onCanceled
/// and then a global event.
/// </summary>
public class PopupBoostUnlocked : Match3Popup
{
	[Garravel.NotEmptyReference] public UIButton closeButton       = null;
	[Garravel.NotEmptyReference] public UIButton continueButton    = null;

	[Garravel.NotEmptyReference] public UILabel  descriptionLabel  = null;
	[Garravel.NotEmptyReference] public UISprite boosterIcon       = null;

	[Garravel.NotEmptyReference] public UIQuaravelLocalizedLabel title = null;

	public BoosterIconInfo[] boosterInfos;

	public Garravel.Popup.PopupAction onCanceled   = null;

	/// <summary>
	/// Event name dispatched on every close so code without a reference to the popup can react.
	/// </summary>
	public static string popupCloseEvent = "PopupBoostUnlockedCloseEvent";

	private DataLibrary dataLibrary;

	private bool updateTRanslationsRequest = false;
	private string _boosterName = string.Empty;
	private string boosterName
	{
		get
		{
			return _boosterName;
		}
		set
		{
			_boosterName = value;

			if(updateTRanslationsRequest)
			{
				UpdateTranslations();
			}
		}
	}

	[System.Serializable]
	public class BoosterIconInfo
	{
		public string   boosterName;
		[Garravel.NotEmptyReference] public UIAtlas  atlas;
		public string   spriteName;
	}


	#region MonoBehaviour
	protected override void Awake()
	{
		base.Awake();

		CacheReferences();
	}
	#endregion

	public void SetupForBoostType(string boosterName)
	{
		CacheReferences();

		// Assigning the name may run the pending UpdateTranslations from OnEnable, which needs
		// dataLibrary, so CacheReferences runs first.
		this.boosterName = boosterName;
		descriptionLabel.text = string.Empty;

		boosterIcon.atlas      = null;
		boosterIcon.spriteName = null;

		BoosterIconInfo boosterIconInfo = null;
		foreach(BoosterIconInfo info in boosterInfos)
		{
			if(string.Equals(info.boosterName, boosterName))
			{
				boosterIconInfo = info;
				break;
			}
		}

		// A booster without icon info closes the popup instead of showing an empty icon.
		if(boosterIconInfo == null)
		{
			Close();
			return;
		}

		boosterIcon.atlas = boosterIconInfo.atlas;
		boosterIcon.spriteName = boosterIconInfo.spriteName;
		boosterIcon.MakePixelPerfect();

		UpdateTranslations();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(closeButton)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}

		if(continueButton)
		{
			EventDelegate.Add(continueButton.onClick, OnCloseClick);
		}

		UpdateTranslations();
	}

	protected override void OnDisable()
	{
		if(closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}

		if(continueButton)
		{
			EventDelegate.Remove(continueButton.onClick, OnCloseClick);
		}

		base.OnDisable();
	}

	// Garravel.Popup implementation

	protected override void OnEscapeButton()
	{
		OnCloseClick();
	}

	private void OnCloseClick()
	{
		if(onCanceled != null)
		{
			onCanceled(this);
		}

		// Dispatched after the callback, even when no callback is set.
		Evt.Dispatch(popupCloseEvent);
	}

	private void UpdateTranslations()
	{
		if(!string.IsNullOrEmpty(boosterName))
		{

			updateTRanslationsRequest = false;

			GameData gameData = dataLibrary.gameData;
			// The initial amount is the argument of the description key, e.g. booster "hammer"
			// uses "booster_unlocked.booster_hammer.description".
			int initialValue = gameData.GetBoosterInitialValue(boosterName);
			descriptionLabel.SetLocalizationKey(
				string.Format("booster_unlocked.booster_{0}.description", boosterName),
				initialValue
			);

			title.SetLocalizationKey("booster_unlocked.title");
		}
		else
		{
			updateTRanslationsRequest = true;
		}
	}

	#region DataModel data manipulation wrapping functions

	private void CacheReferences()
	{
		if(dataLibrary != null) return;

		dataLibrary = ApplicationManager.instance.dataLibrary;
	}

	#endregion
}

/// <summary>
/// Info dialog for an active buff: shows the buff icon and texts built from the icon key, with the
/// multiplier as an argument; both buttons close it.
/// </summary>
public class PopupBuffActive : Match3Popup
{
	public UILabel title;
	public UILabel description;
	public Transform iconContainer;

	public UIButton continueButton;
	public UIButton closeButton;

	public GameObjectDictionary buffIconsPrefab;

	private string key;
	private int multiplier = 1;

	public void Setup(string iconKey, int multiplier)
	{
		key = iconKey;
		this.multiplier = multiplier;
		// SetIcon writes the multiplier back through its out parameter, so the translations below
		// use the value it returns, not the argument.
		Garravel.UIBuff.SetIcon(iconKey, iconContainer, null, buffIconsPrefab, ApplicationManager.instance, out this.multiplier);

		UpdateTranslations();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(closeButton != null)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}

		if(continueButton != null)
		{
			EventDelegate.Add(continueButton.onClick, OnCloseClick);
		}

		UpdateTranslations();
	}

	protected override void OnDisable()
	{
		if(closeButton != null)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}

		if(continueButton != null)
		{
			EventDelegate.Remove(continueButton.onClick, OnCloseClick);
		}

		base.OnDisable();
	}

	private void UpdateTranslations()
	{
		// Before Setup the key is null and the labels are left as they are; the OnEnable call only
		// matters when the popup is reused.
		if(!string.IsNullOrEmpty(key))
		{
			// Keys are derived from the icon key, e.g. "x2" gives "buff_info_x2.title" and
			// "buff_info_x2.description".
			string localizationKeyTitle = "buff_info_" + key + ".title";
			string localizationKeyDescription = "buff_info_" + key + ".description";
			title.SetLocalizationKey(localizationKeyTitle, multiplier);
			description.SetLocalizationKey(localizationKeyDescription, multiplier);
		}
	}

	private void OnCloseClick()
	{
		Close();
	}
}
} // namespace CaldaDex.Popups
