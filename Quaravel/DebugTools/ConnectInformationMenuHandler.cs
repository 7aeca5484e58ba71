/*
 * Adds a read-only "Connect Information" submenu showing the client id, whether the client is
 * installed and whether it is authorized. Only the authorization entry has a draw callback. That
 * entry is refreshed on each draw, while the other two keep the values read when Create ran.
 */
using UnityEngine;

namespace Quaravel.DebugTools
{
    sealed class ConnectInformationMenuHandler
    {
        Menu _informationMenu;
        Connect _connectObject;
        
        public ConnectInformationMenuHandler(){}

        public void Create(Menu pParent, Connect pConnectObject)
        {
            _informationMenu = pParent.AddMenu("Connect Information");
            _connectObject = pConnectObject;            

            if (_connectObject != null)
                CreateInformationMenu();
            else
                _informationMenu.AddInformation("Menu isn't initialized properly. You need to pass in a connect object to make it work.", string.Empty);
        }

        public void Destroy()
        {
            _informationMenu = null;
            _connectObject = null;
        }

        private void CreateInformationMenu()
        {
            _informationMenu.AddInformation("Client ID:", _connectObject.ClientId);
            _informationMenu.AddInformation("Is Client Installed:", _connectObject.IsClientInstalled.ToString());
            _informationMenu.AddInformation("Is Authorized: ", _connectObject.IsAuthorized.ToString(), OnAuthorizationInfoDraw);
        }

        /// <summary>
        /// Re-reads the authorization flag on every draw, so the entry follows authorization
        /// changes made after the menu was built.
        /// </summary>
        void OnAuthorizationInfoDraw(ComponentSettings pSettings)
        {
            pSettings.Description = _connectObject.IsAuthorized.ToString();
        }
    }
}
