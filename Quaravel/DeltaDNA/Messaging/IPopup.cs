/*
 * Declares a popup contract: Prepare takes a configuration dictionary, Show and Close drive
 * display, and events named for before and after each step go with them.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Quaravel.DeltaDNA.Messaging
{
    interface IPopup
    {
        event EventHandler BeforePrepare;
        event EventHandler AfterPrepare;

        event EventHandler BeforeShow;

        event EventHandler BeforeClose;
        event EventHandler AfterClose;

        event EventHandler<PopupEventArgs> Dismiss;
        event EventHandler<PopupEventArgs> Action;

        void Prepare(Dictionary<string, object> configuration);
        void Show();
        void Close();
        /// <summary>
        /// OnDismiss and OnAction take the same PopupEventArgs type that the Dismiss and Action
        /// events carry.
        /// </summary>
        void OnDismiss(PopupEventArgs eventArgs);
        void OnAction(PopupEventArgs eventArgs);
    }
}
