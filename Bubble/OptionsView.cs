/*
 * Runs an options panel that slides between two positions and holds sound, music and autorotation
 * toggles plus Quaravel, Google Play Games, back, help and info buttons. OnEnable resets the panel
 * to hidden, hooks every NGUI handler, copies current settings into the toggles and subscribes to
 * the two authorization events; OnDisable removes those hooks and hides the panel. Visibility is
 * the single isVisible flag flipped by SwitchVisiblity, and every click and toggle handler returns
 * early while it is false, so the controls act only while the panel is shown.
 */
using UnityEngine;
using Garravel;

public class OptionsView : MonoBehaviour
{
	public const string EVENT_OPTIONS_BACK_CLICK = "onOptionsBackClick";
	public const string EVENT_OPTIONS_HELP_CLICK = "onOptionsHelpClick";

	/// <summary>
	/// Fields marked OptionalReference are null-checked wherever they are used.
	/// </summary>
	[OptionalReference][SerializeField] public UIButton quaravelButton;

	[NotEmptyReference][SerializeField] public UIButton optionsButton;
	[OptionalReference][SerializeField] public UIButton backButton;
	[NotEmptyReference][SerializeField] public UIButton helpButton;
	[NotEmptyReference][SerializeField] public UIButton infoButton;

	[NotEmptyReference][SerializeField] public UIButton outsideOptionsButton;
	[NotEmptyReference][SerializeField] public UIToggle musicToggle;
	[NotEmptyReference][SerializeField] public UIToggle soundToggle;
	[NotEmptyReference][SerializeField] public UIToggle rotateToggle;

	[NotEmptyReference][SerializeField] public GameObject optionsPanel;
	[OptionalReference][SerializeField] public GameObject quaravelConnectedIndicator;
	[OptionalReference][SerializeField] public GameObject quaravelDisconnectedIndicator;
	[NotEmptyReference][SerializeField] public GameObject touchOutsideOptionsDetector;

	[OptionalReference][SerializeField] public UIButton playGamesButton;
	[OptionalReference][SerializeField] public GameObject playGamesConnectedIndicator;
	[OptionalReference][SerializeField] public GameObject playGamesDisconnectedIndicator;


	/// <summary>
	/// TweenPosition length in seconds for both slide directions; the two vectors are local
	/// positions of optionsPanel.
	/// </summary>
	[SerializeField] public float panelMoveDuration;
	[SerializeField] public Vector3 panelPosition_Visible;
	[SerializeField] public Vector3 panelPosition_Invisible;

	private UIEventListener outsideOptionsEventListener;
	private bool isVisible = false;
	
	/// <summary>
	/// Flips only when the requested state differs, so SetVisible(false, true) while hidden does
	/// nothing.
	/// </summary>
	public void SetVisible(bool value, bool animated)
	{
		if (isVisible != value)
		{
			SwitchVisiblity(animated);
		}
	}
	
	void Awake () 
	{
		// The outside-touch catcher starts inactive and is switched on only while the panel is
		// shown.
		touchOutsideOptionsDetector.SetActive(false);
	}

