/*
 * Shows or hides a set of GameObjects depending on whether the current culture reads right to
 * left. Start and OnEnable apply the state of the currently loaded culture. A low-priority
 * culture-changed registration reapplies it whenever the culture changes while the component is
 * enabled.
 */
using UnityEngine;
using Quaravel.Localisation;





// This class enables target gameobjects depending of actual right to left variable in LocalisationManager.
namespace Bubble
{
    public sealed class RightToLeftEnabler : MonoBehaviour
    {
        /// <summary>
        /// Null entries are skipped when toggling, so empty slots in the array are harmless.
        /// </summary>
        public GameObject[] targets;
        public bool enabledInLTR = true;
        public bool enabledInRTL;




        #region private variables
        /// <summary>
        /// OnEnable runs before Start, so on the first enable this is still false and Start applies
        /// the culture instead. Later re-enables apply it directly in OnEnable.
        /// </summary>
        private bool started;
        #endregion




        #region unity messages
        private void Start()
        {
            started = true;
            LocalisationManager locManager = LocalisationManager.Instance;
            if (locManager != null)
            {
                OnCultureInfoChanged(locManager.CurrentlyLoadedCulture);
            }
        }

        private void OnEnable()
        {
            this.RegisterCultureChangedEvent(OnCultureInfoChanged, LocalisationManager.Priority.Low);
            LocalisationManager locManager = LocalisationManager.Instance;
            if (locManager != null && started)
            {
                OnCultureInfoChanged(locManager.CurrentlyLoadedCulture);
            }
        }

        private void OnDisable()
        {
            this.UnregisterCultureChangedEvent(OnCultureInfoChanged);
        }
        #endregion




        #region api
        private void OnCultureInfoChanged(QuaravelCultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                return;
            }
            bool rightToLeft = cultureInfo.IsRightToLeft;
            // Targets are active only when the flag for the current direction is set. Example:
            // with an RTL culture, enabledInLTR true and enabledInRTL false, the result is false
            // and every target is hidden. A null culture leaves the targets unchanged.
            SetGameObjectsActive(targets, (rightToLeft && enabledInRTL) || (!rightToLeft && enabledInLTR));
        }
        #endregion




        #region privates
        private static void SetGameObjectsActive(GameObject[] targets, bool active)
        {
            for (int i = 0, n = targets.Length; i < n; i++)
            {
                GameObject target = targets[i];
                if (target != null)
                {
                    target.SetActive(active);
                }
            }
        }
        #endregion
    }
}
