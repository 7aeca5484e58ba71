/*
 * Builds a debug submenu that shows the Delta DNA environment keys and the user id for the
 * connected backend, and lets the user toggle the analytics object's debug logging. Create must
 * run first. It stores the connect object and its analytics object cast to DeltaDNAAnalytics, then
 * builds the entries. The entries' draw callbacks read those fields again on every draw, so the
 * shown values follow later changes. Destroy drops the menu and connect references and
 * unsubscribes the toggle handler.
 */
using Quaravel.Marketing;
using UnityEngine;

namespace Quaravel.DebugTools
{
    sealed class ConnectDeltaDNAMenuHandler
    {
        Menu _deltaMenu;
        Connect _connectObject;
        MCToggleButton _debugLoggingToggle;
        DeltaDNAAnalytics _DNAAnalytics;

        public ConnectDeltaDNAMenuHandler(){}
        
        public void Create(Menu pParent, Connect pConnectObject)
        {
            // The analytics object is cast only when a connect object is given. With null input
            // the submenu is still created below, but it holds only a message entry.
            _DNAAnalytics = (pConnectObject != null) ? (DeltaDNAAnalytics)pConnectObject.Analytics : null;
            _deltaMenu = pParent.AddMenu("Delta DNA Information");
            _connectObject = pConnectObject;            

            if (_connectObject != null)
                CreateDeltaMenu();
            else
                _deltaMenu.AddInformation("Menu isn't initialized properly. You need to pass in a connect object to make it work.", string.Empty);
        }

        public void Destroy()
        {
            _deltaMenu = null;
            _connectObject = null;

            if (_debugLoggingToggle != null)
                _debugLoggingToggle.ValueChangedEvent -= DebugLoggingToggleChanged;
        }

        void OnDrawQuaravelEnvKey(ComponentSettings pSettings)
        {
            // Live or Dev is decided by comparing the current backend host string with the
            // production host. Any other host, including the test host, shows as Dev.
            bool isLiveHost = (_connectObject.BackendApiHost.Host == HostConfiguration.ProductionHost.Host);    
            
            string hostType = (isLiveHost == true) ? "Live" : "Dev";
            pSettings.Text = "Quaravel (" + hostType + ")";

            DeltaDNAAnalytics deltaDNAAnalytics = (DeltaDNAAnalytics)_connectObject.Analytics;
            string displayKey = string.Empty;
            
            // When Delta DNA is disabled, the entry shows a fixed text in place of the key.
            if (deltaDNAAnalytics.DeltaDNAEnabled)                
                displayKey = deltaDNAAnalytics.QuaravelEnvironmentKey;
            else
                displayKey = "Not enabled";

            pSettings.Description = displayKey;
        }

        void OnDrawGameEnvKey(ComponentSettings pSettings)
        {
            bool isLiveHost = (_connectObject.BackendApiHost.Host == HostConfiguration.ProductionHost.Host);    

            string hostType = (isLiveHost == true)? "Live" : "Dev";
            pSettings.Text = "Game (" + hostType + ")";

            DeltaDNAAnalytics deltaDNAAnalytics = (DeltaDNAAnalytics)_connectObject.Analytics;
            string displayKey = string.Empty;

            if (deltaDNAAnalytics.DeltaDNAEnabled)
                displayKey = deltaDNAAnalytics.GameEnvironmentKey;
            else
                displayKey = "Not enabled";

            pSettings.Description = displayKey;
        }

        void CreateDeltaMenu()
        {
            bool isLiveHost = (_connectObject.BackendApiHost.Host == HostConfiguration.ProductionHost.Host);                

            string hostType = (isLiveHost == true) ? "Live" : "Dev";
            // The labels and values passed here are only initial. The draw callbacks overwrite
            // Text and Description each time an entry is drawn.
            _deltaMenu.AddInformation("Quaravel (" + hostType + ")", _DNAAnalytics.QuaravelEnvironmentKey, OnDrawQuaravelEnvKey);
            _deltaMenu.AddInformation("Game (" + hostType + ")", _DNAAnalytics.GameEnvironmentKey, OnDrawGameEnvKey);
            _deltaMenu.AddInformation("Game (" + hostType + ")", _DNAAnalytics.GetUserId(), OnDrawUserID);
          
            // The toggle starts from the analytics object's current logging flag, and
            // DebugLoggingToggleChanged writes every change back to it.
            _debugLoggingToggle = _deltaMenu.AddToggleButton("Enable Debug Logging", _DNAAnalytics.EnableDebugLogging);
            _debugLoggingToggle.ValueChangedEvent += DebugLoggingToggleChanged;
        }

        void OnDrawUserID(ComponentSettings pSettings)
        {
            string userId = _DNAAnalytics.GetUserId();
            pSettings.Text = "User id: ";
            pSettings.Description = userId;
        }

        void DebugLoggingToggleChanged(bool pChangedValue)
        {
            _DNAAnalytics.EnableDebugLogging = pChangedValue;
        }
        
        void OnAuthorizationInfoDraw(ComponentSettings pSettings)
        {
            pSettings.Description = _connectObject.IsAuthorized.ToString();
        }
    }
}
