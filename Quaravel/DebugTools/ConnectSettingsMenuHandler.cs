/*
 * Builds a "Settings" submenu with a debug logging toggle and a "Host Configuration" submenu of
 * three toggles for the production, development and test hosts. The host toggles behave like radio
 * buttons: turning one on clears the other two and calls SwitchHost. SwitchHost reinitializes the
 * connect object only when the chosen host differs from the last one it recorded. Destroy
 * unsubscribes every handler and drops all references.
 */
using UnityEngine;

namespace Quaravel.DebugTools
{
    sealed class ConnectSettingsMenuHandler
    {
        Connect _connectObject;
        MCToggleButton _productionHostToggle;
        MCToggleButton _developmentHostToggle;
        MCToggleButton _testHostToggle;
        HostConfiguration _currentHostConfig;
        MCToggleButton _debugLoggingToggle;
        Menu _settingsMenu;
        Menu _hostConfigMenu;
        
        public ConnectSettingsMenuHandler(){}

        public void Create(Menu pMainMenu, Connect pConnectObject)
        {
            _settingsMenu = pMainMenu.AddMenu("Settings");
            _connectObject = pConnectObject;

            if (_connectObject != null)
            {
                // The logging flag read and written here is static on Connect, so it is shared
                // rather than held per connect object.
                _debugLoggingToggle = _settingsMenu.AddToggleButton("Enable Debug Logging", Connect.EnableDebugLogging);
                _debugLoggingToggle.ValueChangedEvent += DebugLoggingToggleChanged;

                CreateHostMenu();
            }
            else
                _settingsMenu.AddInformation("Debug Menu isn't initialized properly. You need to pass in a connect object to make it work.", string.Empty);
        }
        
        public void Destroy()
        {
            _connectObject = null;

            if (_debugLoggingToggle != null)
                _debugLoggingToggle.ValueChangedEvent -= DebugLoggingToggleChanged;

            // All three host toggles are created together in CreateHostMenu, so checking one of
            // them is enough to know the others exist.
            if (_productionHostToggle != null)
            {
                _productionHostToggle.ValueChangedEvent -= OnProductionToggleChanged;
                _developmentHostToggle.ValueChangedEvent -= OnDevelopmentToggleChanged;
                _testHostToggle.ValueChangedEvent -= OnTestToggleChanged;
            }

            _debugLoggingToggle = null;
            _settingsMenu = null;
            _hostConfigMenu = null;
            _productionHostToggle = null;
            _developmentHostToggle = null;
            _testHostToggle = null;
        }

        void CreateHostMenu()
        {
            HostConfiguration initHostConfig = _connectObject.BackendApiHost;

            _hostConfigMenu = _settingsMenu.AddMenu("Host Configuration");

            // Each toggle starts on only if its host string equals the current backend host. If
            // the current host matches none of the three, all three start off.
            _productionHostToggle = _hostConfigMenu.AddToggleButton("https://" + HostConfiguration.ProductionHost.Host, initHostConfig.Host == HostConfiguration.ProductionHost.Host);
            _developmentHostToggle = _hostConfigMenu.AddToggleButton("https://" + HostConfiguration.DevelopmentHost.Host, initHostConfig.Host == HostConfiguration.DevelopmentHost.Host);
            _testHostToggle = _hostConfigMenu.AddToggleButton("https://" + HostConfiguration.TestHost.Host, initHostConfig.Host == HostConfiguration.TestHost.Host);

            _productionHostToggle.ValueChangedEvent += OnProductionToggleChanged;
            _developmentHostToggle.ValueChangedEvent += OnDevelopmentToggleChanged;
            _testHostToggle.ValueChangedEvent += OnTestToggleChanged;

            // Recording the starting host lets SwitchHost skip reinitializing when the already
            // active host is toggled on.
            _currentHostConfig = _connectObject.BackendApiHost;
        }

        void DebugLoggingToggleChanged(bool pChangedValue)
        {
            Connect.EnableDebugLogging = pChangedValue;
        }

        void OnProductionToggleChanged(bool pChangedValue)
        {
            // Only a change to true acts. Because of this, clearing this toggle from another
            // handler cannot trigger a second host switch.
            if (pChangedValue)
            {
                _developmentHostToggle.ToggleValue = false;
                _testHostToggle.ToggleValue = false;

                SwitchHost(HostConfiguration.ProductionHost);
            }
        }

        void OnDevelopmentToggleChanged(bool pChangedValue)
        {
            if (pChangedValue)
            {
                _productionHostToggle.ToggleValue = false;
                _testHostToggle.ToggleValue = false;

                SwitchHost(HostConfiguration.DevelopmentHost);
            }
        }

        void OnTestToggleChanged(bool pChangedValue)
        {
            if (pChangedValue)
            {
                _developmentHostToggle.ToggleValue = false;
                _productionHostToggle.ToggleValue = false;

                SwitchHost(HostConfiguration.TestHost);
            }
        }    

        void SwitchHost(HostConfiguration pHostConfigToSwitch)
        {
            // Hosts are compared by host string. For example, toggling development while on
            // production reinitializes with the development configuration and the current options,
            // while toggling the recorded host does nothing.
            if (pHostConfigToSwitch.Host != _currentHostConfig.Host)
            {
                Debug.Log("Switching SoldeNo Host to:" + pHostConfigToSwitch.Host);
                _connectObject.Initialize(pHostConfigToSwitch, _connectObject.CurrentOptions, null, null, null, null, null);

                _currentHostConfig = pHostConfigToSwitch;
            }
        }
    }
}
