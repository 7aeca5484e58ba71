/*
 * Listens to the data library's user-switch events: when a switch completes, it sets a flag and
 * raises onUserSwitched. The flag stays set until ResetFlag. Cleanup drops the listeners and
 * unsubscribes, after which further switches go unseen.
 */
using System;
using Garravel;

/// <summary>
/// Simple implementation that handle forward even about user switch.
/// </summary>
public sealed class UserSwitchDetector
{
    private DataLibrary dataLibrary;
    private bool userWasChanged;

    public UserSwitchDetector(DataLibrary dataLibrary)
    {
        this.dataLibrary = dataLibrary;
        dataLibrary.onUserWillSwitch += OnUserWillSwitch;
        dataLibrary.onUserWasSwitched += OnUserWasSwitch;
    }

    public event Action onUserSwitched;

    public bool UserWasChanged { get { return userWasChanged; } }

    public void Cleanup()
    {
        onUserSwitched = null;
        if (dataLibrary != null)
        {
            dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
            dataLibrary.onUserWasSwitched -= OnUserWasSwitch;
        }
        dataLibrary = null;
    }

    public void ResetFlag()
    {
        userWasChanged = false;
    }

    /// <summary>
    /// The will-switch notification is subscribed but does nothing.
    /// </summary>
    private void OnUserWillSwitch()
    {
    }

    private void OnUserWasSwitch()
    {
        userWasChanged = true;
        if (onUserSwitched != null)
        {
            onUserSwitched();
        }
    }
}