	private void OnEnable ()
	{
		// Each enable starts hidden, with running tweens stopped before the snap, so a slide or
		// visible state left from the last enable does not carry over.
		isVisible = false;
		nGUIGameObjectHelpers.DisableUITweens(optionsPanel, true);
		optionsPanel.transform.localPosition = panelPosition_Invisible;

		if (quaravelButton)
		{
			EventDelegate.Add(quaravelButton.onClick, OnQuaravelClick);
		}
		if(playGamesButton)
		{
			EventDelegate.Add(playGamesButton.onClick, OnGooglePlayGamesClick);
		}
		
		EventDelegate.Add(optionsButton.onClick, OnOptionsClick);
		
		if (backButton)
		{
			EventDelegate.Add(backButton.onClick, OnBackClick);
		}
		if (helpButton)
		{
			EventDelegate.Add(helpButton.onClick, OnHelpClick);
		}
		if (infoButton)
		{
			EventDelegate.Add(infoButton.onClick, OnInfoClick);
		}
		EventDelegate.Add(musicToggle.onChange, OnMusicToggle);
		EventDelegate.Add(soundToggle.onChange, OnSoundToggle);
		EventDelegate.Add(outsideOptionsButton.onClick, OnOutsideOptionsClick);

		// The press listener is reused if present or added once, and its onPress handler is
		// removed again in OnDisable.
		outsideOptionsEventListener = outsideOptionsButton.GetComponent<UIEventListener>();
		if (outsideOptionsEventListener == null)
		{
			outsideOptionsEventListener = outsideOptionsButton.gameObject.AddComponent<UIEventListener>();
		}
		outsideOptionsEventListener.onPress += OnOutsideOptionsPress;

		SoundManager soundManager = SoundManager.instance;
		if (soundManager)
		{
			// Any onChange raised by these assignments finds isVisible false, so OnSoundToggle and
			// OnMusicToggle do not write the value back.
			soundToggle.value = !soundManager.SoundMute;
		}

		ThemeMusic themeMusic = ThemeMusic.instance;
		if (themeMusic)
		{
			musicToggle.value = !themeMusic.Mute;
		}

		if (rotateToggle)
		{
			// The rotate toggle is set before its handler is added, and it reads on when
			// autorotation is not locked.
			rotateToggle.value = !AutorotateManager.persistentAutorotateIsLocked;
			EventDelegate.Add(rotateToggle.onChange, OnRotateToggle);
		}

		EvtBase<EvtDelegate>.Register("floaQuaravelAuthorizationChange", OnQuaravelAuthChange);
		EvtBase<EvtDelegate<bool>>.Register("GPGSAuthChange", OnGooglePlayAuthChange);
		// Both sets of indicators are refreshed once here so they show the current state without
		// waiting for an event.
		OnQuaravelAuthChange();
		OnGooglePlayAuthChange(GooglePlayGameServices.IsAuthenticated());
	}

	private void OnDisable ()
	{
		if (rotateToggle)
		{
			EventDelegate.Remove(rotateToggle.onChange, OnRotateToggle);
		}

		if (quaravelButton)
		{
			EventDelegate.Remove(quaravelButton.onClick, OnQuaravelClick);
		}

		if (playGamesButton)
		{
			EventDelegate.Remove(playGamesButton.onClick, OnGooglePlayGamesClick);
		}

		if (optionsButton)
		{
			EventDelegate.Remove(optionsButton.onClick, OnOptionsClick);
		}

		if (backButton)
		{
			EventDelegate.Remove(backButton.onClick, OnBackClick);
		}

		if (helpButton)
		{
			EventDelegate.Remove(helpButton.onClick, OnHelpClick);
		}

		if (infoButton)
		{
			EventDelegate.Remove(infoButton.onClick, OnInfoClick);
		}

		if (musicToggle)
		{
			EventDelegate.Remove(musicToggle.onChange, OnMusicToggle);
		}

		if (soundToggle)
		{
			EventDelegate.Remove(soundToggle.onChange, OnSoundToggle);
		}

		if (outsideOptionsButton)
		{
			EventDelegate.Remove(outsideOptionsButton.onClick, OnOutsideOptionsClick);
		}
		
		if (outsideOptionsEventListener)
		{
			outsideOptionsEventListener.onPress -= OnOutsideOptionsPress;
		}

		EvtBase<EvtDelegate>.Unregister("floaQuaravelAuthorizationChange", OnQuaravelAuthChange);
		EvtBase<EvtDelegate<bool>>.Unregister("GPGSAuthChange", OnGooglePlayAuthChange);
		
		// Hides the panel without animation and switches the outside detector off, so the next
		// enable starts from a consistent state.
		SetVisible(false, false);
	}

	private void OnQuaravelAuthChange()
	{
		// Without an ApplicationManager instance the user is treated as not authorized.
		bool isAuthorized = ApplicationManager.instance ? ApplicationManager.instance.quaravelHelpers.IsAuthorized : false;
		
		if (quaravelConnectedIndicator)
		{
			quaravelConnectedIndicator.SetActive(isAuthorized);
		}
		
		if (quaravelDisconnectedIndicator)
		{
			quaravelDisconnectedIndicator.SetActive(!isAuthorized);
		}
		
		if (quaravelButton)
		{
			// Once authorized, the button is disabled, so the Deauthorize branch in
			// OnQuaravelClick is reached only if it is enabled again elsewhere.
			quaravelButton.isEnabled = !isAuthorized;
		}
	}

	
	private void OnGooglePlayAuthChange(bool authorized)
	{
		if (playGamesConnectedIndicator)
		{
			playGamesConnectedIndicator.SetActive(authorized);
		}
		
		if (playGamesDisconnectedIndicator)
		{
			playGamesDisconnectedIndicator.SetActive(!authorized);
		}
	}
	
