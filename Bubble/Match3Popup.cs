using UnityEngine;
using Garravel;

/// <summary>
/// Base class for Match3 popups 
/// </summary>
public class Match3Popup : Popup
{
    #region Interface

    /// <summary>
    /// Override this method for other in-sound.
    /// </summary>
    public virtual SoundType GetInSound()
    {
        return SoundType.ui_popup_appear;
    }

    /// <summary>
    /// Override this method for other out-sound.
    /// </summary>
    public virtual SoundType GetOutSound()
    {
        return SoundType.ui_popup_disappear;
    }

    /// <summary>
    /// Override this method for in-sound with delay.
    /// </summary>
    public virtual float GetInSoundDelay()
    {
        return 0f;
    }

    /// <summary>
    /// Override this method for out-sound with delay.
    /// </summary>
    public virtual float GetOutSoundDelay()
    {
        return 0f;
    }

    #endregion

    #region Popup lifecycle implementation

    /// <summary>
    /// The base runs first, then the sound, then "match3PopupShow" is sent, so listeners see the
    /// popup already prepared.
    /// </summary>
    public override void OnPrepareToShow()
    {
        base.OnPrepareToShow();
        PlayInSound();
        Evt.Dispatch("match3PopupShow");
    }

    /// <summary>
    /// The hide sound starts as the hide begins, not after it ends, so it overlaps the closing
    /// animation.
    /// </summary>
    public override void OnPrepareToHide()
    {
        base.OnPrepareToHide();
        PlayOutSound();
        Evt.Dispatch("match3PopupHide");
    }

    #endregion

    #region Sound

	private void PlayInSound()
	{
		// A missing SoundManager (for example in a scene without audio) means no sound, not an
		// error.
		SoundManager soundManager = SoundManager.instance;
		if (soundManager) {
			SoundType soundType = GetInSound();
			// Subclasses can return NONE to silence a popup.
			if (soundType != SoundType.NONE) {
				float soundDelay = GetInSoundDelay();
				
				// Zero or negative delays play at once; volume and pitch are fixed at 1.
				if (soundDelay > 0f) {
					soundManager.PlaySoundAfterDelay(soundDelay, soundType, 1f, 1f);
				} else {
					soundManager.PlaySound(soundType, 1f, 1f);
				}
			}
		}
	}
	
	private void PlayOutSound()
	{
		SoundManager soundManager = SoundManager.instance;
		if (soundManager) {
			SoundType soundType = GetOutSound();
			if (soundType != SoundType.NONE) {
				float soundDelay = GetOutSoundDelay();
				
				if (soundDelay > 0f) {
					soundManager.PlaySoundAfterDelay(soundDelay, soundType, 1f, 1f);
				} else {
					soundManager.PlaySound(soundType, 1f, 1f);
				}
			}
		}
	}

    #endregion
}
