/*
 * Loading-screen panel: Begin picks a random hint and fades the UIPanel in, UpdateProgress moves
 * the bar, and Completed fills the bar, fades out, deactivates the object and fires onHide once.
 * Every public method calls Initialize first, so they work even before Awake has run.
 * Initialization resets the bar to 0, clears the hint and shows the "progress.loading" label.
 */
using System;
using Garravel;
using UnityEngine;
using Quaravel.Localisation;

[RequireComponent(typeof(UIPanel))]
public class LevelLoader : MonoBehaviour
{
	[NotEmptyReference]
	public UIProgressBar progressBar;
	[OptionalReference]
	public UILabel progressBarLabel;
	[OptionalReference]
	public DynamicFont progressBarDynamicLabel;
	[OptionalReference]
	public UILabel hintMessageLabel;

	//----------------------------------------------------------------------

	public Action onShowed = null;
	public Action onHide = null;

	private UIPanel panel;

	private bool initialized = false;

	public float fadeInDuration = 0.4f;
	public float fadeOutDuration = 0.4f;

	//----------------------------------------------------------------------

	private void Awake()
	{
		Initialize();
	}

	public void Begin(bool instant = false)
	{
		Initialize();

		// Random.Range with int arguments excludes the upper bound, so the keys run from "hint.1"
		// to "hint.23".
		var hintNumber = UnityEngine.Random.Range(0, 23) + 1;
		var hintKey = "hint." + hintNumber;

		SetHintMessageLocalizationKey(hintKey);
		StartShowTween(instant);
	}

	public void Completed()
	{
		Initialize();

		if (progressBar)
		{
			progressBar.value = 1.0f;
		}

		StartHideTween();
	}

	public void UpdateProgress( float value )
	{
		Initialize();

		if (progressBar)
		{
			progressBar.value = value;
		}
	}

	public void SetHintMessageLocalizationKey(string key)
	{
		Initialize();
		if (hintMessageLabel)
		{
			hintMessageLabel.SetLocalizationKey(key);
		}
	}

	public void SetProgressLabelLocalizationKey(string key)
	{
		Initialize();
		if (progressBarLabel)
		{
			progressBarLabel.SetLocalizationKey(key);
		}
		if (progressBarDynamicLabel)
		{
			progressBarDynamicLabel.LocalisedKey = key;
		}
	}

	public void ShowUpdateInfo()
	{
		SetProgressLabelLocalizationKey("progress.updating");
	}

	public void ShowDownloadingAssets()
	{
		SetProgressLabelLocalizationKey("progress.downloading");
	}

	public void ShowLoading()
	{
		SetProgressLabelLocalizationKey("progress.loading");
	}

	private void StartShowTween(bool instant)
	{
		// Activated first so the fade sequence can run on this object.
		gameObject.SetActive(true);

		// The instant path calls onShowed synchronously and skips UIDrawCall.ReleaseInactive.
		if (instant)
		{
			panel.alpha = 1.0f;

			if (onShowed != null)
			{
				onShowed();
			}
		}
		else
		{
			panel.alpha = 0.0f;

			Sequence.Give(new FiniteTimeAction[]
					{
						FadeUIPanelTo.Give(1.0f, fadeInDuration),
						Call.Give(delegate ()
						{
							// Skips the callback if the component was destroyed during the fade.
							if (this)
							{
								UIDrawCall.ReleaseInactive();

								if (onShowed != null)
								{
									onShowed();
								}
							}
						})
					}).Start(gameObject);
		}
	}

	private void StartHideTween()
	{
		if (this)
		{
			Sequence.Give(new FiniteTimeAction[]
				{
					FadeUIPanelTo.Give(0.0f, fadeOutDuration),
					Call.Give(delegate ()
					{
						if (this)
						{
							gameObject.SetActive(false);

							if (onHide != null)
							{
								onHide();
								// onHide is cleared after firing, so it is one-shot per
								// assignment; onShowed is not cleared.
								onHide = null;
							}
						}
					})
				}).Start(gameObject);
		}
	}

	private void Initialize()
	{
		// Runs once only, so later calls keep any progress and labels already set.
		if (initialized)
		{
			return;
		}
		initialized = true;

		if (progressBar)
		{
			progressBar.value = 0;
		}

		if (hintMessageLabel)
		{
			hintMessageLabel.text = string.Empty;
		}

		ShowLoading();

		panel = GetComponent<UIPanel>();
	}
}