	private void OnQuaravelClick ()
	{
		if (!isVisible)
		{
			return;
		}
		SetVisible(false, true);
		QuaravelHelpers quaravelHelpers = ApplicationManager.instance.quaravelHelpers;
		if (quaravelHelpers.IsAuthorized)
		{
			quaravelHelpers.Deauthorize(null, null);
		}
		else
		{
			quaravelHelpers.Authorize(null, null);
		}
	}

	private void OnGooglePlayGamesClick ()
	{
		if (!isVisible)
		{
			return;
		}
		SetVisible(false, true);
		if(GooglePlayGameServices.IsAuthenticated())
		{
			GooglePlayGameServices.ShowAchievements();
		}
		else
		{
			// The result is ignored here; the Play Games indicators change only through
			// OnGooglePlayAuthChange when "GPGSAuthChange" is dispatched.
			GooglePlayGameServices.Authenticate(delegate (bool success) { });
		}
	}

	private void OnOptionsClick()
	{
		SwitchVisiblity(true);
	}
	
	private void SwitchVisiblity(bool animated)
	{
		// The flag is flipped before UpdateOptionsState so the panel, the detector and every
		// handler guard see the new state.
		isVisible = !isVisible;
		UpdateOptionsState(animated);
	}

	private void UpdateOptionsState(bool animated)
	{
		if (optionsPanel != null)
		{
			if (isVisible)
			{
				if (animated)
				{
					// Showing eases out toward the visible position and hiding eases in toward the
					// hidden one, both over panelMoveDuration.
					TweenPosition tweenPosition = TweenPosition.Begin(optionsPanel, panelMoveDuration, panelPosition_Visible);
					tweenPosition.method = UITweener.Method.EaseOut;
				}
				else
				{
					// Running tweens are disabled before the snap so an unfinished slide cannot
					// move the panel again afterwards.
					nGUIGameObjectHelpers.DisableUITweens(optionsPanel, true);
					optionsPanel.transform.localPosition = panelPosition_Visible;
				}
			}
			else
			{
				if (animated)
				{
					TweenPosition tweenPosition = TweenPosition.Begin(optionsPanel, panelMoveDuration, panelPosition_Invisible);
					tweenPosition.method = UITweener.Method.EaseIn;
				}
				else
				{
					nGUIGameObjectHelpers.DisableUITweens(optionsPanel, true);
					optionsPanel.transform.localPosition = panelPosition_Invisible;
				}
			}
		}		

		if (touchOutsideOptionsDetector != null)
		{
			// The detector is active exactly while the panel is shown, so taps outside the panel
			// can close it.
			touchOutsideOptionsDetector.SetActive(isVisible);
		}
	}

	private void OnBackClick()
	{
		if (!isVisible)
		{
			return;
		}

		SetVisible(false, true);

		Evt.Dispatch(EVENT_OPTIONS_BACK_CLICK);
	}

	private void OnHelpClick()
	{
		if (!isVisible)
		{
			return;
		}
		SetVisible(false, true);

		Evt.Dispatch(EVENT_OPTIONS_HELP_CLICK);
	}

	private void OnInfoClick()
	{
		if (!isVisible)
		{
			return;
		}

		SetVisible(false, true);
		ApplicationManager.instance.popupFactory.Show("InformationPopup", null);
	}

	private void OnMusicToggle()
	{
		if (!isVisible)
		{
			return;
		}

		ThemeMusic themeMusic = ThemeMusic.instance;
		if (themeMusic)
		{
			// The toggle reads on when music plays, so Mute is its inverse.
			themeMusic.Mute = !musicToggle.value;
		}
	}

	private void OnRotateToggle()
	{
		if (!isVisible)
		{
			return;
		}

		// Toggle on means autorotation is allowed, so the lock is its inverse.
		AutorotateManager.SetAutorotationLocked(!rotateToggle.value);
	}

	private void OnSoundToggle()
	{
		if (!isVisible)
		{
			return;
		}
		
		SoundManager soundManager = SoundManager.instance;
		if (soundManager)
		{
			soundManager.SoundMute = !soundToggle.value;
		}
	}
		
	private void OnOutsideOptionsClick()
	{
		if (!isVisible)
		{
			return;
		}
		OnOptionsClick();	
	}
	
	/// <summary>
	/// NGUI calls onPress for both press and release; the press closes the panel, and the release
	/// and any click that follows then hit the isVisible guard.
	/// </summary>
	private void OnOutsideOptionsPress(GameObject sender, bool pressed)
	{
		if (!isVisible)
		{
			return;
		}
		OnOptionsClick();	
	}
}
